/*
 * Starts the web application inside a guarded boot sequence. SafeStartAsync builds a Serilog
 * bootstrap logger writing to the console and a rolling boot log file, listens to the bootstrap
 * activity source, and hooks process-wide exception events. It then awaits the supplied start
 * function, turning any exception into a critical log line and exit code 1. RunAsync supplies that
 * function: it fills the options, builds an AppBuildContext and publishes both through Singleton
 * holders. It then applies the option hooks, registers services and IStartupTask types, builds the
 * app, runs the startup tasks, configures the pipeline and runs until shutdown.
 */
using MileZo.Caching;
using MileZo.TypeFinders;
using MileZo.Infrastructure;
using MileZo.WebApp.Logging;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Polly;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Extensions.Hosting;
using Serilog.Extensions.Logging;
using Serilog.Sinks.SystemConsole.Themes;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace MileZo.WebApp.Hosting
{
    public static class AppBootstrapper
    {
        /// <summary>
        /// Raised from the AppDomain handler that SafeStartAsync subscribes, so callers can observe
        /// first-chance exceptions without touching AppDomain themselves.
        /// </summary>
        public static EventHandler<FirstChanceExceptionEventArgs> FirstChanceException;
        /// <summary>
        /// Invoked after the unhandled exception has already been written to the log at critical
        /// level.
        /// </summary>
        public static UnhandledExceptionEventHandler UnhandledException;
        public const string BoostrapSourceName = "MileZo.AppBootstrapTracing";
        /// <summary>
        /// Starts as a no-op logger, so LogCritical can be called before SafeStartAsync has run;
        /// SafeStartAsync replaces it with the bootstrap logger.
        /// </summary>
        public static ILogger Logger { get; private set; } = NullLogger.Instance;
        private static string LOG_OUTPUT_TEMPLATE = "[{Timestamp:HH:mm:ss.fff} {TraceId} {SpanId}[{ParentId}] {Level}] {SourceContext} {Message:lj}{NewLine}{Exception}";
        private static ConsoleTheme COLOR_THEME = AnsiConsoleTheme.Literate;

        /// <summary>
        /// The source whose activities the listener in SafeStartAsync samples and logs; matched by
        /// BoostrapSourceName, ignoring case.
        /// </summary>
        public static  ActivitySource AppBootstrapSource = new ActivitySource(BoostrapSourceName);

        public static async Task<int> SafeStartAsync(Func<ILogger, CancellationToken, Task<int>> func, string bootlogPath = null, Action<LoggerConfiguration> bootstrapLoggerConfiguration = null, LoggingLevelSwitch loggingLevelControl = null, CancellationToken cancellationToken = default)
        {
            var configuration = new LoggerConfiguration()
               .Enrich.FromLogContext()
               .WriteTo.Console(theme: COLOR_THEME, outputTemplate: LOG_OUTPUT_TEMPLATE);

            if (loggingLevelControl != null)
            {
                configuration.MinimumLevel.ControlledBy(loggingLevelControl);
            }
            else
                configuration.MinimumLevel.Information();

            // A null or empty path falls back to the "bootlog" folder from AppData.
            if (bootlogPath.IsNullOrEmpty())
                bootlogPath = AppData.GetPath("bootlog");

            if (!Directory.Exists(bootlogPath))
            {
                Directory.CreateDirectory(bootlogPath);
            }

            // The name holds the start time as year, month, day, then hours, minutes and seconds,
            // plus the machine name. Daily rolling adds a date suffix before ".txt", and a new
            // file also starts at 1024*1024*1024 = 1,073,741,824 bytes. Only the 10 newest files
            // are kept.
            configuration.WriteTo.File(Path.Combine(bootlogPath, $"bootlog_{DateTime.Now.ToString("yyyyMMdd_HHmmss")}_{Environment.MachineName}.txt"),
                flushToDiskInterval: TimeSpan.FromSeconds(5),
                fileSizeLimitBytes: 1024*1024*1024,
                outputTemplate: LOG_OUTPUT_TEMPLATE,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 10);

            // Runs after both sinks and the minimum level are set, so the caller can add sinks or
            // override the level.
            bootstrapLoggerConfiguration?.Invoke(configuration);

            // A bootstrap logger can later be replaced by the host's Serilog setup, which RunAsync
            // installs through UseSerilog.
            var bootstrapLogger = configuration.CreateBootstrapLogger();
            // Passing true makes disposing the factory also dispose the logger, which flushes the
            // boot log file in the finally block.
            var loggerFactory = new SerilogLoggerFactory(bootstrapLogger, true);

            Logger = loggerFactory.CreateLogger(nameof(AppBootstrapper));

            
            // Without a listener StartActivity would return null; this one makes bootstrap
            // activities real and logs each stage's start and stop.
            ActivitySource.AddActivityListener(
               new ActivityListener
               {
                   // filter bootstrapper source name
                   ShouldListenTo = source => source.Name.Equals(BoostrapSourceName, StringComparison.OrdinalIgnoreCase),
                   // stage sampling
                   Sample = static (ref ActivityCreationOptions<ActivityContext> options) =>
                   {
                       // Every bootstrap activity is fully recorded, with no sampling decision.
                       return ActivitySamplingResult.AllDataAndRecorded;
                   },
                   ActivityStarted = activity => { Logger.LogInformation("👉Activity Stage Started👉 => " + activity.DisplayName); },
                   ActivityStopped = activity => { Logger.LogInformation("👌Activity Stage Stopped👌 => " + activity.DisplayName); }
               });

           
            using var bootstrapActivity = AppBootstrapSource.StartActivity("Application Booting...", ActivityKind.Internal);
            Logger.LogInformation("boot log output dir: " + bootlogPath);
            // Writes the trace and span ids of the boot activity joined by a dash, so later log
            // lines can be matched to this boot.
            Logger.LogInformation($"Start Application, TraceId: {bootstrapActivity.TraceId}-{bootstrapActivity.SpanId}");

            AppDomain.CurrentDomain.FirstChanceException += (sender, e) => FirstChanceException?.Invoke(sender, e);
            // Logs whether the runtime is terminating and the exception's type. When the object is
            // an Exception, it also logs the full message, types and stack trace, then forwards to
            // the public UnhandledException delegate.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                LogCritical($"UnhandledException:{nameof(e.IsTerminating)}:{e.IsTerminating}");
                LogCritical($"UnhandledException:{e.ExceptionObject.GetType().FullName}");
                if(e.ExceptionObject is Exception ex)
                {
                    
                    LogCritical($"UnhandledException:{ex.FullMessage()},{ex.FullExType()}{Environment.NewLine}StackTrace:{Environment.NewLine}{ex.FullStacktrace()}");
                }
                UnhandledException?.Invoke(sender, e);
            };
            TaskScheduler.UnobservedTaskException += (sender, e) =>
            {
                LogCritical($"UnobservedTaskException:{e.GetType().FullName}");
                if (e.Exception != null)
                {
                    LogCritical($"UnobservedTaskException:{e.Exception.FullMessage()},{e.Exception.FullExType()}{Environment.NewLine}StackTrace:{Environment.NewLine}{e.Exception.FullStacktrace()}");

                }
                // Marking the exception observed keeps it from escalating to the process, after it
                // has been logged.
                e.SetObserved();
            };

            
            try
            {
                Logger.LogInformation("Starting host...");
                // The start function gets the bootstrap logger and the token; its return value
                // becomes the exit code.
                return await func(Logger, cancellationToken);
            }
            catch (Exception ex)
            {
                
                LogCritical($"Host terminated unexpectedly.{Environment.NewLine}Exception:{ex.FullMessage()},{ex.FullExType()}{Environment.NewLine}StackTrace:{Environment.NewLine}{ex.FullStacktrace()}");
                // Any failure from the start function, including a failing startup task, ends as
                // exit code 1 instead of an exception.
                return 1;
            }
            finally
            {
                // Runs on both success and failure, after the critical failure line is written, so
                // the last boot messages, the boot activity's stop among them, reach the file
                // before the process exits.
                bootstrapActivity?.Dispose();
                loggerFactory.Dispose();
            }
        }

        /// <summary>
        /// Goes through the current Logger, so it writes to whichever logger SafeStartAsync has
        /// installed, or nowhere before that.
        /// </summary>
        internal static void LogCritical(string message) => Logger.LogCritical(message);

        /// <summary>
        /// Builds the application from the options and runs it until shutdown or cancellation;
        /// returns 0, or 1 when anything fails.
        /// </summary>
        public static Task<int> RunAsync<TApplicationOptions>(string[] args,
            ApplicationStartupOptions<TApplicationOptions> startupOptions = null,
            CancellationToken cancellationToken = default) where TApplicationOptions : AppBuildOptions, new()
        {
            // The options object is filled by the caller's callback before anything else runs.
            var options = new TApplicationOptions();
            startupOptions?.ApplicationBuildOptions?.Invoke(options);

            return SafeStartAsync(async (logger, token) =>
            {
                // The args are only used when the options give no WebApplicationOptions of their
                // own.
                var builder = WebApplication.CreateBuilder(options.AspNetWebApplicationOptions ?? new WebApplicationOptions { Args = args });
                var context = new AppBuildContext
                {
                    AppContext = SolroVanContexts.Context,
                    TypeFinder = new DefaultTypeFinder(options.TypeFinderAssemblyScanPattern),
                    Configuration = builder.Configuration,
                    HostEnvironment = builder.Environment,
                    BootstrapLogger = logger
                };
                // Throws if any public property of the context is still null, before it is stored
                // globally.
                context.Validate();
                Singleton<AppBuildOptions>.Instance = options;
                Singleton<AppBuildContext>.Instance = context;
                Singleton<ITypeFinder>.Instance = context.TypeFinder;

                if (options.UseThreadPoolOptimization)
                {
                    // Raises the pool's minimum worker and completion-port thread counts so bursts
                    // are served without waiting for thread injection.
                    ThreadPool.SetMinThreads(options.WorkThreadCount, options.CompletionPortThreadCount);
                }

                if (options.IsEnableDiagnosticActivity)
                {
                    Activity.DefaultIdFormat = options.ActivityConfiguration.DefaultIdFormat;
                    Activity.ForceDefaultIdFormat = options.ActivityConfiguration.ForceDefaultIdFormat;
                    // Adds the options' own listener next to the bootstrap one and sets the
                    // process-wide Activity id format.
                    ActivitySource.AddActivityListener(options.ActivityConfiguration.DefaultActivityListener);
                }

                if (options.UseAutofacContainer)
                {
                    builder.Host.UseServiceProviderFactory(new AppServcieProviderFactory());
                }

                if (options.UseSerilogProvider)
                {
                    // Replaces host logging with Serilog, configured from the host environment and
                    // configuration when the host is built.
                    builder.Host.UseSerilog((hostContext, loggerConfiguration) => loggerConfiguration.ConfigureSerilog(
                        hostContext.HostingEnvironment, hostContext.Configuration, options.ConfigureSerilogConfiguration));
                }

                // Hooks run in this order: host, web host, logging, then the builder in sync and
                // async forms; the async method is always awaited.
                options.ConfigureHostBuilder?.Invoke(builder.Host, context);
                options.ConfigureWebHostBuilder?.Invoke(builder.WebHost, context);
                options.ConfigureLoggingBuilder?.Invoke(builder.Logging, context);
                options.ConfigureWebApplicationBuilder?.Invoke(builder, context);
                await options.ConfigureWebApplicationBuilderAsync(builder, context);

                // Runs when Build is called, not now, so the hooks above can still change the
                // context it reads.
                builder.Host.ConfigureServices((hostContext, services) =>
                {
                    services.AddSingleton(context.TypeFinder);
                    options.ConfigureServices?.Invoke(services, context, hostContext);
                    SolroVanContexts.Context.ConfigureServices(services, context, options.AutoDiscoverServiceRegisterTypeFilter);
                    // Each class the type finder reports for IStartupTask is registered under that
                    // interface, so GetServices later returns all of them.
                    foreach (var startupTaskType in context.TypeFinder.FindClassesOfType<IStartupTask>())
                    {
                        services.AddScoped(typeof(IStartupTask), startupTaskType);
                    }
                });

                var app = builder.Build();
                // Set after Build so startup init code and tasks can reach the root provider;
                // cleared again once the app stops running.
                SolroVanContexts.Context.RootServiceProvider = app.Services;
                if (options.ConfigureStartupInitServiceFunc != null)
                {
                    await options.ConfigureStartupInitServiceFunc(app.Services);
                }

                await options.ConfigureStartupInitServiceAsync(app.Services);
                // Startup tasks are resolved in one scope and awaited one after another, before
                // the pipeline is configured.
                using (var scope = app.Services.CreateScope())
                {
                    foreach (var startupTask in scope.ServiceProvider.GetServices<IStartupTask>())
                    {
                        await startupTask.ExecuteAsync();
                    }
                }

                SolroVanContexts.Context.ConfigureRequestPipeline(app, context, options.PipelineRegisterTypeFilter, options.EndpointRegisterTypeFilter);
                // Blocks until the host shuts down or the token is cancelled.
                await app.RunAsync(token);
                SolroVanContexts.Context.RootServiceProvider = null;
                return 0;
            }, options.BoostrapLogPath, options.BootstrapLoggerConfiguration, options.BootstrapLoggingLevelControl, cancellationToken);
        }

    }

    /// <summary>
    /// Build state created by RunAsync and handed to every configuration hook.
    /// </summary>
    public class AppBuildContext
    {
        public SolroVanContext AppContext { get; internal set; }
        public ITypeFinder TypeFinder { get; internal set; }
        public Microsoft.Extensions.Configuration.IConfiguration Configuration { get; internal set; }
        public IHostEnvironment HostEnvironment { get; internal set; }
        public Microsoft.Extensions.Logging.ILogger BootstrapLogger { get; internal set; }
        /// <summary>
        /// A free-form bag that hooks can use to pass values to later hooks.
        /// </summary>
        public Dictionary<string, object> Items { get; internal set; }
        public MileZoApplicationFeatureSwitch FeatureSwitch { get; internal set; }

        /// <summary>
        /// Items and FeatureSwitch are set here because RunAsync does not set them, and Validate
        /// rejects any null property.
        /// </summary>
        public AppBuildContext()
        {
            FeatureSwitch = new MileZoApplicationFeatureSwitch();
            Items = new Dictionary<string, object>();
        }
        internal void Validate()
        {
            // Checks every public property by reflection, so a newly added property must be set
            // before Validate runs or it throws with that property's name.
            foreach (var item in this.GetType().GetProperties())
            {
                if (item.GetValue(this, null) == null)
                {
                    throw new NullReferenceException(item.Name + "没有初始化");
                }
            }
        }

    }
}
