/*
 * Sets up a Serilog boot logger that writes to the console and a rolling file, then runs a
 * caller-supplied startup function inside a traced "booting" activity. SafeStartAsync builds the
 * logger configuration, lets the caller extend it and publishes the result through Logger. It also
 * registers a listener so this class's ActivitySource is sampled and its stage starts and stops
 * are logged, and it hooks process-wide exception events. Exceptions thrown by the startup
 * function are logged as critical and become exit code 1. LogCritical and the forwarded event
 * fields all go through Logger, which discards everything until SafeStartAsync assigns it.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Hosting;
using Serilog.Extensions.Logging;
using Serilog.Sinks.SystemConsole.Themes;

namespace MileZo.WebApp.Hosting;

public static class AppBootstraper
{
    private static string LOG_OUTPUT_TEMPLATE = "[{Timestamp:HH:mm:ss.fff} {TraceId} {SpanId}[{ParentId}] {Level}] {SourceContext} {Message:lj}{NewLine}{Exception}";
    private static ConsoleTheme COLOR_THEME = AnsiConsoleTheme.Literate;
    /// <summary>
    /// Starts as a no-op logger, so anything logged before SafeStartAsync runs is silently dropped.
    /// </summary>
    public static Microsoft.Extensions.Logging.ILogger Logger { get; private set; } = NullLogger.Instance;
    /// <summary>
    /// Subscribers assign handlers here; the AppDomain handler registered in SafeStartAsync
    /// forwards each event only while this field is non-null.
    /// </summary>
    public static EventHandler<System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs> FirstChanceException;
    public static UnhandledExceptionEventHandler UnhandledException;
    public const string BoostrapSourceName = "MileZo.AppBootstrapTracing";
    /// <summary>
    /// The listener registered in SafeStartAsync matches this source by name, ignoring case.
    /// </summary>
    public static ActivitySource AppBootstrapSource = new ActivitySource(BoostrapSourceName, "");
    /// <summary>
    /// Returns the startup function's own result, or 1 if it throws.
    /// </summary>
    public static async Task<int> SafeStartAsync(Func<Microsoft.Extensions.Logging.ILogger, CancellationToken, Task<int>> func,
        string bootlogPath = null, Action<LoggerConfiguration> bootstrapLoggerConfiguration = null,
        CancellationToken cancellationToken = default)
    {
        var streamLoggerConfiguration = new LoggerConfiguration()
            .MinimumLevel.Verbose() //设置记录器记录的最低事件级别
            .Enrich.FromLogContext()
            .WriteTo.Console(LogEventLevel.Verbose, LOG_OUTPUT_TEMPLATE, theme: COLOR_THEME);
        // With no path given, the boot log goes under AppData's "bootlog" location.
        if (bootlogPath.IsNullOrEmpty())
        {
            bootlogPath = AppData.GetPath("bootlog");
        }

        if (!Directory.Exists(bootlogPath))
        {
            Directory.CreateDirectory(bootlogPath);
        }

        // The file name carries the local start time and the machine name. Files roll daily or at
        // 1,073,741,824 bytes (1 GiB), the newest 10 are kept, and writes are flushed every 5
        // seconds.
        streamLoggerConfiguration.WriteTo.File(Path.Combine($"{bootlogPath}", $"bootlog_{DateTime.Now.ToString("yyyyMMdd_HHmmss")}_{Environment.MachineName}.txt"), LogEventLevel.Verbose, LOG_OUTPUT_TEMPLATE, fileSizeLimitBytes: 1024 * 1024 * 1024, flushToDiskInterval: TimeSpan.FromSeconds(5), rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true, retainedFileCountLimit: 10);

        // The caller's hook runs after the console and file sinks are added, so it can only add
        // sinks, enrichers or overrides on top of them.
        bootstrapLoggerConfiguration?.Invoke(streamLoggerConfiguration);
        // Serilog.Extensions.Hosting returns a reloadable logger here that later host
        // configuration can replace.
        var loggerConfiguration = streamLoggerConfiguration.CreateBootstrapLogger();

        // Disposing this factory also disposes the Serilog logger, which flushes the file sink.
        var loggerFactory = new SerilogLoggerFactory(loggerConfiguration, dispose: true);
        Logger = loggerFactory.CreateLogger(nameof(AppBootstraper));

        // The listener is added before StartActivity; with no listener on this source,
        // StartActivity returns null and the TraceId lookup below would throw.
        ActivitySource.AddActivityListener(new ActivityListener
        {
            ShouldListenTo = source => source.Name.Equals(BoostrapSourceName, StringComparison.OrdinalIgnoreCase),
            Sample = (ref ActivityCreationOptions<ActivityContext> options) =>
            {
                // Every activity from the matched source is created and recorded, so each boot
                // stage is logged.
                return ActivitySamplingResult.AllDataAndRecorded;
            },
            ActivityStarted = activity => Logger.LogInformation($"👉Activity Stage Started👉 => {activity.DisplayName}"),
            ActivityStopped = activity => Logger.LogInformation($"👌Activity Stage Stoped👌 => {activity.DisplayName}"),
        });

        var activity = AppBootstrapSource.StartActivity("Application Booting...", kind: ActivityKind.Internal);
        try
        {
            Logger.LogInformation($"bootlot output dir: {bootlogPath}");
            Logger.LogInformation($"Start Application, TraceId: {activity.TraceId}-{activity.SpanId}");
            // The lambda reads the static field when the event fires, so handlers assigned after
            // this registration still receive events.
            AppDomain.CurrentDomain.FirstChanceException += (sender, e) => FirstChanceException?.Invoke(sender, e);
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                LogCritical($"UnhandledException:{nameof(e.IsTerminating)}:{e.IsTerminating}");
                LogCritical($"UnhandledException:{e.ExceptionObject.GetType().FullName}");
                if (e.ExceptionObject is Exception ex)
                {
                    LogCritical($"UnhandledException:{ex.FullMessage()},{ex.FullExType()}{Environment.NewLine}StackTrace:{Environment.NewLine}{ex.FullStacktrace()}");
                }
                UnhandledException?.Invoke(sender, e);

            };
            TaskScheduler.UnobservedTaskException += (sender, e) =>
            {
                LogCritical($"UnobservedTaskException:{e.GetType().FullName}");
                if (e.Exception is Exception ex)
                {
                    LogCritical($"UnobservedTaskException:{ex.FullMessage()},{ex.FullExType()}{Environment.NewLine}StackTrace:{Environment.NewLine}{ex.FullStacktrace()}");
                }
                // Marks the task exception as handled once it has been logged.
                e.SetObserved();
            };
            try
            {
                Logger.LogInformation("Starting host...");
                return await func(Logger, cancellationToken);
            }
            catch (Exception ex)
            {
                LogCritical($"Host terminated unexpectedly.{Environment.NewLine}Exception:{ex.FullMessage()},{ex.FullExType()}{Environment.NewLine}StackTrace:{Environment.NewLine}{ex.FullStacktrace()}");
                return 1;
            }
            finally
            {
                // The activity stops first, so its stop still reaches the boot log.
                activity?.Dispose();
                loggerFactory.Dispose();
            }
        }
        finally
        {
            activity?.Dispose();
        }

    }
    /// <summary>
    /// Lets the exception handlers log through whichever Logger is current when they run.
    /// </summary>
    internal static void LogCritical(string message)
    {
        Logger.LogCritical(message);
    }
}
