using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using MileZo.AppRegisters;
using MileZo.DevProxies;
using MileZo.WebApp.Hosting;

namespace MileZo.Tests;

public class DevProxyTests
{
    public class DevProxyPipelineRegister : IRequestPiplineRegister
    {
        public RequestPiplineCollection Configure(RequestPiplineCollection piplineActions, AppBuildContext buildContext)
        {
            piplineActions.Register("dev-proxy", RequestPipelineStage.BeginOfPipeline, app => app.UseDevProxy());
            return piplineActions;
        }
    }

    public class LocalEndpointConfig : IEndpointConfig
    {
        public void ConfigureEndpoints(IEndpointRouteBuilder endpoints, AppBuildContext appBuildContext)
        {
            endpoints.MapGet("/{**path}", (string path) => "local " + path);
        }
    }

    /// <summary>
    /// The forward host: a plain Kestrel app that answers every path it has no route for with
    /// "remote", except /remote/missing, which is a 404.
    /// </summary>
    private static async Task<WebApplication> StartRemoteAsync()
    {
        var remote = WebApplication.CreateSlimBuilder().Build();
        remote.Urls.Add("http://127.0.0.1:0");
        remote.MapGet("/remote/hello", (HttpContext context) =>
        {
            context.Response.Headers["x-remote"] = "yes";
            return Results.Text("remote hello", statusCode: 202);
        });
        remote.MapPost("/remote/echo", async (HttpRequest request) => "echo " + await new StreamReader(request.Body).ReadToEndAsync());
        remote.MapGet("/remote/missing", () => Results.NotFound());
        remote.MapFallback(() => "remote");
        await remote.StartAsync();
        return remote;
    }

    private static Task<TestApp> StartWithProxyAsync(IConfiguration configuration, Action<DevProxySetting> rules = null)
    {
        return TestApp.StartAsync<AppBuildOptions>(options => options.ConfigureServices += (services, _, _) => services.AddDevProxy(configuration, rules),
            typeof(DevProxyPipelineRegister), typeof(LocalEndpointConfig));
    }

    [Fact]
    public async Task Forward_rules_answer_from_the_remote_and_other_paths_run_locally()
    {
        await using var remote = await StartRemoteAsync();
        var remoteHost = remote.Urls.First();
        await using var app = await StartWithProxyAsync(null, o =>
        {
            o.ForwardConfigs.Add(new RunningSettingForwardConfigItem { Pattern = "^/remote/", Type = ForwardType.Forward, ForwardHost = remoteHost });
            o.ForwardConfigs.Add(new RunningSettingForwardConfigItem { Pattern = "^/internal/", Type = ForwardType.Internal, ForwardHost = remoteHost });
        });

        var hello = await app.Client.GetAsync("/remote/hello");
        Assert.Equal(HttpStatusCode.Accepted, hello.StatusCode);
        Assert.Equal(["yes"], hello.Headers.GetValues("x-remote"));
        Assert.Equal("remote hello", await hello.Content.ReadAsStringAsync());

        var echo = await app.Client.PostAsync("/remote/echo", new StringContent("ping"));
        Assert.Equal("echo ping", await echo.Content.ReadAsStringAsync());

        Assert.Equal("local internal/x", await app.Client.GetStringAsync("/internal/x"));
        Assert.Equal("local other", await app.Client.GetStringAsync("/other"));
    }

    [Fact]
    public async Task A_remote_404_or_an_unreachable_host_falls_through_and_the_fallback_takes_unmatched_paths()
    {
        await using var remote = await StartRemoteAsync();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["DevProxySetting:0:Pattern"] = "^/remote/",
            ["DevProxySetting:0:Type"] = "Forward",
            ["DevProxySetting:0:ForwardHost"] = remote.Urls.First(),
            ["DevProxySetting:1:Pattern"] = "^/closed/",
            ["DevProxySetting:1:Type"] = "Forward",
            ["DevProxySetting:1:ForwardHost"] = $"http://127.0.0.1:{closedPort}",
            ["DevProxySetting:2:Type"] = "Forward",
            ["DevProxySetting:2:ForwardHost"] = remote.Urls.First()
        }).Build();
        await using var app = await StartWithProxyAsync(configuration);

        Assert.Equal("local remote/missing", await app.Client.GetStringAsync("/remote/missing"));
        Assert.Equal("local closed/x", await app.Client.GetStringAsync("/closed/x"));
        Assert.Equal("remote", await app.Client.GetStringAsync("/elsewhere"));
    }
}
