/*
 * Starts the web application in-process through AppBootstrapper, with Kestrel bound to port 0 on
 * loopback, and exposes its service provider and an HttpClient aimed at the address that was
 * actually bound. StartAsync wraps the caller's options so that the host's ApplicationStarted
 * event completes a TaskCompletionSource with the services. It then races that against the run
 * task and throws if the run ends first. Registers from this test assembly are active only when
 * passed in, while types from other assemblies always pass. Disposal cancels the stop token and
 * waits for the run to finish, and test parallelization is off for the assembly.
 */
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Hosting;
using MileZo.WebApp.Hosting;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MileZo.Tests;

/// <summary>
/// An application started through AppBootstrapper.RunAsync on Kestrel at 127.0.0.1 on a free port.
/// The registers of this test assembly are applied only when named, so each test picks its own.
/// </summary>
public sealed class TestApp : IAsyncDisposable
{
    /// <summary>
    /// Owned by this instance; DisposeAsync cancels it to end the run started in StartAsync.
    /// </summary>
    private readonly CancellationTokenSource _stop;

    private TestApp(IServiceProvider services, Task<int> run, CancellationTokenSource stop)
    {
        Services = services;
        Run = run;
        _stop = stop;
        var address = services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Client = new HttpClient { BaseAddress = new Uri(address) };
    }

    public IServiceProvider Services { get; }

    public HttpClient Client { get; }

    /// <summary>
    /// The whole application run; its result is the exit code returned by AppBootstrapper.RunAsync.
    /// </summary>
    public Task<int> Run { get; }

    public static Task<int> RunAsync<TOptions>(Action<TOptions> configure, CancellationToken cancellationToken, params Type[] registers)
        where TOptions : AppBuildOptions, new()
    {
        return AppBootstrapper.RunAsync(["--urls", "http://127.0.0.1:0"], new ApplicationStartupOptions<TOptions>
        {
            ApplicationBuildOptions = options =>
            {
                options.AspNetWebApplicationOptions = new WebApplicationOptions
                {
                    Args = ["--urls", "http://127.0.0.1:0"],
                    ApplicationName = typeof(TestApp).Assembly.GetName().Name
                };
                options.BoostrapLogPath = Path.Combine(Path.GetTempPath(), "milezo-tests-bootlog");
                // A type outside this assembly always passes, and one inside passes only if listed
                // in registers. With no registers, every register of this test assembly is
                // skipped. The same filter applies to service, pipeline and endpoint registers.
                Func<Type, bool> filter = type => type.Assembly != typeof(TestApp).Assembly || registers.Contains(type);
                options.AutoDiscoverServiceRegisterTypeFilter = filter;
                options.PipelineRegisterTypeFilter = filter;
                options.EndpointRegisterTypeFilter = filter;
                // The caller's configure runs last, so it can override any default set above; a
                // null configure is skipped.
                configure?.Invoke(options);
            }
        }, cancellationToken);
    }

    public static async Task<TestApp> StartAsync<TOptions>(Action<TOptions> configure = null, params Type[] registers)
        where TOptions : AppBuildOptions, new()
    {
        // RunContinuationsAsynchronously keeps the awaiting test from continuing inline inside the
        // host's ApplicationStarted callback.
        var started = new TaskCompletionSource<IServiceProvider>(TaskCreationOptions.RunContinuationsAsynchronously);
        var stop = new CancellationTokenSource();
        var run = RunAsync<TOptions>(options =>
        {
            configure?.Invoke(options);
            // The existing init func is captured and chained, so a caller's own
            // ConfigureStartupInitServiceFunc still runs after the started hook is registered.
            var init = options.ConfigureStartupInitServiceFunc;
            options.ConfigureStartupInitServiceFunc = async services =>
            {
                services.GetRequiredService<IHostApplicationLifetime>().ApplicationStarted.Register(() => started.TrySetResult(services));
                if (init != null)
                {
                    await init(services);
                }
            };
        }, stop.Token, registers);

        // If the run finishes first, for example because startup failed, its exit code is
        // reported; run has completed there, so Result does not block.
        if (await Task.WhenAny(started.Task, run) == run)
        {
            throw new InvalidOperationException($"The application stopped with exit code {run.Result} before it started");
        }

        return new TestApp(started.Task.Result, run, stop);
    }

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        // Cancelling ends the host, and awaiting Run makes disposal wait until the application has
        // fully stopped.
        _stop.Cancel();
        await Run;
    }
}
