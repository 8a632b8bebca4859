/*
 * Queues System.Diagnostics.Activity objects from callers and posts them one at a time to an
 * IActivityEventStore from a background loop. The loop starts in the constructor and runs until
 * the host signals ApplicationStopping. Callers use the static Instance, whose dependencies come
 * from SolroVanContexts.Context.RootServiceProvider, so that provider must exist before the type
 * is first touched. Each post is retried on HttpRequestException; any other failure, or one that
 * outlasts the retries, is logged and that activity is dropped.
 */
using MileZo.WebApp.Activities;
using MileZo.WebApp;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Polly;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;

namespace MileZo.WebApp.Activities
{
    public class AliyunSlsActivityEventPool
    {
        /// <summary>
        /// Static initializers run in textual order, so this field has to stay above Instance,
        /// which reads it.
        /// </summary>
        private static IServiceProvider RootServiceProvider = SolroVanContexts.Context.RootServiceProvider;
        public static AliyunSlsActivityEventPool Instance { get; } = new AliyunSlsActivityEventPool(
            RootServiceProvider.GetRequiredService<IHostApplicationLifetime>(),
            RootServiceProvider.GetRequiredService<ILoggerFactory>()

        );

        private readonly IActivityEventStore _activityEventStore ;
    
        private readonly IHostApplicationLifetime _applicationLifetime;
        private readonly ILogger<AliyunSlsActivityEventPool> _logger ;
        /// <summary>
        /// Shared by Enqueue on request threads and the flush loop, so it is a concurrent queue.
        /// </summary>
        private ConcurrentQueue<Activity> _pendingActivities = new ConcurrentQueue<Activity>();

        private readonly Polly.Retry.AsyncRetryPolicy _flushRetryPolicy;
        public AliyunSlsActivityEventPool(
               IHostApplicationLifetime applicationLifetime,
               ILoggerFactory loggerFactory)
        {
            _activityEventStore = SolroVanContexts.Context.RootServiceProvider.GetRequiredService<IActivityEventStore>();

            _applicationLifetime = applicationLifetime;
            _logger = loggerFactory.CreateLogger<AliyunSlsActivityEventPool>();
            // Three retries after the first try, waiting 2^attempt seconds: 2, 4, then 8 seconds.
            _flushRetryPolicy = Polly.Policy.Handle<HttpRequestException>()
                .WaitAndRetryAsync(3, attempt => TimeSpan.FromSeconds(Math.Pow(2, attempt)),
                 (exception, timeSpan, retryCount, context) =>
                 {
                     _logger.LogWarning(
                         $"FeeActivityEvent FlushTask Retry {retryCount} after {timeSpan.TotalSeconds} seconds");

                 });

            // Fire-and-forget: the returned task is not kept, so the loop's only exit is
            // ApplicationStopping.
            Task.Factory.StartNew(FlushAsync);
        }

        private async Task FlushAsync()
        {
            // Stopping is checked only between items, so a post already in progress, including its
            // retry waits, finishes first.
            while (!_applicationLifetime.ApplicationStopping.IsCancellationRequested)
            {
                // An empty queue is polled once a second instead of spinning.
                if (_pendingActivities.Count == 0)
                {
                    await Task.Delay(1000);
                    continue;
                }

                try
                {
                    // An empty queue leaves null, which the check below skips.
                    _pendingActivities.TryDequeue(out var periodActivity);

                    if (periodActivity == null)
                    {
                        continue;
                    }


                    // One activity is posted per pass, in queue order; nothing is batched.
                    await _flushRetryPolicy.ExecuteAsync(async () => {
                        await _activityEventStore.PostActivity(periodActivity);
                    });

                }
                catch (InvalidOperationException)
                {
                }
                catch (Exception e)
                {
                    // The loop goes on with the next item; the failed activity is not requeued.
                    _logger.LogError(e, "Aliyun Sls Flush Error");
                }
            }
        }

        /// <summary>
        /// Callable from any thread; the activity waits until the flush loop reaches it.
        /// </summary>
        public void Enqueue(System.Diagnostics.Activity activity, ActivityStage stage)
        {
            _pendingActivities.Enqueue(activity);
        }
    }

}
