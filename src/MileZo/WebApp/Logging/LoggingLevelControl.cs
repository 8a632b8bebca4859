/*
 * Holds one shared Serilog level switch, starting at Warning, for runtime level changes.
 */
using Serilog.Core;
using Serilog.Events;

namespace MileZo.WebApp.Logging
{
    public static class LoggingLevelControl
    {
        public static LoggingLevelSwitch LevelSwitch { get; } = new LoggingLevelSwitch(LogEventLevel.Warning);
    }
}
