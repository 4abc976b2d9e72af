/*
 * Source-generated log methods for the serial socket lifecycle: initialization at Debug (event 1),
 * closing at Information (event 2), each carrying the socket name.
 */
using Microsoft.Extensions.Logging;

namespace ElbeLix.EvalKit.Serial.Logging;

internal static partial class LoggerExtensions
{
    [LoggerMessage(EventId = 1, Level = LogLevel.Debug, Message = "Serial socket {Name} initialized")]
    public static partial void SerialSocketInitialized(this ILogger logger, string name);

    [LoggerMessage(EventId = 2, Level = LogLevel.Information, Message = "Serial socket {Name} closed")]
    public static partial void SerialSocketClosed(this ILogger logger, string name);
}
