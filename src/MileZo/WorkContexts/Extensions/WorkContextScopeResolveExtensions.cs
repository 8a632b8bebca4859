/*
 * Gives work contexts and their scopes short Resolve methods that look services up in the
 * context's own ServiceProvider. Plain lookups go through GetService. Name and key lookups reach
 * the Autofac lifetime scope behind GetAdvancedServiceProvider and use its optional resolves. A
 * missing provider, missing lifetime scope or absent registration yields null rather than an
 * exception. Missing arguments raise ArgumentNullException or ArgumentException.
 */
using System;
using Autofac;
using Microsoft.Extensions.DependencyInjection;

namespace MileZo.WorkContexts.Extensions
{
    /// <summary>
    /// 此类型为WorkContextScope提供扩展能力，其暴露的<see cref="Resolve"/>相关方法为IServiceProvider接口的一个“别名”映射；
    /// 即便通过依赖注入来获取指定服务的实例，本质上也是调用的指定WorkContext的下层IServiceProvider ；
    /// 此类型重写的主要目的是为了简化依赖注入操作，以及为了调用者实现上的统一性
    /// </summary>
    public static class WorkContextScopeResolveExtensions
    {
        /// <summary>
        /// The service from the context's provider; null when it is not registered.
        /// </summary>
        public static T Resolve<T>(this IWorkContextCore workContext)
            where T : class
        {
            if (workContext == null) throw new ArgumentNullException(nameof(workContext));

            return workContext.ServiceProvider?.GetService<T>();
        }

        public static T Resolve<T>(this IWorkContextScope scope)
            where T : class
        {
            if (scope == null) throw new ArgumentNullException(nameof(scope));
            
            // Forwards to the IWorkContextCore overload, so a scope resolves exactly what its
            // WorkContext would.
            return scope.WorkContext.Resolve<T>();
        }

        public static object Resolve(this IWorkContextScope scope, Type type)
        {
            if (scope == null) throw new ArgumentNullException(nameof(scope));
            if (type == null) throw new ArgumentNullException(nameof(type));
            
            return scope.WorkContext.ServiceProvider?.GetService(type);
        }

        public static TService? ResolveByName<TService>(this IWorkContextScope scope
            , string serviceName)
            where TService : class
        {
            if (scope == null) throw new ArgumentNullException(nameof(scope));
            // Only null is rejected here; the Type overload below also rejects an empty name.
            if (serviceName == null) throw new ArgumentNullException(nameof(serviceName));

            // Autofac's optional resolve returns null instead of throwing when no registration has
            // this name.
            return scope.WorkContext.ServiceProvider?.GetAdvancedServiceProvider()?.LifetimeScope
                ?.ResolveOptionalNamed<TService>(serviceName);
        }

        public static TService? ResolveByKey<TService>(this IWorkContextScope scope, object key)
            where TService : class
        {
            if (scope == null) throw new ArgumentNullException(nameof(scope));
            if (key == null) throw new ArgumentNullException(nameof(key));

            // This matches registrations made with Keyed for this service type and key. An
            // unmatched key yields null.
            return scope.WorkContext.ServiceProvider?.GetAdvancedServiceProvider()?.LifetimeScope
                ?.ResolveOptionalKeyed<TService>(key);
        }

        public static object? ResolveByName(this IWorkContextScope scope,
            Type type, string serviceName)
        {
            if (scope == null)
                throw new ArgumentNullException(nameof(scope));
            if (type == null)
                throw new ArgumentNullException(nameof(type));
            if (string.IsNullOrEmpty(serviceName))
                throw new ArgumentException("“serviceName”不能为 null 或空。", nameof(serviceName));

            // Autofac stores a named registration as a KeyedService keyed by its name, so this
            // finds services registered with Named(serviceName) for the given type.
            return scope.WorkContext.ServiceProvider?.GetAdvancedServiceProvider()?.LifetimeScope
                ?.ResolveOptionalService(new Autofac.Core.KeyedService(serviceName, type));
        }
    }
}
