/*
 * Ties a work context to the service scope it runs in. On Dispose it tears both down and restores
 * the accessor to the parent context. After Dispose each property getter throws
 * ObjectDisposedException, and WorkContext also throws while no context is set.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace MileZo.WorkContexts
{
    public class WorkContextScope : IWorkContextScope
    {
        private bool _isDisposing;

        public WorkContextScope(IServiceScope serviceScope, IWorkContextCore workContext, IServiceProvider rootServiceProvider, IWorkContextCore parentWorkContext = null)
        {
            // Assignments go through the property setters; a null workContext is accepted here,
            // but reading WorkContext then throws.
            NewServiceScope = serviceScope;
            WorkContext = workContext;
            ParentWorkContext = parentWorkContext;
            _rootServiceProvider = rootServiceProvider;
        }

        private IWorkContextCore _workContext;
        private IWorkContextCore _parentWorkContext;
        private IServiceScope _newServiceScope;
        private readonly IServiceProvider _rootServiceProvider;

        public IWorkContextCore WorkContext
        {
            get
            {
                if (_isDisposing)
                {
                    throw new ObjectDisposedException(GetType().FullName);
                }

                if (_workContext == null)
                {
                    throw new Exception("WorkContext not initialized");
                }

                return _workContext;
            }
            internal set => _workContext = value;
        }

        internal IWorkContextCore ParentWorkContext
        {
            get
            {
                if (_isDisposing)
                {
                    throw new ObjectDisposedException(GetType().FullName);
                }

                return _parentWorkContext;
            }
            set => _parentWorkContext = value;
        }

        internal IServiceScope NewServiceScope
        {
            get
            {
                if (_isDisposing)
                {
                    throw new ObjectDisposedException(GetType().FullName);
                }

                return _newServiceScope;
            }
            set => _newServiceScope = value;
        }

        public void Dispose()
        {
            // Makes Dispose idempotent: once the flag is set, later calls return immediately.
            if (_isDisposing)
            {
                return;
            }

            _isDisposing = true;

            // Resolved from the root provider, before the scope's own provider is disposed below.
            IWorkContextAccessor workContextAccessor =
                _rootServiceProvider.GetRequiredService<IWorkContextAccessor>(); // 必须是框架内部的WorkContext访问器;

            if (_workContext != null)
            {
                // The trace table is notified before and after DisposeContext, which clears Items
                // and disposes the Activity.
                WorkContextTraceTable.Instance.WorkContextDisposing(_workContext);

                _workContext.DisposeContext();
                WorkContextTraceTable.Instance.DisposingDisposed(_workContext);

                _workContext = null;
            }

            // A root scope with no parent drops the holder from the current flow; a nested scope
            // keeps it so the parent context can be put back into the same holder below.
            workContextAccessor.DisposeCurrentWorkContext(_parentWorkContext == null);

            _newServiceScope.Dispose();

            if (_parentWorkContext != null)
            {
                workContextAccessor.SetContext(_parentWorkContext, false);
            }

            _parentWorkContext = null;
        }
    }
}
