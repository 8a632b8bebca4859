/*
 * Times each request through the rest of the pipeline, shares the running stopwatch through the
 * request's Items under a constant key, and writes its elapsed milliseconds to a
 * "process-duration" response header.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Security.Claims;
using System.Threading.Tasks;

namespace MileZo.AspNet
{
    public class ProcessDurationMiddleware
    {
        public const string ProcessDurationStopwatch = "ProcessDurationStopwatch";
        private RequestDelegate Next { get; }
        private ILogger<ProcessDurationMiddleware> _logger;

        public ProcessDurationMiddleware(RequestDelegate next, ILogger<ProcessDurationMiddleware> logger)
        {
            Next = next;
            _logger = logger;
        }

        public async Task Invoke(HttpContext context)
        {
            var stopwatch = Stopwatch.StartNew();
            context.Items[ProcessDurationStopwatch] = stopwatch;
            // Headers can only be set before the response starts sending, so the value is read at
            // that moment and may miss work done afterwards.
            context.Response.OnStarting(async () =>
                {
                    context.Response.Headers.Add("process-duration", stopwatch.ElapsedMilliseconds.ToString());
                    await Task.CompletedTask;
                }
            );

            await Next(context);

            stopwatch.Stop();
        }
    }
}
