/*
 * Creates and tears down work contexts, each published through IWorkContextAccessor. The
 * scope-creating methods all funnel into CreateScopeWithWorkContextInternal. That method opens a
 * child scope of the root provider, has IWorkContextFactory build a context from an optional
 * parent, sets it on the accessor and wraps scope and context in a WorkContextScope.
 * InitWorkContextOnCurrentScope instead builds a parentless context on the given provider without
 * a new scope; DisposeCurrentWorkContext disposes the current context and clears the accessor's
 * holder. Every creation and disposal here is reported to WorkContextTraceTable.Instance.
 */
using System;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MileZo.WorkContexts.Extensions
{
    public static class WorkContextScopeCreateExtensions
    {
        /// <summary>
        /// This is read on every access, so it reflects whatever root provider
        /// SolroVanContexts.Context holds at call time.
        /// </summary>
        private static IServiceProvider RootServiceProvider => SolroVanContexts.Context.RootServiceProvider;

        /// <summary>
        /// 从一个已经存在的WorkContext创建一个新的WorkContextScope
        /// </summary>
        /// <param name="isInNewChildTask">所创建的WorkContextScope是否在新的线程环境中</param>
        public static IWorkContextScope? CreateScopeWithWorkContext(this IWorkContextCore parentWorkContext ,
            bool isInNewChildTask = false, uint inheritFlag = uint.MaxValue ,
            PropertiesAssignMode assignMode = PropertiesAssignMode.Reference , IServiceProvider? rootServiceProvider = null, string? scopeName = null)
        {
            // isInNewChildTask becomes the renew-holder flag. When true, the accessor gets a fresh
            // holder and the returned scope is given no parent.
            return CreateScopeWithWorkContextInternal(parentWorkContext , rootServiceProvider ?? RootServiceProvider , isInNewChildTask , inheritFlag , assignMode ,scopeName);
        }
        
        /// <summary>
        /// 创建一个全新的工作上下文，新的上下文会从原来的上下文继承属性
        /// </summary>
        public static IWorkContextScope? CreateScopeWithWorkContextForNewTask(this IWorkContextCore parentWorkContext , uint inheritFlag = uint.MaxValue , 
            PropertiesAssignMode assignMode = PropertiesAssignMode.Reference , IServiceProvider? rootServiceProvider = null, string? scopeName = null)
        {
            // This is the overload above with isInNewChildTask fixed to true.
            return CreateScopeWithWorkContextInternal(parentWorkContext , rootServiceProvider ?? RootServiceProvider , true , inheritFlag , assignMode , scopeName);
        }
        
        public static IWorkContextScope? CreateScopeWithWorkContext(this IServiceProvider serviceProvider , bool isForceCreateNewWorkContextHolder = false,
            uint inheritFlag = uint.MaxValue ,
            PropertiesAssignMode propertiesAssignMode = PropertiesAssignMode.Reference , IServiceProvider? rootServiceProvider = null, string? scopeName = null)
        {
            rootServiceProvider ??= RootServiceProvider;

            // The current context is looked up through the root provider's accessor.
            var accessor = rootServiceProvider.GetRequiredService<IWorkContextAccessor>();

            var parentWorkContext = accessor.GetCurrentWorkContext();

            // This reduces to isForceCreateNewWorkContextHolder || parentWorkContext == null. With
            // the flag false and a current context, the holder is reused. With no current context,
            // a new holder is forced and a null parent is passed on.
            var isForceRenewHolder = isForceCreateNewWorkContextHolder || (!isForceCreateNewWorkContextHolder && parentWorkContext == null);

            return CreateScopeWithWorkContextInternal(parentWorkContext, rootServiceProvider, isForceRenewHolder , inheritFlag  , propertiesAssignMode  , scopeName);
        }
        
        public static IWorkContextCore InitWorkContextOnCurrentScope(this IServiceProvider serviceProvider, string? scopeName = null)
        {
            var workContextAccessor = serviceProvider.GetRequiredService<IWorkContextAccessor>();

            // Only one context can be set up this way at a time. A second call before
            // DisposeCurrentWorkContext throws ApplicationException.
            var isContextExist = workContextAccessor.GetCurrentWorkContext() != null;
            if(isContextExist)
            {
                throw new ApplicationException("当前上下文已经存在一个WorkContext");
            }
            
           // The context is built on the given provider itself, with no parent and no child scope.
           var workContext = serviceProvider.GetRequiredService<IWorkContextFactory>().CreateWorkContext(serviceProvider, scopeName);

            workContextAccessor.SetContext(workContext);

            WorkContextTraceTable.Instance.WorkContextCreated(workContext);
            
            workContext.ServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger("MileZo.WorkContextScopeCreateExtensions.InitWorkContextOnCurrentScope").LogDebug(
                $"WorkContext #{workContext.ContextId} Created");
            
            return workContext;
        }

        /// <summary>
        /// Tears down the current work context as WorkContextScope.Dispose does, and clears its
        /// holder.
        /// </summary>
        public static void DisposeCurrentWorkContext(this IServiceProvider serviceProvider)
        {
            var workContextAccessor = serviceProvider.GetRequiredService<IWorkContextAccessor>();
            var workContext = workContextAccessor.GetCurrentWorkContext();
            // When no context is current, tracing and DisposeContext are skipped, but the accessor
            // is still told to clear its holder.
            if (workContext != null)
            {
                // The trace table records the disposing step before DisposeContext and the
                // disposed step after it.
                WorkContextTraceTable.Instance.WorkContextDisposing(workContext);
                workContext.DisposeContext();
                WorkContextTraceTable.Instance.DisposingDisposed(workContext);
            }

            workContextAccessor.DisposeCurrentWorkContext();
        }

        #region Private Methods

        private static IWorkContextScope CreateScopeWithWorkContextInternal(this IWorkContextCore parentWorkContext , IServiceProvider rootServiceProvider ,
            bool isForceRenewHolder , uint inheritFlag , PropertiesAssignMode assignMode , string? scopeName = null)
        {
            if(rootServiceProvider == null) throw new ArgumentNullException(nameof(rootServiceProvider));
            
            // The new scope is handed to the returned WorkContextScope rather than disposed here,
            // so its provider outlives this method.
            var scope = rootServiceProvider.CreateScope();

            var childServiceProvider = scope.ServiceProvider;
            
            // inheritFlag and assignMode pass through unchanged. The public overloads default them
            // to uint.MaxValue and Reference.
            var workContext =  childServiceProvider.GetRequiredService<IWorkContextFactory>().CreateWorkContext(childServiceProvider, scopeName , parentWorkContext , inheritFlag , assignMode);

            childServiceProvider.GetRequiredService<IWorkContextAccessor>().SetContext(workContext, isForceRenewHolder);
            
            WorkContextTraceTable.Instance.WorkContextCreated(workContext);

            // The parent reaches the scope only when the holder is reused. With a renewed holder,
            // the scope gets null.
            var workContextScope = new WorkContextScope(scope, workContext, rootServiceProvider, isForceRenewHolder ? null: parentWorkContext);
            
            workContext.ServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger("WorkContextScopeCreateExtensions.CreateScopeWithWorkContextInternal").LogDebug(
                $"WorkContextScope with WorkContextId:#{workContextScope.WorkContext.ContextId} Created");

            return workContextScope;
        }
        
        #endregion
    }
}
