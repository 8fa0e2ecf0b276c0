// Stand-in for the maker's logging library (Colossal.Logging.LogType): kinds of log messages.
namespace Colossal.Logging
{
    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception,
    }
}
