/*
 * Adds diagnostic endpoints to the pipeline: a version probe, clock and culture info, thread pool
 * counters, a forced garbage collection, and two endpoints that hold a request for a chosen time.
 * Each endpoint is a MapWhen branch selected by a case-insensitive whole-path regex. Requests that
 * match no branch continue down the pipeline.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace MileZo.Diagnostics;

public static class DiagnositicRequestExtensions
{
    /// <summary>
    /// Anchored at both ends, so only the exact path "/v" matches, in any case, and not "/version".
    /// </summary>
    const string versionUrlPattern = "^/v$";
    const string echoContentKey = "c";

    public static void MapDiagnositicRequest(this IApplicationBuilder app)
    {
        // APP版本
        app.MapWhen(context => Regex.IsMatch(context.Request.Path, versionUrlPattern, RegexOptions.IgnoreCase),
            config => config.Run(async context =>
            {
                string version = VersionTools.GetVersionString();
                // An empty version string still produces the body "OK".
                await context.Response.WriteAsync(version.IsNullOrEmpty() ? "OK" : version);
            })
        );

        // 系统信息
        app.MapGet("/sysinfo", async context =>
        {
            // The anonymous member names become the JSON keys: Now, CurrentCulture,
            // CurrentUICulture and StandardName.
            var info = new
            {
                DateTime.Now,
                CurrentCulture = Thread.CurrentThread.CurrentCulture.Name,
                CurrentUICulture = Thread.CurrentThread.CurrentUICulture.Name,
                TimeZoneInfo.Local.StandardName,
            };
            // Must run before WriteAsync, because the OnStarting hook can only be registered
            // before the response starts.
            context.SetJsonContentType();
            await context.Response.WriteAsync(JsonConvert.SerializeObject(info), Encoding.UTF8);
        });

        // 同步超时测试
        app.MapGet("/sync_timeout_test", async context =>
        {
            await TimeOutTest(context, false);
        }
        );

        // 异步超时测试
        app.MapGet("/async_timeout_test", async context =>
        {
            await TimeOutTest(context, true);
        }
        );

        app.MapGet("/thread_info", async context =>
        {
            // Available counts are the maximum minus the threads in use.
            ThreadPool.GetAvailableThreads(out int worker, out int io);
            ThreadPool.GetMaxThreads(out int maxWorker, out int maxIO);
            ThreadPool.GetMinThreads(out int minWorker, out int minIO);
            var threadpoolInfo = new
            {
                ThreadPool.CompletedWorkItemCount,
                ThreadPool.ThreadCount,
                ThreadPool.PendingWorkItemCount,
                available_worker = worker,
                available_io = io,
                max_worker = maxWorker,
                max_io = maxIO,
                min_worker = minWorker,
                min_io = minIO,
            };
            context.SetJsonContentType();
            await context.Response.WriteAsync(JsonConvert.SerializeObject(threadpoolInfo), Encoding.UTF8);
        }
        );

        app.MapGet("/gc_collect", async context =>
        {
            // Forces a blocking collection of all generations; the reply is just "{}".
            GC.Collect();
            context.SetJsonContentType();
            await context.Response.WriteAsync(JsonConvert.SerializeObject(new { }), Encoding.UTF8);
        });
    }

    static async Task TimeOutTest(HttpContext context, bool isAsync)
    {
        var beginTime = DateTime.Now;
        // A missing or non-numeric "s" falls back to 10. For example, "s=3" gives Sleep 3, with
        // Request and Response about 3 seconds apart.
        if (!int.TryParse((string?)context.Request.Query["s"], out var sleepSeconds))
            sleepSeconds = 10;
        // 处理请求-sleep
        var timeout = TimeSpan.FromSeconds(sleepSeconds);
        // The sync branch holds a thread-pool thread for the whole wait, while the awaited delay
        // releases it.
        if (isAsync)
            await Task.Delay(timeout);
        else
            Thread.Sleep(timeout);

        // 响应请求
        var info = new
        {
            Request = beginTime,
            Response = DateTime.Now,
            Sleep = sleepSeconds,
        };
        context.SetJsonContentType();
        await context.Response.WriteAsync(JsonConvert.SerializeObject(info), Encoding.UTF8);
    }

    /// <summary>
    /// Wraps the pattern in ^ and $ so it must match the whole path, ignoring case. The pattern
    /// text is used as regex syntax and is not escaped.
    /// </summary>
    static void MapGet(this IApplicationBuilder app, string pattern, RequestDelegate requestDelegate)
        => app.MapWhen(context => Regex.IsMatch(context.Request.Path, $"^{pattern}$", RegexOptions.IgnoreCase),
            config => config.Run(async context => await requestDelegate(context))
        );

    /// <summary>
    /// 设置写入Body时按Json格式设置
    /// </summary>
    /// <param name="context"></param>
    static void SetJsonContentType(this HttpContext context)
        => context.Response.OnStarting(async httpContext =>
        {
            // OnStarting hands its state back as object, so it is cast to HttpContext before the
            // header is set.
            if (httpContext is HttpContext ctx)
                ctx.Response.ContentType = "application/json; charset=utf-8";
            await Task.CompletedTask;
        }, context);


}
