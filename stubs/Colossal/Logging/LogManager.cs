// Stand-in for the maker's logging library (Colossal.Logging.LogManager): one logger per name, writing lines to the console or to what the host sets.
using System;
using System.Collections.Generic;
using System.IO;

namespace Colossal.Logging
{
    public static class LogManager
    {
        private static readonly object s_Lock = new object();
        private static readonly Dictionary<string, ILog> s_Loggers = new Dictionary<string, ILog>();
        private static TextWriter s_Writer;

        /// <summary>Level given to loggers when they are created.</summary>
        public static Level defaultLevel { get; set; } = Level.Info;

        /// <summary>Where the lines go; the console when null.</summary>
        public static TextWriter writer
        {
            get { lock (s_Lock) { return s_Writer; } }
            set { lock (s_Lock) { s_Writer = value; } }
        }

        /// <summary>Raised for every message written: logger name, level, message text.</summary>
        public static event Action<string, Level, string> messageLogged;

        public static ILog GetLogger(string name)
        {
            lock (s_Lock)
            {
                if (!s_Loggers.TryGetValue(name, out ILog log))
                {
                    log = new Logger(name, defaultLevel);
                    s_Loggers.Add(name, log);
                }
                return log;
            }
        }

        internal static void Write(Logger logger, Level level, string message)
        {
            string line = $"[{DateTime.Now:HH:mm:ss.fff}] [{level.name}] [{logger.name}] {message}";
            lock (s_Lock)
            {
                TextWriter output = s_Writer ?? (level.severity >= Level.Error.severity ? Console.Error : Console.Out);
                output.WriteLine(line);
                output.Flush();
            }
            messageLogged?.Invoke(logger.name, level, message);
        }
    }
}
