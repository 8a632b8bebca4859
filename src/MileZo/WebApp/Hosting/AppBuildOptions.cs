/*
 * Collects the settings and callbacks for building and starting the web application: bootstrap
 * logging, ASP.NET, host and MVC configuration, type filters for discovery, thread-pool counts,
 * container and logging-provider switches, and activity tracing. Most members are optional
 * delegates left null; the two virtual async hooks return a completed task unless overridden.
 * AppServcieProviderFactory reads UnregisteredTypeResolveNamespacePattern and
 * AutoDiscoverServiceRegisterTypeFilter from the instance held in Singleton<AppBuildOptions>, and
 * ActivityConfiguration reads TypeFinderAssemblyScanPattern.
 */
using Autofac.Extensions.DependencyInjection;

using MileZo.WebApp.Activities;
using Serilog;
using Serilog.Core;
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using MileZo.Infrastructure;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;

namespace MileZo.WebApp.Hosting
{

    public class AppBuildOptions
    {

        public string BoostrapLogPath { get; set; }

        public WebApplicationOptions AspNetWebApplicationOptions { get; set; }

        public Action<LoggerConfiguration> BootstrapLoggerConfiguration { get; set; }
        /// <summary>
        /// Configure WebApplicationBuilder
        /// </summary>
        public Action<WebApplicationBuilder, AppBuildContext> ConfigureWebApplicationBuilder { get; set; }

        /// <summary>
        /// Configure WebApplicationBuilder Async
        /// </summary>
        public virtual Task ConfigureWebApplicationBuilderAsync(WebApplicationBuilder builder, AppBuildContext appBuildContext)
        {
            // Returns a finished task by default, so a subclass overrides it only when it has
            // async builder work.
            return Task.CompletedTask;
        }


        /// <summary>
        /// Configure WebApplicationBuilder.Host
        /// </summary>
        public Action<IHostBuilder, AppBuildContext> ConfigureHostBuilder { get; set; }


        public Action<IWebHostBuilder, AppBuildContext> ConfigureWebHostBuilder { get; set; }

        public Action<LoggerConfiguration> ConfigureSerilogConfiguration { get; set; }

        /// <summary>
        /// Configure IServiceCollection
        /// </summary>
        public Action<IServiceCollection, AppBuildContext, HostBuilderContext> ConfigureServices { get; set; }

        public Action<ILoggingBuilder, AppBuildContext> ConfigureLoggingBuilder { get; set; }

        public Action<MvcOptions, AppBuildContext> ConfigureMvcOptions { get; set; }

        public Action<IMvcBuilder, AppBuildContext> ConfigureMvcBuilder { get; set; }

        public virtual Func<IServiceCollection, Action<MvcOptions>, IMvcBuilder> MvcBuilderCreateFunc { get; set; }
        /// <summary>
        /// Filter callbacks: each takes a candidate Type and returns true to include it.
        /// </summary>
        public Func<Type, bool> PipelineRegisterTypeFilter { get; set; }
        public Func<Type, bool> EndpointRegisterTypeFilter { get; set; }
        public Func<Type, bool> AutoDiscoverServiceRegisterTypeFilter { get; set; }

        // Configure Init Services
        public Func<System.IServiceProvider, Task> ConfigureStartupInitServiceFunc { get; set; }

        /// <summary>
        /// A no-op by default; overridable for async startup work against the built service
        /// provider.
        /// </summary>
        public virtual Task ConfigureStartupInitServiceAsync(System.IServiceProvider serviceProvider)
        {
            return Task.CompletedTask;
        }

        public bool UseThreadPoolOptimization { get; set; }
        /// <summary>
        /// Starts at Information; being a switch, its level can be changed later without rebuilding
        /// the logger.
        /// </summary>
        public LoggingLevelSwitch BootstrapLoggingLevelControl { get; set; } = new LoggingLevelSwitch() { MinimumLevel = Serilog.Events.LogEventLevel.Information };

        /// <summary>
        /// Both counts default to 1000.
        /// </summary>
        public int WorkThreadCount { get; set; } = 1000;
        public int CompletionPortThreadCount { get; set; } = 1000;

        /// <summary>
        /// A regex matched against activity source names; when null, ActivityConfiguration falls
        /// back to the entry assembly's first name segment.
        /// </summary>
        public string TypeFinderAssemblyScanPattern { get; set; }

        /// <summary>
        /// A regex matched, ignoring case, against a type's namespace to decide whether an
        /// unregistered concrete type may be resolved; null or empty allows every concrete type.
        /// </summary>
        public string UnregisteredTypeResolveNamespacePattern { get; set; }

        public bool UseAutofacContainer { get; set; } = true;
        public bool UseSerilogProvider { get; set; } = true;



        public bool IsEnableDiagnosticActivity { get; set; } = true;


        public ActivityConfiguration ActivityConfiguration { get; set; }

        public AppBuildOptions()
        {
            // The configuration gets this instance, not a copy of its values, so later changes to
            // TypeFinderAssemblyScanPattern still reach the activity listener.
            ActivityConfiguration = new ActivityConfiguration(this);

         
        }

    }

}
