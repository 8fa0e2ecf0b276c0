// Stand-in for the maker's logging library: the ILog handed out by LogManager.
using System;
using System.Globalization;

namespace Colossal.Logging
{
    internal sealed class Logger : ILog
    {
        private volatile Level m_Level;

        public Logger(string name, Level level)
        {
            this.name = name;
            m_Level = level;
        }

        public string name { get; }

        public Level effectivenessLevel
        {
            get => m_Level;
            set => m_Level = value ?? Level.Info;
        }

        public bool isTraceEnabled => isLevelEnabled(Level.Trace);

        public bool isDebugEnabled => isLevelEnabled(Level.Debug);

        public bool isLevelEnabled(Level level)
        {
            return level.severity >= m_Level.severity;
        }

        // There is no UI here to show errors in.
        public ILog SetShowsErrorsInUI(bool value)
        {
            return this;
        }

        private void Log(Level level, Exception exception, object message)
        {
            if (!isLevelEnabled(level))
            {
                return;
            }
            string text = message?.ToString() ?? "null";
            if (exception != null)
            {
                text = text + Environment.NewLine + exception;
            }
            LogManager.Write(this, level, text);
        }

        private void LogFormat(Level level, Exception exception, string format, object[] args)
        {
            if (isLevelEnabled(level))
            {
                Log(level, exception, string.Format(CultureInfo.InvariantCulture, format, args));
            }
        }

        public void VerboseFormat(string format, params object[] args) => LogFormat(Level.Verbose, null, format, args);

        public void Trace(object message) => Log(Level.Trace, null, message);
        public void TraceFormat(string format, params object[] args) => LogFormat(Level.Trace, null, format, args);

        public void Debug(object message) => Log(Level.Debug, null, message);
        public void DebugFormat(string format, params object[] args) => LogFormat(Level.Debug, null, format, args);

        public void Info(object message) => Log(Level.Info, null, message);
        public void InfoFormat(string format, params object[] args) => LogFormat(Level.Info, null, format, args);

        public void Warn(object message) => Log(Level.Warn, null, message);
        public void WarnFormat(string format, params object[] args) => LogFormat(Level.Warn, null, format, args);

        public void Error(object message) => Log(Level.Error, null, message);
        public void Error(Exception exception, object message) => Log(Level.Error, exception, message);
        public void ErrorFormat(string format, params object[] args) => LogFormat(Level.Error, null, format, args);
        public void ErrorFormat(Exception exception, string format, params object[] args) => LogFormat(Level.Error, exception, format, args);
    }
}
