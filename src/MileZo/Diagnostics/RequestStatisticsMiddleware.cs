/*
 * Times every HTTP request that passes through the middleware and serves the resulting figures as
 * JSON. Invoke measures each request with a Stopwatch, keeps in-flight and total counters, records
 * each open request's path keyed by trace identifier, and queues the elapsed milliseconds when the
 * request ends. A 50 ms background loop drains that queue and, about once a second, appends a
 * snapshot of counts and durations to a small store. A second loop runs every 5 s and trims the
 * queue, the store and the path map to their size caps. Paths starting with /req_stat return the
 * current figures, and with further segments let an authenticated user toggle switches or list
 * open requests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace MileZo.Diagnostics
{
    #region Stats
    public class RequestStatisticsMiddleware
    {
        /// <summary>
        /// Cap on per-second snapshots kept for the status page. Only the 5 s trim loop enforces
        /// it, so the store can briefly hold a few more.
        /// </summary>
        public const int STORE_BUFFER_SIZE = 10;
        /// <summary>
        /// Cap on durations waiting in the current queue. Beyond it the trim loop drops the oldest
        /// entries; the 50 ms swap normally keeps the queue far smaller.
        /// </summary>
        public const int REQUEST_BUFFER_SIZE = 1000000;
        /// <summary>
        /// Cap on tracked open requests. When it is exceeded, the trim loop removes entries taken
        /// from the end of the dictionary's enumeration, which does not follow insertion order.
        /// </summary>
        public const int REQUEST_PATH_BUFFER_SIZE = 5000;

        /// <summary>
        /// Matched case-insensitively with StartsWith, so /REQ_STAT and /req_stat/switch both reach
        /// the status page.
        /// </summary>
        public const string STATS_PATH = "/req_stat";
        /// <summary>
        /// Requests currently inside Invoke's try block. The increment in the try is paired with
        /// the decrement in the finally.
        /// </summary>
        private int _runningRequestCounter;
        /// <summary>
        /// Completions counted across the current window of about 20 ticks and reset after each
        /// snapshot. A status page read therefore shows the partial count of the window in
        /// progress.
        /// </summary>
        private int _lastSecondsCompletedRequestQty;
        /// <summary>
        /// Requests begun since this instance started. Requests without a connection id return
        /// before the increment and are not counted.
        /// </summary>
        private long _totalRequestCounter;
        /// <summary>
        /// Runtime switches, toggled through /req_stat/switch/{name}. The constructor starts both
        /// as off.
        /// </summary>
        private enum FeatureSwitchKeys
        {
            IsOutputStatusInfoToConsole = 0,
            WcfApiTrafficRecord = 1,
        }
        private ConcurrentDictionary<FeatureSwitchKeys, bool> _featureSwitch = new ConcurrentDictionary<FeatureSwitchKeys, bool>();
        /// <summary>
        /// Elapsed milliseconds of requests finished since the last swap. The statistics loop
        /// replaces this field with a new queue every 50 ms, so it cannot be readonly.
        /// </summary>
        private ConcurrentQueue<long> _requestQueue = new ConcurrentQueue<long>();
        /// <summary>
        /// Open requests keyed by TraceIdentifier, each holding its path (rewritten for /WcfApi
        /// calls) and its live stopwatch, as listed by WAIT_PATH.
        /// </summary>
        private ConcurrentDictionary<string, RequestPathItem> _requestPathCache = new ConcurrentDictionary<string, RequestPathItem>();
        /// <summary>
        /// Per-second snapshots returned as "statistics" by the plain status page.
        /// </summary>
        private readonly ConcurrentQueue<QueueItem> _store = new ConcurrentQueue<QueueItem>();
        private readonly IHostApplicationLifetime _applicationLifetime;
        private readonly IHostEnvironment _hostEnvironment;
        private readonly ILogger<RequestStatisticsMiddleware> _logger;

        private RequestDelegate Next { get; }

        public RequestStatisticsMiddleware(RequestDelegate next, ILogger<RequestStatisticsMiddleware> logger, IHostApplicationLifetime applicationLifetime, IHostEnvironment hostEnvironment)
        {
            Next = next;
            _logger = logger;
            _applicationLifetime = applicationLifetime;
            _hostEnvironment = hostEnvironment;
            // Round-trips each boxed enum value through its name to get the typed key. This puts
            // every switch in the dictionary before the indexer reads it, since the indexer throws
            // on a missing key.
            foreach (var key in Enum.GetValues(typeof(FeatureSwitchKeys)))
            {
                var item = Enum.Parse<FeatureSwitchKeys>(key.ToString(), true);
                _featureSwitch.TryAdd(item, false);
            }

            // Both loops start without being awaited and run alongside request handling for as
            // long as this instance lives.
            Task.Factory.StartNew(StatisticsTask);
            Task.Factory.StartNew(StatisticsBufferClearTask);

        }

        private async Task StatisticsBufferClearTask()
        {
            while (true)
            {
                // Checks the caps every 5 s. Unlike the statistics loop, this loop has no exit
                // condition.
                await Task.Delay(TimeSpan.FromSeconds(5));
                if (_requestQueue.Count > REQUEST_BUFFER_SIZE)
                {
                    // With 1,000,005 queued items, this loop dequeues the 5 oldest and leaves
                    // exactly the cap.
                    for (var i = _requestQueue.Count - REQUEST_BUFFER_SIZE; i > 0; i--)
                    {
                        _requestQueue.TryDequeue(out var val);
                    }
                }
                if (_store.Count > STORE_BUFFER_SIZE)
                {
                    for (var i = _store.Count - STORE_BUFFER_SIZE; i > 0; i--)
                    {
                        _store.TryDequeue(out var val);
                    }
                }
                if (_requestPathCache.Count > REQUEST_PATH_BUFFER_SIZE)
                {
                    var removeCounter = _requestPathCache.Count - REQUEST_PATH_BUFFER_SIZE;
                    for (var i = 0; i < removeCounter; i++)
                    {
                        // Last() enumerates the whole dictionary again for each removal.
                        _requestPathCache.TryRemove(_requestPathCache.Last().Key, out var val);
                    }
                }
                await Task.CompletedTask;
            }
        }


        private async Task StatisticsTask()
        {
            // Twenty ticks of 50 ms make the roughly one-second window. The delays and the work
            // done in each tick make every window somewhat longer.
            var statisticsPeriod = TimeSpan.FromMilliseconds(50);
            var executeCounter = 0;
            while (true)
            {
                // Stopping is checked only before each delay, so the loop can run one more tick
                // after shutdown begins.
                if (_applicationLifetime.ApplicationStopping.IsCancellationRequested)
                    break;
                await Task.Delay(statisticsPeriod);
                executeCounter++;


                // Swapping in an empty queue atomically hands this tick's durations to the loop,
                // while Invoke keeps enqueuing into the new queue.
                var requestQueue = Interlocked.Exchange(ref _requestQueue, new ConcurrentQueue<long>());
                _lastSecondsCompletedRequestQty += requestQueue.Count;
                if (executeCounter >= 20)
                {

                    var queueItem = new QueueItem
                    {
                        Logged = DateTime.Now,
                        Concurrent = _lastSecondsCompletedRequestQty,
                        InProcessingQty = _runningRequestCounter
                    };
                    // Durations come only from the batch swapped on the tick that closes the
                    // window, while Concurrent counts the whole window. If that batch is empty,
                    // the three duration values stay 0. For example, durations 12, 30 and 47 give
                    // Max 47, Min 12 and Avg round(29.67) = 30.
                    if(requestQueue.Any())
                    {
                        queueItem.MaxDuration = requestQueue.Max();
                        queueItem.MinDuration = requestQueue.Min();
                        queueItem.AvgDuration = (long)Math.Round(requestQueue.Average());
                    }
                    if(_featureSwitch[FeatureSwitchKeys.IsOutputStatusInfoToConsole])
                    {
                        WriteConsoleMessage($"Total:{_totalRequestCounter} Concurrent:{_lastSecondsCompletedRequestQty} In:{_runningRequestCounter}, MaxDuration:{queueItem.MaxDuration}");
                    }

                    try
                    {
                        var item = new RequestStatisticsInfo()
                        {
                            App = _hostEnvironment.ApplicationName,
                            NodeName = Environment.MachineName,
                            Logged = DateTime.Now,
                            Concurrent = _lastSecondsCompletedRequestQty,
                            MaxDuration = queueItem.MaxDuration,
                            MinDuration = queueItem.MinDuration,
                            AvgDuration = queueItem.AvgDuration
                        };
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, ex.FullMessage());
                    }

                    // Enqueued after the try block, so a failure there still records the snapshot.
                    _store.Enqueue(queueItem);
                    executeCounter = 0;
                    _lastSecondsCompletedRequestQty = 0;
                }

            }
            await Task.CompletedTask;

        }

        /// <summary>
        /// Prefixes each line with the local time and machine name.
        /// </summary>
        private static void WriteConsoleMessage(string message)
        {
            Console.WriteLine($"{DateTime.Now} {Environment.MachineName} {message}");
        }

        public async Task Invoke(HttpContext context)
        {
            var requestPath = context.Request.Path.ToString();
            // Requests without a connection id skip timing, counting and path tracking entirely.
            if (context.Connection.Id.IsNullOrEmpty())
            {
                await Next(context);
                return;
            }
            var stopwatch = Stopwatch.StartNew();
            // TryAdd keeps any value already stored under this key.
            context.Items.TryAdd(RequestStatisticsMiddleware.ContextItemsNames.REQUEST_STOPWATCH, stopwatch);
            try
            {
                //Statistic.inprocessing就一定要配对，不能超出范围，否则在这里处理异常；

                Interlocked.Increment(ref _totalRequestCounter);
                Interlocked.Increment(ref _runningRequestCounter);
                var requestPathValue = requestPath;
                // Only the exact path /WcfApi, and only while WcfApiTrafficRecord is on, has its
                // body read here.
                if (requestPath.Equals("/WcfApi", StringComparison.OrdinalIgnoreCase) && _featureSwitch[FeatureSwitchKeys.WcfApiTrafficRecord])
                {
                    if (!context.Request.Body.CanSeek)
                    {
                        // Buffering lets the body be read here and read again from the start by
                        // later handlers.
                        context.Request.EnableBuffering();
                    }

                    JToken requestData = null;
                    try
                    {
                        // Malformed JSON is swallowed and leaves requestData null, so the plain
                        // path is kept. Other read failures reach the outer catch blocks.
                        requestData = JToken.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
                    }
                    catch (JsonReaderException)
                    {
                    }
                    if (requestData is JObject)
                    {
                        var controllerName = requestData["c"];
                        var actionName = requestData["a"];
                        // A body of {"c":"Weighing","a":"GenBarcode"} yields
                        // /WcfApi/Weighing/GenBarcode. A missing field leaves an empty segment, as
                        // in /WcfApi//GenBarcode.
                        requestPathValue = $"/WcfApi/{controllerName}/{actionName}";
                    }

                    // Rewinds the body so the next handler reads it from the start.
                    SafeSeekToBegin(context.Request.Body);

                }

                _requestPathCache.TryAdd(context.TraceIdentifier, new RequestPathItem { Path = requestPathValue, Stopwatch = stopwatch });

                if (context.Request.Path.HasValue)
                {
                    if (context.Request.Path.Value.StartsWith(RequestStatisticsMiddleware.STATS_PATH, StringComparison.OrdinalIgnoreCase))
                    {
                        // Status requests are answered here without calling Next, but they are
                        // still counted, timed and cleaned up in the finally block.
                        await ProcessStatusPage(context);
                        return;
                    }
                }

                await Next(context);
            }
            //Route "/WcfApi/Weighing/GenBarcode" cannot match the request path "/WcfApi//WcfApi/Weighing/GenBarcode"  | Microsoft.AspNetCore.Http.BadHttpRequestException, 
            catch (BadHttpRequestException ex)
            {
                _logger.LogError(ex, $"URL:[{requestPath}]处理时BadHttpRequestException; {ex.FullMessage()} StackTrace:{ex.FullStacktrace()}");
                await DisplayError(context, StatusCodes.Status200OK, ex);
            }
            catch (TaskCanceledException ex)
            {
                _logger.LogError($"URL:[{requestPath}]出现TaskCanceledException异常, Msg:{ex.FullMessage()}, StackTrace: {ex.FullStacktrace()}");
                await DisplayError(context, StatusCodes.Status200OK, ex);
            }
            catch (Exception ex)
            {
                _logger.LogError($"URL:[{requestPath}]出现非预期的异常,ExType:{ex.FullExType()}, Msg:{ex.FullMessage()}, StackTrace: {ex.FullStacktrace()}");
                await DisplayError(context, StatusCodes.Status200OK, ex);
            }
            finally
            {
                // Elapsed time is read before Stop, while the watch still runs. The decrement
                // comes last, so the open count covers the whole request.
                _requestPathCache.TryRemove(context.TraceIdentifier, out var removeItem);
                EnqueueRequest(stopwatch);
                stopwatch.Stop();
                Interlocked.Decrement(ref _runningRequestCounter);

            }

        }

        /// <summary>
        /// Does nothing for streams that cannot seek.
        /// </summary>
        private static void SafeSeekToBegin(Stream ms)
        {
            if (ms.CanSeek)
            {
                ms.Seek(0, SeekOrigin.Begin);
            }
        }

        private async Task ProcessStatusPage(HttpContext context)
        {
            // Removes the prefix, splits on "/" and drops blank segments. For example,
            // /req_stat/switch/WcfApiTrafficRecord gives ["switch", "WcfApiTrafficRecord"].
            var parameters = new List<string>(context.Request.Path.ToString().Substring(RequestStatisticsMiddleware.STATS_PATH.Length).Split("/").Where(x => x.IsNotNullOrWhitespace()));
            //处理状态请求
            if (!parameters.Any())
            {
                var statusContent = new
                {
                    node = Environment.MachineName,
                    logged = DateTime.Now,
                    inProcessing = _runningRequestCounter,
                    concurrent = _lastSecondsCompletedRequestQty,
                    total = _totalRequestCounter,
                    statistics = _store
                };
                await HandleJsonpContext(context, statusContent);
                return;
            }
            // Switches and in-flight paths are for a signed-in user only.
            if (context.User.Identity?.IsAuthenticated != true)
            {
                // The 401 is sent with no body.
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            // Unrecognised method names match no case and write no body, leaving an empty response
            // with the default status.
            var method = parameters[0].ToUpper();
            switch (method)
            {
                case "CONSOLE":
                    // Toggles console output and notes the change on the server console. The
                    // client gets an empty response.
                    _featureSwitch[FeatureSwitchKeys.IsOutputStatusInfoToConsole] = !_featureSwitch[FeatureSwitchKeys.IsOutputStatusInfoToConsole];
                    WriteConsoleMessage("Console Status Info Output: " + (_featureSwitch[FeatureSwitchKeys.IsOutputStatusInfoToConsole] ? "Enabled" : "Disabled"));
                    break;
                case "WAIT_PATH":
                    // Lists each open request with its trace id, path and elapsed milliseconds so
                    // far.
                    var waitPathContent = new
                    {
                        node = Environment.MachineName,
                        logged = DateTime.Now,
                        inProcessing = _runningRequestCounter,
                        concurrent = _lastSecondsCompletedRequestQty,
                        total = _totalRequestCounter,
                        statistics = _requestPathCache.Select(x => new { x.Key, x.Value.Path, x.Value.Stopwatch.ElapsedMilliseconds }),
                    };
                    await HandleJsonpContext(context, waitPathContent);
                    break;
                case "SWITCH":
                    // With no switch name given, reports every switch and its current value.
                    if (parameters.Count < 2)
                    {
                        var sb = new StringBuilder();
                        var items = Enum.GetNames(typeof(FeatureSwitchKeys));
                        for (var i = 0; i < items.Length; i++)
                        {
                            var item = items[i];
                            var key = Enum.Parse<FeatureSwitchKeys>(item, true);
                            sb.Append($" [{item}] => {_featureSwitch[key]}");
                        }
                        await HandleJsonpContext(context, new { info = sb.ToString() });
                    }
                    else
                    {
                        var switchName = parameters[1];
                        // Parsing ignores case, and Enum.TryParse also accepts numeric strings
                        // such as "1".
                        if (!Enum.TryParse<FeatureSwitchKeys>(switchName, true, out var switchKey))
                        {
                            await HandleJsonpContext(context, new { info = switchName + " is not a valid switch name" });
                            return;
                        }

                        // Each call flips the switch, so two identical calls restore its previous
                        // value.
                        _featureSwitch[switchKey] = !_featureSwitch[switchKey];
                        await HandleJsonpContext(context, new { info = $"Switch:[{switchKey}] => {_featureSwitch[switchKey]}" });
                    }
                    break;
            }
        }

        /// <summary>
        /// Writes only while the headers are not yet sent; otherwise the partial response is left
        /// as it is. Write failures are logged as critical and not rethrown.
        /// </summary>
        private async Task DisplayError(HttpContext context, int apiStatusCode, Exception exception = null)
        {
            if (context.Response.HasStarted == false)
            {
                try
                {
                    context.Response.Clear();
                    context.Response.StatusCode = apiStatusCode;
                    context.Response.ContentType = "application/json; charset=utf-8";
                    await context.Response.Body.WriteContent(new { info = exception.FullMessage() }, new JsonSerializerSettings());

                }
                catch (Exception ex)
                {
                    _logger.LogCritical("DisplayError Exception:" + ex.FullMessage());
                }

            }
        }

        /// <summary>
        /// The OnStarting callback runs just before the headers go out and sets 200 with a JSON
        /// content type. Registering it first lets the following body write trigger it.
        /// </summary>
        private static async Task HandleStatus(HttpContext context, object statsContent)
        {
            context.Response.OnStarting(async (state) =>
            {
                var httpContext = (HttpContext)state;
                httpContext.Response.StatusCode = StatusCodes.Status200OK;
                httpContext.Response.ContentType = "application/json; charset=utf-8";
                await Task.CompletedTask;
            }, context);

            await context.Response.Body.WriteContent(statsContent, new JsonSerializerSettings());

        }

        /// <summary>
        /// Records the elapsed time of a watch that is still running. A null watch is ignored.
        /// </summary>
        public void EnqueueRequest(Stopwatch stopwatch)
        {
            if (stopwatch == null)
                return;

            _requestQueue.Enqueue(stopwatch.ElapsedMilliseconds);
        }
        /// <summary>
        /// Passes the content unchanged to HandleStatus; no callback wrapping happens here.
        /// </summary>
        private async Task HandleJsonpContext(HttpContext context, object jsonContent)
        {
            await HandleStatus(context, jsonContent);
        }

        /// <summary>
        /// Per-window summary tagged with the application name and machine name, built by the
        /// statistics loop.
        /// </summary>
        public class RequestStatisticsInfo
        {
            public string App { get; set; }
            public string NodeName { get; set; }
            public DateTime Logged { get; set; }
            public int Concurrent { get; set; }

            public long MaxDuration { get; set; }
            public long MinDuration { get; set; }
            public long AvgDuration { get; set; }
        }

        /// <summary>
        /// One per-window snapshot. Durations are in milliseconds and are 0 when the closing batch
        /// held no requests.
        /// </summary>
        private class QueueItem
        {
            public DateTime Logged { get; set; }
            public int Concurrent { get; set; }
            public int InProcessingQty { get; set; }
            public long MaxDuration { get; set; }
            public long MinDuration { get; set; }
            public long AvgDuration { get; set; }
        }
        /// <summary>
        /// Path and live stopwatch of one open request, read by WAIT_PATH.
        /// </summary>
        private class RequestPathItem
        {
            public string Path { get; set; }
            public Stopwatch Stopwatch { get; set; }
        }

        /// <summary>
        /// Keys for HttpContext.Items. Invoke stores the request stopwatch under STOPWATCH.
        /// </summary>
        public class ContextItemsNames
        {
            public const string REQUEST_STOPWATCH = "STOPWATCH";
            public const string IS_API_REQUEST = "IsApiRequest";
        }
    }
    #endregion
}
