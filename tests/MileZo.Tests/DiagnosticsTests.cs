using System.Net;
using System.Reflection;
using System.Security.Claims;
using System.Text.Json;
using MileZo.AppRegisters;
using MileZo.AspNet;
using MileZo.Diagnostics;
using MileZo.WebApp;
using MileZo.WebApp.Hosting;

namespace MileZo.Tests;

public class DiagnosticsTests
{
    public abstract class MiddlewarePipeline(Action<IApplicationBuilder> use) : IRequestPiplineRegister
    {
        public RequestPiplineCollection Configure(RequestPiplineCollection piplineActions, AppBuildContext buildContext)
        {
            piplineActions.Register(GetType().Name, RequestPipelineStage.BeginOfPipeline, use);
            return piplineActions;
        }
    }

    public class DiagnositicRequestPipeline() : MiddlewarePipeline(app => app.MapDiagnositicRequest());

    private static Task SignInFromHeader(HttpContext context, Func<Task> next)
    {
        if (context.Request.Headers.TryGetValue("X-Signed-In", out var name))
        {
            context.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("name", name), new Claim("role", "admin")], "test"));
        }

        return next();
    }

    public class FwdevPipeline() : MiddlewarePipeline(app => app.Use(SignInFromHeader).UseMiddleware<FwdevDiagnositicMiddleware>());

    public class RequestStatisticsPipeline() : MiddlewarePipeline(app => app.Use(SignInFromHeader).UseMiddleware<RequestStatisticsMiddleware>().MapDiagnositicRequest());

    public class TimingPipeline() : MiddlewarePipeline(app => app
        .UseMiddleware<ProcessDurationMiddleware>()
        .UseMiddleware<TraceInfoHeaderOutputMiddleware>());

    private static Task<TestApp> StartAsync<TPipeline>() where TPipeline : IRequestPiplineRegister =>
        TestApp.StartAsync<DefaultMvcApplicationOptions>(null, typeof(TPipeline));

    private static async Task<JsonElement> GetJsonAsync(TestApp app, string path)
    {
        var response = await app.Client.GetAsync(path);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("application/json", response.Content.Headers.ContentType?.MediaType);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    [Fact]
    public async Task Diagnostic_requests_answer()
    {
        await using var app = await StartAsync<DiagnositicRequestPipeline>();

        var versionCache = typeof(VersionTools).GetField("_cachedVersion", BindingFlags.NonPublic | BindingFlags.Static)!;
        var versionFile = Path.Combine(AppContext.BaseDirectory, "version.txt");
        versionCache.SetValue(null, null);
        Assert.Equal("OK", await app.Client.GetStringAsync("/v"));
        await File.WriteAllTextAsync(versionFile, "1.2.3\nbuilt today");
        try
        {
            versionCache.SetValue(null, null);
            Assert.Equal("1.2.3", await app.Client.GetStringAsync("/V"));
        }
        finally
        {
            File.Delete(versionFile);
            versionCache.SetValue(null, null);
        }

        Assert.True((await GetJsonAsync(app, "/sysinfo")).TryGetProperty("CurrentCulture", out _));
        Assert.True((await GetJsonAsync(app, "/thread_info")).GetProperty("max_worker").GetInt32() > 0);
        Assert.Equal(JsonValueKind.Object, (await GetJsonAsync(app, "/gc_collect")).ValueKind);
        Assert.Equal(0, (await GetJsonAsync(app, "/sync_timeout_test?s=0")).GetProperty("Sleep").GetInt32());
        var slept = await GetJsonAsync(app, "/async_timeout_test?s=1");
        Assert.Equal(1, slept.GetProperty("Sleep").GetInt32());
        Assert.True(slept.GetProperty("Response").GetDateTime() - slept.GetProperty("Request").GetDateTime() >= TimeSpan.FromSeconds(0.9));
    }

    [Fact]
    public async Task Developer_status_pages_render_html_tables()
    {
        await using var app = await StartAsync<FwdevPipeline>();

        var versions = await app.Client.GetStringAsync("/fwdev/ASSEMBLY_VERSIONS");
        Assert.Contains("<table", versions);
        Assert.Contains("<td>MileZo</td>", versions);

        var request = new HttpRequestMessage(HttpMethod.Get, "/fwdev/HEADER_INFO")
        {
            Headers = { { "X-Envtest", "probe-value" }, { "X-Forwarded-For", "10.0.0.7, 10.0.0.1" }, { "X-Forwarded-Proto", "https" } }
        };
        var headers = await (await app.Client.SendAsync(request)).Content.ReadAsStringAsync();
        Assert.Contains("<td>X-Envtest</td><td>probe-value</td>", headers);
        Assert.Contains("<td>RequestSession_ClientIp</td><td>10.0.0.7</td>", headers);
        Assert.Contains("<td>RequestSession_Scheme</td><td>https</td>", headers);
        Assert.Contains($"<td>RequestSession_HostWithScheme</td><td>https://{app.Client.BaseAddress!.Authority}</td>", headers);
        Assert.Contains("<td>RequestSession_UpstreamIp</td><td>127.0.0.1</td>", headers);

        Assert.Contains("Not Authenticated", await app.Client.GetStringAsync("/fwdev/IDENTITY_INFO"));
        request = new HttpRequestMessage(HttpMethod.Get, "/fwdev/IDENTITY_INFO") { Headers = { { "X-Signed-In", "zo" } } };
        var identity = await (await app.Client.SendAsync(request)).Content.ReadAsStringAsync();
        Assert.Contains("<td>name</td><td>zo</td>", identity);
        Assert.Contains("<td>role</td><td>admin</td>", identity);
    }

    [Fact]
    public async Task Request_statistics_pages_answer_and_switches_toggle()
    {
        await using var app = await StartAsync<RequestStatisticsPipeline>();

        Assert.Equal(1, (await GetJsonAsync(app, "/req_stat")).GetProperty("total").GetInt64());
        await app.Client.GetAsync("/no-such-path");
        Assert.Equal(3, (await GetJsonAsync(app, "/req_stat")).GetProperty("total").GetInt64());
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.Client.GetAsync("/req_stat/SWITCH/wcfapitrafficrecord")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.Client.GetAsync("/req_stat/WAIT_PATH")).StatusCode);
        app.Client.DefaultRequestHeaders.Add("X-Signed-In", "ops");

        using var other = new HttpClient { BaseAddress = app.Client.BaseAddress };
        var slow = other.GetAsync("/async_timeout_test?s=2");
        var inFlight = false;
        for (var i = 0; i < 40 && !inFlight; i++)
        {
            await Task.Delay(50);
            var waiting = (await GetJsonAsync(app, "/req_stat/WAIT_PATH")).GetProperty("statistics");
            inFlight = waiting.EnumerateArray().Any(x => x.GetProperty("Path").GetString() == "/async_timeout_test");
        }

        Assert.True(inFlight);
        await slow;

        Assert.Equal(" [IsOutputStatusInfoToConsole] => False [WcfApiTrafficRecord] => False", (await GetJsonAsync(app, "/req_stat/SWITCH")).GetProperty("info").GetString());
        Assert.Equal("Switch:[WcfApiTrafficRecord] => True", (await GetJsonAsync(app, "/req_stat/SWITCH/wcfapitrafficrecord")).GetProperty("info").GetString());
        Assert.Equal("nope is not a valid switch name", (await GetJsonAsync(app, "/req_stat/SWITCH/nope")).GetProperty("info").GetString());

        Assert.Equal(HttpStatusCode.OK, (await app.Client.GetAsync("/req_stat/CONSOLE")).StatusCode);
        Assert.Contains("[IsOutputStatusInfoToConsole] => True", (await GetJsonAsync(app, "/req_stat/SWITCH")).GetProperty("info").GetString());
    }

    [Fact]
    public async Task Responses_carry_timing_and_trace_headers()
    {
        await using var app = await StartAsync<TimingPipeline>();

        var response = await app.Client.GetAsync("/no-such-path");

        Assert.True(int.TryParse(response.Headers.GetValues("process-duration").Single(), out _));
        Assert.EndsWith("ms", response.Headers.GetValues("duration").Single());
        Assert.Equal(Environment.MachineName, response.Headers.GetValues("handler-node").Single());
        Assert.Matches("^[0-9a-f]{32}-[0-9a-f]{16}$", response.Headers.GetValues("act-trace-id").Single());
    }
}
