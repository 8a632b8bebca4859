/*
 * Middleware that adds diagnostic headers to each response: the current Activity's trace and span
 * IDs when one exists, the machine name, and the elapsed milliseconds. A Stopwatch is stored in
 * HttpContext.Items under ProcessDurationStopwatchKey before the rest of the pipeline runs, and
 * the OnStarting callback reads it. The duration therefore covers the time until headers are sent,
 * not until the response body finishes.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace MileZo.AspNet
{
    public class TraceInfoHeaderOutputMiddleware
    {
        RequestDelegate _next;

        const string _optTraceIdKey = "opt-trace-id";
        const string _activityTraceIdKey = "act-trace-id";
        const string _handlerNodeKey = "handler-node";
        const string _processDurationKey = "duration";

        /// <summary>
        /// Public, so code outside this class can read the Stopwatch from HttpContext.Items by this
        /// key.
        /// </summary>
        public const string ProcessDurationStopwatchKey = "DurationStopwatch";

        public TraceInfoHeaderOutputMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {

            // TryAdd keeps a Stopwatch already stored under this key, so an earlier start time
            // wins if this middleware runs twice for a request.
            context.Items.TryAdd(ProcessDurationStopwatchKey, Stopwatch.StartNew());

            context.Response.OnStarting(async (state) =>
            {
                var httpContext = (HttpContext)state;

                //在Response.OnStarting事件中加入追踪跨度
                if (Activity.Current != null)
                {
                    httpContext.Response.Headers.TryAdd(_activityTraceIdKey, Activity.Current.TraceId.ToString() + '-' + Activity.Current.SpanId.ToString());
                }

                // Like the other headers, this one is added with TryAdd, so a value already set by
                // downstream code is kept.
                httpContext.Response.Headers.TryAdd(_handlerNodeKey, Environment.MachineName);

                if (httpContext.Items.TryGetValue(ProcessDurationStopwatchKey, out var stopwatchItem))
                {
                    var durationStopwatch = stopwatchItem as Stopwatch;
                    if (durationStopwatch != null)
                    {
                        httpContext.Response.Headers.TryAdd(_processDurationKey, durationStopwatch == null ? "unknow" : $"{durationStopwatch.ElapsedMilliseconds}ms");
                    }
                }

                await Task.CompletedTask;

            }, context);


            await _next.Invoke(context);
            // Stopping happens after the pipeline returns, which is later than the header read, so
            // the header has already taken its value by then.
            if (context.Items.TryGetValue(ProcessDurationStopwatchKey, out var sw))
            {
                (sw as Stopwatch)?.Stop();
            }
        }

    }
}
