/*
 * Keeps the current work context for each async flow in a static AsyncLocal that holds a mutable
 * holder object. SetContext puts a context into the holder, GetCurrentWorkContext reads it back,
 * and DisposeCurrentWorkContext empties or drops it. Flows that inherited the same holder see each
 * other's context changes, because those changes mutate the holder in place; only replacing the
 * holder itself stays local to one flow.
 */
using System;
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MileZo.WorkContexts
{
    /// <summary>
    /// WorkContext访问实现，使用AsyncLocal模型，即异步任务继承后续子任务,后续子任务可更改所继承的内容，但不影响父任务中访问的内容。
    /// </summary>
    internal class DefaultWorkContextAccessor : IWorkContextAccessor
    {
        /// <summary>
        /// Static, so every accessor instance reads and writes the same per-flow slot; AccessorId
        /// only labels the log lines.
        /// </summary>
        private static readonly AsyncLocal<WorkContextHolder> _workContextCurrent =
            new AsyncLocal<WorkContextHolder>();

        private class WorkContextHolder
        {
            public IWorkContextCore Context;

            public string HolderId { get; }

            public WorkContextHolder()
            {
                HolderId = Guid.NewGuid().ToString();
            }
        }

        public string AccessorId { get; }

        private ILogger _logger
        {
            get
            {
                try
                {
                    // Any failure while reaching the bootstrap logger falls back to NullLogger, so
                    // a missing logger only silences the debug messages.
                    return MileZo.SolroVanContexts.Context.BootstrapLogger ?? NullLogger.Instance;
                }
                catch
                {
                    return NullLogger.Instance;
                }
            }
        }

        // Context是引用类型，HolderId只变更引用，不影响父任务中对象所访问的内容。
        public string HolderId => _workContextCurrent.Value?.HolderId;

        public DefaultWorkContextAccessor()
        {
            AccessorId = Guid.NewGuid().ToString();
            _logger.LogDebug($"WorkContextAccessor(#{AccessorId}) Created");
        }

        public void SetContext(IWorkContextCore value, bool isForceRenewHolder)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // A fresh holder is created only when this flow has none or a renewal is forced; the
            // new holder is seen by this flow and the flows it starts, while flows that captured
            // the old holder keep it.
            if (_workContextCurrent.Value == null || isForceRenewHolder)
            {
                _workContextCurrent.Value = new WorkContextHolder();

                _logger.LogDebug($"New WorkContextHolder[#{_workContextCurrent.Value.HolderId}] Created");
            }

            // Otherwise the existing holder is mutated, so every flow sharing it sees the new
            // context.
            _workContextCurrent.Value.Context = value;
        }

        public void DisposeCurrentWorkContext(bool clearHolder)
        {
            var holder = _workContextCurrent.Value;

            if (holder != null)
            {
                // Nulling Context on the shared holder hides it from all flows sharing this
                // holder; clearHolder additionally detaches the holder from the current flow only.
                holder.Context = null;

                if (clearHolder)
                {
                    _workContextCurrent.Value = null;
                }
            }
        }

        public IWorkContextCore GetCurrentWorkContext()
        {
            return _workContextCurrent?.Value?.Context;
        }

        /// <summary>
        /// Returns default when no context is set. Throws when a context exists but is not a
        /// TWorkContext.
        /// </summary>
        public TWorkContext GetCurrentWorkContext<TWorkContext>() where TWorkContext : IWorkContextCore
        {
            var workContext = _workContextCurrent?.Value?.Context;

            if (workContext is TWorkContext resWorkContext)
            {
                return resWorkContext;
            }

            if (workContext != null)
            {
                throw new Exception("Expected WorkContext type is " + typeof(TWorkContext).FullName +
                                    ", but actual is " + workContext.GetType().FullName);
            }

            return default(TWorkContext);
        }
    }
}
