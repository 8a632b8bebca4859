/*
 * Process-wide singleton that tracks live work contexts and their creation and disposal rates.
 * WorkContextCreated adds an entry keyed by ContextId with a filtered call stack, counts one in,
 * and raises WorkContextCreatedEvent. WorkContextChangeName updates that entry's name, and
 * WorkContextDisposing raises WorkContextDisposingEvent. DisposingDisposed removes the entry and
 * counts one out. Two background loops turn the counters into one QpsItem per second and keep that
 * queue near 120 items. These loops start only if the root provider offers
 * IHostApplicationLifetime when the singleton is first created. GetWorkContexts and
 * CountWorkContexts read the live entries.
 */
using static MileZo.SolroVanContexts;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MileZo.WorkContexts
{
    public class WorkContextTraceTable
    {
        public class WorkContextMonitorInfo
        {
            public string ContextId { get; set; }
            public string Name { get; set; }
            public string[] StackTrace { get; set; }

            public long CreateTs { get; set; }
            /// <summary>
            /// Recomputed on every read as the current epoch value minus CreateTs, in the unit
            /// GetEpochMilliseconds returns.
            /// </summary>
            public long Elapsed => DateTime.Now.GetEpochMilliseconds() - CreateTs;

            public WorkContextMonitorInfo(string contextId, string name, string[] stackTrace)
            {
                ContextId = contextId;
                Name = name;
                StackTrace = stackTrace;
                CreateTs = DateTime.Now.GetEpochMilliseconds();
            }
        }


        public event WorkContextCreatedEventHandler WorkContextCreatedEvent;

        public event WorkContextDisposeEventHandler WorkContextDisposingEvent;

        /// <summary>
        /// Keyed by ContextId; an entry lives from WorkContextCreated until DisposingDisposed.
        /// </summary>
        private ConcurrentDictionary<string, WorkContextMonitorInfo> WorkContexts { get; } = new ConcurrentDictionary<string, WorkContextMonitorInfo>();



        /// <summary>
        /// FIFO of per-second snapshots, oldest at the head; StatisticsTask appends and
        /// BufferClearTask trims.
        /// </summary>
        private readonly ConcurrentQueue<QpsItem> _store = new ConcurrentQueue<QpsItem>();

        private const int STORE_BUFFER_SIZE = 120;

        public static WorkContextTraceTable Instance => _instance;

        private static readonly Regex IgnoreNamespacePattern = new Regex(@"^System|^Microsoft|^MileZo.WorkContexts.Extensions.WorkContextScopeCreateExtensions|^MileZo.WorkContexts.WorkContextTraceTable", RegexOptions.Compiled);
        private static readonly Regex IgnoreMethodNamePattern = new Regex(@"^lambda", RegexOptions.Compiled);


        /// <summary>
        /// Created on first use of the type, so Context.RootServiceProvider must already be set by
        /// then for the background tasks to start.
        /// </summary>
        private static WorkContextTraceTable _instance = new WorkContextTraceTable();

        private int _inQps;
        private int _outQps;

        private WorkContextTraceTable()
        {
            var lifetime = Context.RootServiceProvider?.GetService<IHostApplicationLifetime>();
            if (lifetime != null)
            {
                // The lifetime's ApplicationStopping token is passed to StartNew; the loops
                // themselves never check it.
                Task.Factory.StartNew(StatisticsTask, lifetime.ApplicationStopping, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                Task.Factory.StartNew(BufferClearTask, lifetime.ApplicationStopping, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }

        }
        /// <summary>
        /// 获取一批work context和总计消耗
        /// </summary>
        /// <param name="qpsItemCount"></param>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public Tuple<IReadOnlyList<WorkContextMonitorInfo>, IList<QpsItem>> GetWorkContexts(
      Func<WorkContextMonitorInfo, bool> predicate = null, int qpsItemCount = 10)
        {
            ICollection<WorkContextMonitorInfo> infos;
            if (predicate != null)
            {
                // Filtering goes through ToList so the ordering below works on a fixed list.
                infos = WorkContexts.Values.Where(predicate).ToList();
            }
            else
            {
                infos = WorkContexts.Values;
            }

            // Contexts come newest first, and the last qpsItemCount snapshots are reversed to
            // newest first; for example, with 120 queued snapshots and the default 10, the list
            // holds snapshots 120 down to 111.
            return new Tuple<IReadOnlyList<WorkContextMonitorInfo>, IList<QpsItem>>(
                infos.OrderByDescending(x => x.CreateTs).ToList(),
                _store.TakeLast(qpsItemCount).Reverse().ToList());
        }

        public int CountWorkContexts(Func<WorkContextMonitorInfo, bool> predicate = null)
        {
            if (predicate != null)
            {
                return WorkContexts.Values.Where(predicate).Count();
            }
            else
            {
                return WorkContexts.Values.Count;
            }
        }

        internal void WorkContextCreated(IWorkContextCore workContext)
        {
            // Counted before the stack is captured, so it is counted even if the entry below
            // cannot be added.
            Interlocked.Increment(ref _inQps);

            // 记录堆栈
            var st = new StackTrace();
            var trace = new List<string>(st.FrameCount);
            for (var i = 0; i < st.FrameCount; i++)
            {
                var methodBase = st.GetFrame(i).GetMethod();
                // Skips frames with no method or type, compiler-generated names starting with
                // lambda, and types under System or Microsoft or this table and the scope-create
                // extensions, leaving the application frames that created the context.
                if (methodBase == null || methodBase.Name.IsNullOrEmpty() || IgnoreMethodNamePattern.IsMatch(methodBase.Name) || methodBase.DeclaringType == null || methodBase.DeclaringType.FullName.IsNullOrEmpty() || IgnoreNamespacePattern.IsMatch(methodBase.DeclaringType.FullName))
                {
                    continue;
                }

                trace.Add(methodBase.DeclaringType.FullName + "." + methodBase.Name);
            }


            // A duplicate ContextId keeps the first entry and only logs a warning; the event below
            // is still raised.
            if (!WorkContexts.TryAdd(workContext.ContextId,
                new WorkContextMonitorInfo(workContext.ContextId, workContext.ContextName, trace.ToArray())))
            {
                Context.BootstrapLogger.LogWarning("AddWorkContextMonitor Fail #" + workContext.ContextId);
            }

            try
            {
                // Handler exceptions are swallowed so that a subscriber cannot break context
                // creation; the same applies to the disposing event.
                WorkContextCreatedEvent?.Invoke(workContext);
            }
            catch { }
        }

        internal void WorkContextChangeName(IWorkContextCore workContext)
        {
            if (WorkContexts.TryGetValue(workContext.ContextId, out var monitorInfo))
            {
                monitorInfo.Name = workContext.ContextName;
            }
        }

        internal void WorkContextDisposing(IWorkContextCore workContext)
        {
            try { WorkContextDisposingEvent?.Invoke(workContext); } catch { }
        }

        internal void DisposingDisposed(IWorkContextCore workContext)
        {
            // The out count rises even when no entry was found, so In and Out can disagree.
            if (!WorkContexts.TryRemove(workContext.ContextId, out _))
            {
                Context.BootstrapLogger.LogWarning("RemoveWorkContextMonitor Fail #" + workContext.ContextId);
            }
            Interlocked.Increment(ref _outQps);
        }

        // 后台统计任务
        private async Task StatisticsTask()
        {
            while (true)
            {
                // Exchange reads and zeroes each counter in one step, so each QpsItem holds the
                // events of one interval; for example, 5 creations and 3 disposals give In = 5 and
                // Out = 3.
                var inCount = Interlocked.Exchange(ref _inQps, 0);
                var outCount = Interlocked.Exchange(ref _outQps, 0);
                _store.Enqueue(new QpsItem() { Logged = DateTime.Now, In = inCount, Out = outCount });
                await Task.Delay(1000);
            }
        }

        // 定期收缩_store
        private async Task BufferClearTask()
        {
            var timeSpan = TimeSpan.FromSeconds(5);
            while (true)
            {
                // Trimming dequeues from the head, so the oldest snapshots go first; between
                // passes the queue can grow past STORE_BUFFER_SIZE.
                if (_store.Count > STORE_BUFFER_SIZE)
                {
                    for (var i = 0; i < _store.Count - STORE_BUFFER_SIZE; i++)
                    {
                        _store.TryDequeue(out _);
                    }
                }

                await Task.Delay(timeSpan);
            }
        }

        public class QpsItem
        {
            /// <summary>
            /// Local time of the snapshot; In and Out are the counts taken at that moment.
            /// </summary>
            public DateTime Logged { get; set; }

            public int In { get; set; }

            public int Out { get; set; }
        }
    }
}
