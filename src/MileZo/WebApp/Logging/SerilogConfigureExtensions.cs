/*
 * Builds the Serilog pipeline on a given configuration: the minimum level follows the shared
 * switch, configuration settings are read, and log context is enriched. The switch drops to Debug
 * in development, then an environment variable may override it. Without a callback, console sinks
 * and sometimes a rolling file are added; with one, the callback alone adds sinks.
 */
using MileZo.WebApp.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Events;
using System;
using System.IO;

namespace MileZo.WebApp.Logging
{
    public static class SerilogConfigureExtensions
    {
        public static void ConfigureSerilog(this LoggerConfiguration loggerConfiguration, IHostEnvironment hostEnvironment, IConfiguration configuration, Action<LoggerConfiguration> configure = null)
        {
            var cfg = loggerConfiguration.MinimumLevel.ControlledBy(LoggingLevelControl.LevelSwitch)
                    .ReadFrom.Configuration(configuration)
                    .Enrich.FromLogContext();

            if (hostEnvironment.IsDevelopment())
            {
                LoggingLevelControl.LevelSwitch.MinimumLevel = LogEventLevel.Debug;
            }

            string miniLevel = Environment.GetEnvironmentVariable("LOG_MINI_LEVEL");
            // Parsing ignores case, so "error" and "Error" both give Error; blank or unparseable
            // values leave the earlier level in place.
            if (!string.IsNullOrWhiteSpace(miniLevel) && Enum.TryParse<LogEventLevel>(miniLevel, true, out LogEventLevel serilogLevel))
            {
                LoggingLevelControl.LevelSwitch.MinimumLevel = serilogLevel;
            }

            if (configure == null)
            {
                const string LOG_OUTPUT_TEMPLATE = @"[{Timestamp:HH:mm:ss.fff} {Level}] {SourceContext} {Message:lj}{NewLine}{Exception}";
                Serilog.Sinks.SystemConsole.Themes.ConsoleTheme COLOR_THEME = Serilog.Sinks.SystemConsole.Themes.AnsiConsoleTheme.Literate;
                // Events whose LoggerName property is a string starting with "Request" pass this
                // sub-logger and also the main console sink, so they are written to the console
                // twice.
                cfg
                    .WriteTo.Logger(lc =>
                        lc.Filter.ByIncludingOnly(x => x.Properties.ContainsKey("LoggerName") && x.Properties["LoggerName"] is ScalarValue { Value: string loggerName } && loggerName.StartsWith("Request"))
                        .WriteTo.Console(LogEventLevel.Verbose, LOG_OUTPUT_TEMPLATE, theme: COLOR_THEME)
                     )
                    .WriteTo.Console(LogEventLevel.Verbose, LOG_OUTPUT_TEMPLATE, theme: COLOR_THEME);
                // The file sink is added on Windows, or elsewhere only when LOG_FILE parses as
                // true.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT || (Boolean.TryParse(Environment.GetEnvironmentVariable("LOG_FILE"), out bool LOG_FILE) && LOG_FILE))
                {
                    // Files roll daily or at 1 GiB (1024*1024*1024 bytes), at most 10 are kept,
                    // and writes flush every 5 seconds.
                    cfg
                        .WriteTo.File(Path.Combine(AppData.Path, "applog", "log.txt"), LogEventLevel.Verbose, LOG_OUTPUT_TEMPLATE,
                        fileSizeLimitBytes: 1024 * 1024 * 1024,
                        flushToDiskInterval: TimeSpan.FromSeconds(5), rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true, retainedFileCountLimit: 10);
                }
            }
            else if (configure != null)
            {
                configure(cfg);
            }
        }
    }
}
