using System.Collections.Concurrent;
using Autofac;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using MileZo.AppRegisters;
using MileZo.WebApp;
using MileZo.WebApp.Hosting;
using Serilog.Core;
using Serilog.Events;

namespace MileZo.Tests;

public class StartupTests
{
    /// <summary>
    /// What the registers of one start did, in order.
    /// </summary>
    public static readonly ConcurrentQueue<string> Trace = new();

    [AutoDisconverExecuteOrder(Order = 2)]
    public class SecondServiceRegister : IServiceRegister
    {
        public void ConfigureServices(IServiceCollection services, AppBuildContext buildContext) => Trace.Enqueue("service-2");
    }

    [AutoDisconverExecuteOrder(Order = 1)]
    public class FirstServiceRegister : IServiceRegister
    {
        public void ConfigureServices(IServiceCollection services, AppBuildContext buildContext) => Trace.Enqueue("service-1");
    }

    public class FilteredOutServiceRegister : IServiceRegister
    {
        public void ConfigureServices(IServiceCollection services, AppBuildContext buildContext) => Trace.Enqueue("filtered-out");
    }

    public class ContainerRegister : IAdvancedServcieRegister
    {
        public void ConfigureContainer(ContainerBuilder containerBuilder, AppBuildContext buildContext)
        {
            Trace.Enqueue("container");
            containerBuilder.RegisterInstance("from-autofac").Named<string>("probe");
        }
    }

    public class StagePipelineRegister : IRequestPiplineRegister
    {
        public RequestPiplineCollection Configure(RequestPiplineCollection piplineActions, AppBuildContext buildContext)
        {
            void Stage(string name, RequestPipelineStage stage, int order = 100) =>
                piplineActions.Register(name, stage, app => app.Use((context, next) =>
                {
                    context.Response.Headers.Append("x-stages", name);
                    return next();
                }), order);

            Stage("after", RequestPipelineStage.AfterEndpointConfig);
            Stage("before-endpoint", RequestPipelineStage.BeforeEndpointConfig);
            Stage("routing-2", RequestPipelineStage.BeforeRouting, 200);
            Stage("routing-1", RequestPipelineStage.BeforeRouting, 50);
            Stage("begin", RequestPipelineStage.BeginOfPipeline);
            return piplineActions;
        }
    }

    public class ProbeEndpointConfig : IEndpointConfig
    {
        public void ConfigureEndpoints(IEndpointRouteBuilder endpoints, AppBuildContext appBuildContext)
        {
            endpoints.MapGet("/probe", (IServiceProvider services) => services.ResolveByName<string>("probe"));
            endpoints.MapControllers();
        }
    }

    public class ProbeMvcOptionsConfig : IMvcOptionsConfig
    {
        public int Order => 0;

        public void ConfigureMvcOptions(MvcOptions mvcOptions, AppBuildContext appBuildContext) => Trace.Enqueue("mvc-options");
    }

    public class ProbeMvcBuildConfig : IMvcBuildConfig
    {
        public void ConfigureMvcBuilder(IMvcBuilder mvcBuilder, AppBuildContext appBuildContext) => Trace.Enqueue("mvc-builder");
    }

    public interface IStartupRunLog
    {
        void Ran();
    }

    public class StartupRunLog : IStartupRunLog
    {
        public int Count;

        public void Ran() => Interlocked.Increment(ref Count);
    }

    /// <summary>
    /// Registered in every start; it reports only where a test registered the run log.
    /// </summary>
    public class ProbeStartupTask(IServiceProvider services) : IStartupTask
    {
        public Task ExecuteAsync()
        {
            services.GetService<IStartupRunLog>()?.Ran();
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task Start_applies_discovered_registers_in_order_and_runs_the_pipeline_by_stage()
    {
        Trace.Clear();
        var runLog = new StartupRunLog();
        await using var app = await TestApp.StartAsync<DefaultMvcApplicationOptions>(
            options =>
            {
                options.ConfigureServices += (services, _, _) => services.AddSingleton<IStartupRunLog>(runLog);
                options.UnregisteredTypeResolveNamespacePattern = "^MileZo.Tests";
                options.ConfigureWebApplicationBuilder = (_, context) => context.FeatureSwitch.IsEnableNotRegisteredTypeResolve = true;
            },
            typeof(SecondServiceRegister), typeof(FirstServiceRegister), typeof(ContainerRegister),
            typeof(StagePipelineRegister), typeof(ProbeEndpointConfig));

        Assert.Equal(["service-1", "service-2", "container"], Trace.Where(x => !x.StartsWith("mvc")).ToArray());
        Assert.Equal(1, runLog.Count);
        Assert.NotNull(app.Services.GetService<StartupRunLog>());
        Assert.Null(app.Services.GetService<GlobalNamespaceProbe>());

        var probe = await app.Client.GetAsync("/probe");
        Assert.Equal("from-autofac", await probe.Content.ReadAsStringAsync());
        Assert.Equal(["begin", "routing-1", "routing-2", "before-endpoint"], probe.Headers.GetValues("x-stages"));

        var unmatched = await app.Client.GetAsync("/no-such-path");
        Assert.Equal(["begin", "routing-1", "routing-2", "before-endpoint", "after"], unmatched.Headers.GetValues("x-stages"));

        Assert.Contains("mvc-options", Trace);
        Assert.Contains("mvc-builder", Trace);
    }

    internal class CapturingSink : ILogEventSink
    {
        public readonly ConcurrentQueue<LogEvent> Events = new();

        public void Emit(LogEvent logEvent) => Events.Enqueue(logEvent);
    }

    [Fact]
    public async Task A_start_that_throws_ends_with_exit_code_1_and_a_critical_log_line()
    {
        var sink = new CapturingSink();
        var exitCode = await TestApp.RunAsync<DefaultMvcApplicationOptions>(options =>
        {
            options.BootstrapLoggerConfiguration = configuration => configuration.WriteTo.Sink(sink);
            options.ConfigureServices += (_, _, _) => throw new InvalidOperationException("broken start");
        }, CancellationToken.None);

        Assert.Equal(1, exitCode);
        Assert.Contains(sink.Events, x => x.Level == LogEventLevel.Fatal && x.RenderMessage().Contains("broken start"));

        var bootlogPath = Path.Combine(Path.GetTempPath(), "milezo-tests-bootlog");
        Assert.Equal(1, await AppBootstraper.SafeStartAsync((_, _) => throw new InvalidOperationException("broken"), bootlogPath));
        Assert.Equal(7, await AppBootstraper.SafeStartAsync((_, _) => Task.FromResult(7), bootlogPath));
    }
}
