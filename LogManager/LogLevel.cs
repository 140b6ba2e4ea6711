/*
 * Five numbered severities that the logging methods print inside each message.
 */
namespace LogManager
{
    public enum LogLevel
    {
        INFO = 1,
        WARRNING = 2,
        ERROR = 3,
        DEBUG = 4,
        FATAL = 5
    }
}
