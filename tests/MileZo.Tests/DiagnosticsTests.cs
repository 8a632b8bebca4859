using System.Net;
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

    public class FwdevPipeline() : MiddlewarePipeline(app => app.UseMiddleware<FwdevDiagnositicMiddleware>());

    public class RequestStatisticsPipeline() : MiddlewarePipeline(app => app.UseMiddleware<RequestStatisticsMiddleware>());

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

        Assert.Equal(HttpStatusCode.OK, (await app.Client.GetAsync("/v")).StatusCode);
        Assert.True((await GetJsonAsync(app, "/sysinfo")).TryGetProperty("CurrentCulture", out _));
        Assert.True((await GetJsonAsync(app, "/thread_info")).GetProperty("max_worker").GetInt32() > 0);
        Assert.Equal(JsonValueKind.Object, (await GetJsonAsync(app, "/gc_collect")).ValueKind);
        Assert.Equal(0, (await GetJsonAsync(app, "/sync_timeout_test?s=0")).GetProperty("Sleep").GetInt32());
        Assert.Equal(0, (await GetJsonAsync(app, "/async_timeout_test?s=0")).GetProperty("Sleep").GetInt32());
    }

    [Fact]
    public async Task Developer_status_pages_render_html_tables()
    {
        await using var app = await StartAsync<FwdevPipeline>();

        var versions = await app.Client.GetStringAsync("/fwdev/ASSEMBLY_VERSIONS");
        Assert.Contains("<table", versions);
        Assert.Contains("<td>MileZo</td>", versions);

        var request = new HttpRequestMessage(HttpMethod.Get, "/fwdev/HEADER_INFO") { Headers = { { "X-Envtest", "probe-value" } } };
        var headers = await (await app.Client.SendAsync(request)).Content.ReadAsStringAsync();
        Assert.Contains("<td>X-Envtest</td><td>probe-value</td>", headers);
        Assert.Contains("<td>RequestSession_ClientIp</td><td>127.0.0.1</td>", headers);

        Assert.Contains("Not Authenticated", await app.Client.GetStringAsync("/fwdev/IDENTITY_INFO"));
    }

    [Fact]
    public async Task Request_statistics_pages_answer_and_switches_toggle()
    {
        await using var app = await StartAsync<RequestStatisticsPipeline>();

        Assert.True((await GetJsonAsync(app, "/req_stat")).GetProperty("total").GetInt64() >= 1);
        var waiting = (await GetJsonAsync(app, "/req_stat/WAIT_PATH")).GetProperty("statistics");
        Assert.Contains(waiting.EnumerateArray(), x => x.GetProperty("Path").GetString() == "/req_stat/WAIT_PATH");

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
