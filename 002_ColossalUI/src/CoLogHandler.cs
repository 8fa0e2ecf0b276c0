/*
 * Receives cohtml log messages through a lazily created shared instance, lets each one through the
 * mute check, adjusts the severity of known noisy messages, and forwards them to the "UI" logger
 * at the matching level. Severity is adjusted before the switch, so a downgraded message lands on
 * the lower logger method. Disposing clears the shared instance, so the next Instance access
 * builds a fresh handler.
 */
using System;
using System.Text.RegularExpressions;
using cohtml.Net;
using Colossal.Logging;

namespace Colossal.UI
{
    /// <summary>
    /// Handles logging of events thrown by cohtml system.
    /// </summary>
    public class CoLogHandler : LogHandler
    {
        private static ILog m_Log;
        private static CoLogHandler s_Instance;

        private static Regex s_FontWeightRegex;

        static CoLogHandler()
        {
            // Compiled once in the static constructor and reused for every message; IsMatch finds
            // this font-weight notice anywhere in the message text.
            s_FontWeightRegex = new Regex("The font (.+?) with weight (.+?) hasn't been loaded yet when view with id (\\d+) unloaded its document\\.", RegexOptions.Compiled);

            m_Log = LogManager.GetLogger("UI");
        }

        public static CoLogHandler Instance
        {
            get
            {
                if (s_Instance == null)
                {
                    s_Instance = new CoLogHandler();
                }
                return s_Instance;
            }
        }

        /// <summary>
        /// Returns false for every message, so WriteLog never returns early.
        /// </summary>
        private bool MuteMessage(string message)
        {
            return false;
        }

        private Severity LessenSeverity(Severity severity, string message)
        {
            // Any severity becomes Info for this notice, so Trace or Debug input is raised rather
            // than lowered.
            if (s_FontWeightRegex.IsMatch(message))
            {
                return Severity.Info;
            }

            // Only Warning-level resource load failures drop to Debug; the same text at Error
            // keeps Error.
            if (severity == Severity.Warning
                && message.StartsWith("ResourceRequestJob | Failed loading resource:"))
            {
                return Severity.Debug;
            }

            return severity;
        }

        public override void WriteLog(Severity severity, string message, ulong length)
        {
            if (MuteMessage(message))
            {
                return;
            }

            severity = LessenSeverity(severity, message);
            switch (severity)
            {
                case Severity.Trace:
                    m_Log.Trace(message);
                    break;
                case Severity.Debug:
                    m_Log.Debug(message);
                    break;
                case Severity.Info:
                    m_Log.Info(message);
                    break;
                case Severity.Warning:
                    m_Log.Warn(message);
                    break;
                // AssertFailure shares the Error path; severities not listed here fall through to
                // Info.
                case Severity.AssertFailure:
                case Severity.Error:
                    m_Log.Error(message);
                    break;
                default:
                    m_Log.Info(message);
                    break;
            }
        }

        public override void Dispose()
        {
            base.Dispose();

            s_Instance = null;
        }
    }
}
