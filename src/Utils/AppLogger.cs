using NLog;

namespace Eureka.Utils;

// Wraps the shared NLog logger instance
public static class AppLogger
{
    /// <summary>
    /// A single logger that is shared by every class. Because it is created here, log entries carry
    /// this class name rather than the caller's.
    /// </summary>
    public static readonly Logger Logger = LogManager.GetCurrentClassLogger();
}
