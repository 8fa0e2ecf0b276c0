// Stand-in for the maker's logging library (Colossal.Logging.ILog): a named logger with levels.
using System;

namespace Colossal.Logging
{
    public interface ILog
    {
        /// <summary>Messages below this level are dropped.</summary>
        Level effectivenessLevel { get; set; }

        bool isTraceEnabled { get; }

        bool isDebugEnabled { get; }

        bool isLevelEnabled(Level level);

        ILog SetShowsErrorsInUI(bool value);

        void VerboseFormat(string format, params object[] args);

        void Trace(object message);
        void TraceFormat(string format, params object[] args);

        void Debug(object message);
        void DebugFormat(string format, params object[] args);

        void Info(object message);
        void InfoFormat(string format, params object[] args);

        void Warn(object message);
        void WarnFormat(string format, params object[] args);

        void Error(object message);
        void Error(Exception exception, object message);
        void ErrorFormat(string format, params object[] args);
        void ErrorFormat(Exception exception, string format, params object[] args);
    }
}
