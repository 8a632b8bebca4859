/*
 * Builds a new TWorkContext for a named unit of work. It creates a tracing Activity under the
 * ambient Activity.Current, instantiates the context, and attaches the service provider and a
 * fresh TempItems dictionary. When a parent is given, it copies the parent properties selected by
 * inheritFlag. Identity, culture and time zone go through CloneByAssignMode, so assignMode decides
 * how they are carried over.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using MileZo.WorkContexts.Extensions;
using MileZo.WorkContexts.WorkContextProperties;

namespace MileZo.WorkContexts
{
    /// <summary>
    /// 默认工作上下文实例生成工厂
    /// </summary>
    public class DefaultWorkContextCoreFactory<TWorkContext> : IWorkContextFactory
        where TWorkContext : DefaultWorkContextCore, new()
    {
        IWorkContextCore IWorkContextFactory.CreateWorkContext(
            IServiceProvider serviceProvider,
            string contextName,
            IWorkContextCore parentWorkContext,
            uint inheritFlag,
            PropertiesAssignMode assignMode)
        {
            // A parent of another type becomes null through the as-cast, so the new context
            // inherits nothing instead of throwing.
            return CreateWorkContext(
                serviceProvider,
                contextName,
                parentWorkContext as TWorkContext,
                inheritFlag,
                assignMode);
        }

        protected virtual TWorkContext CreateWorkContext(
            IServiceProvider serviceProvider,
            string contextName,
            TWorkContext parentWorkContext = null,
            uint inheritFlag = uint.MaxValue,
            PropertiesAssignMode assignMode = PropertiesAssignMode.Reference)
        {
            // CreateActivity does not start the Activity and returns null when no listener samples
            // this source; with no ambient Activity, the default context makes it a root.
            Activity activity = ActivitySourceManager.DefaultActivitySource
                .CreateActivity(
                    contextName,
                    ActivityKind.Internal,
                    parentContext: Activity.Current?.Context ?? default);

            TWorkContext workContext = new TWorkContext();
            workContext.Activity = activity;
            // Succeeds because the parameterless constructor leaves ServiceProvider null; a null
            // provider throws here.
            workContext.SetServiceProvider(serviceProvider);
            // Assigned through the property rather than SetName, so WorkContextTraceTable is not
            // notified at creation.
            workContext.ContextName = contextName;
            workContext.TempItems = new ConcurrentDictionary<object, object>();

            if (parentWorkContext != null)
            {
                InheritParentProperties(
                    parentWorkContext,
                    inheritFlag,
                    workContext,
                    assignMode);
            }

            return workContext;
        }

        private void InheritParentProperties(
            TWorkContext sourceWorkContext,
            uint inheritFlag,
            TWorkContext targetWorkContext,
            PropertiesAssignMode assignMode)
        {
            // Each flag is tested by masking. The default uint.MaxValue sets every bit, so every
            // check below passes, and any flag left unset keeps the constructor's default.
            PropertiesInheritFlag flag = (PropertiesInheritFlag)inheritFlag;

            if ((flag & PropertiesInheritFlag.Items) == PropertiesInheritFlag.Items)
            {
                // A new dictionary gets the parent's entries: keys and values are shared, but
                // later adds and removals on either side stay separate.
                targetWorkContext.Items = new ConcurrentDictionary<object, object>();

                foreach (var kv in sourceWorkContext.Items)
                {
                    targetWorkContext.Items.TryAdd(kv.Key, kv.Value);
                }
            }

            if ((flag & PropertiesInheritFlag.Identity) == PropertiesInheritFlag.Identity)
            {
                targetWorkContext.Identity = sourceWorkContext.Identity.CloneByAssignMode(assignMode);
            }

            if ((flag & PropertiesInheritFlag.LogTransId) == PropertiesInheritFlag.LogTransId)
            {
                targetWorkContext.LogTransId = sourceWorkContext.LogTransId;
            }

            if ((flag & PropertiesInheritFlag.CultureInfo) == PropertiesInheritFlag.CultureInfo)
            {
                targetWorkContext.WorkContextCultureInfo =
                    sourceWorkContext.WorkContextCultureInfo.CloneByAssignMode(assignMode);
            }

            if ((flag & PropertiesInheritFlag.TimeZone) == PropertiesInheritFlag.TimeZone)
            {
                targetWorkContext.WorkContextTimeZoneInfo =
                    sourceWorkContext.WorkContextTimeZoneInfo.CloneByAssignMode(assignMode);
            }
        }
    }
}
