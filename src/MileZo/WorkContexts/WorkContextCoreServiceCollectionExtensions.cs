/*
 * Registers the work-context services with the dependency-injection container. AddWorkContextCore
 * adds the default accessor and factory as singletons, along with two scoped services. The first
 * is whatever the accessor's GetCurrentWorkContext returns. The second is that IWorkContextCore
 * cast to IWorkContextCoreSetter. AddCustomWorkContext registers a custom factory, and it exposes
 * the current context under the custom context and setter types. Because every registration uses
 * TryAdd, a service type that is already registered is skipped. So whichever of the two methods
 * runs first decides which IWorkContextFactory is used.
 */
using System;
using MileZo.WorkContexts.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace MileZo.WorkContexts
{
    public static class WorkContextCoreServiceCollectionExtensions
    {
        /// <summary>
        /// 添加MileZo.WorkContexts
        /// </summary>
        /// <param name="services"></param>
        public static void AddWorkContextCore(this IServiceCollection services)
        {
            services.TryAddSingleton<IWorkContextAccessor, DefaultWorkContextAccessor>();
            services.TryAddSingleton<IWorkContextFactory, DefaultWorkContextCoreFactory<DefaultWorkContextCore>>();
            // The scoped service type is the return type of GetCurrentWorkContext, resolved once
            // per scope from the singleton accessor.
            services.TryAddScoped(serviceProvider => serviceProvider.GetService<IWorkContextAccessor>().GetCurrentWorkContext());
            // The as cast gives null when the current context does not implement
            // IWorkContextCoreSetter.
            services.TryAddScoped(serviceProvider => serviceProvider.GetService<IWorkContextCore>() as IWorkContextCoreSetter);
        }

        public static void AddCustomWorkContext<TWorkContext, TWorkContextSetter, TWorkContextFactory>(
            this IServiceCollection services)
            where TWorkContext : class, IWorkContextCore
            where TWorkContextSetter : class, IWorkContextCoreSetter
            where TWorkContextFactory : class, IWorkContextFactory
        {
            // Skipped if AddWorkContextCore already registered the default factory, in which case
            // contexts stay DefaultWorkContextCore and the checks below throw.
            services.TryAddSingleton<IWorkContextFactory, TWorkContextFactory>();

            // The lambda's return type makes this a scoped registration of TWorkContext itself.
            services.TryAddScoped(serviceProvider =>
            {
                var service = serviceProvider.GetService<IWorkContextCore>();
                if (service == null)
                {
                    return null;
                }

                if (service is TWorkContext workContext)
                {
                    return workContext;
                }

                // A DefaultWorkContextCore here means the custom factory was not the one in use,
                // so it fails loudly; any other non-matching type quietly gives null.
                if (service is DefaultWorkContextCore)
                {
                    throw new Exception("请检查自定义WorkContxt注册是否正确,你注册的是" + typeof(TWorkContext).Name + ", 实际解析出来的是" + service.GetType().Name);
                }

                return null;
            });

            services.TryAddScoped(sp =>
            {
                // Unlike the context registration above, a missing IWorkContextCore makes
                // GetRequiredService throw instead of returning null.
                var service = sp.GetRequiredService<IWorkContextCore>();
                if (service is TWorkContextSetter setter)
                {
                    return setter;
                }

                if (service is DefaultWorkContextCore)
                {
                    throw new Exception("请检查自定义WorkContxtSetter注册是否正确,你注册的是" + typeof(TWorkContextSetter).Name + ", 实际解析出来的是" + service.GetType().Name);
                }

                return null;
            });

        }

        public static EventId WorkContextEventId = new EventId(1000, "WorkContexts");
    }
}
