// Stand-in for the maker's logging library (Colossal.Logging.Level): named severities, lower is more verbose.
namespace Colossal.Logging
{
    public sealed class Level
    {
        public static readonly Level All = new Level("ALL", 0);
        public static readonly Level Verbose = new Level("VERBOSE", 1000);
        public static readonly Level Trace = new Level("TRACE", 2000);
        public static readonly Level Debug = new Level("DEBUG", 3000);
        public static readonly Level Info = new Level("INFO", 4000);
        public static readonly Level Warn = new Level("WARN", 6000);
        public static readonly Level Error = new Level("ERROR", 7000);

        public string name { get; }

        public int severity { get; }

        public Level(string name, int severity)
        {
            this.name = name;
            this.severity = severity;
        }

        public override string ToString()
        {
            return name;
        }
    }
}
