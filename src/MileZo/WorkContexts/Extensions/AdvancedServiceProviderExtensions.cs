/*
 * Lets code that holds only an IServiceProvider resolve Autofac keyed services and check
 * registrations. Each Type-based method first unwraps the provider with
 * GetAdvancedServiceProvider, then asks its LifetimeScope for an optional KeyedService built from
 * the name or key and the service type. The generic overloads delegate to the Type-based ones and
 * turn a missing result, or one of another type, into null. A provider that is not an
 * AutofacServiceProvider makes every keyed operation throw NotSupportedException, while
 * IsRegistered without a key falls back to plain GetService.
 */
using System;
using Autofac;
using Autofac.Core;
using Autofac.Extensions.DependencyInjection;

namespace MileZo.WorkContexts.Extensions
{
    public static class AdvancedServiceProviderExtensions
    {
        /// <summary>
        /// 根据服务名称解析服务，如果未解析到就返回null
        /// </summary>
        /// <typeparam name="TService"></typeparam>
        /// <param name="serviceProvider"></param>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public static TService ResolveByName<TService>(this IServiceProvider serviceProvider, string serviceName)
            where TService : class
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException(nameof(serviceProvider));
            }

            // A result that is not TService is returned as null instead of throwing a cast error.
            var result = serviceProvider.ResolveByName(typeof(TService), serviceName);
            if (result == null || !(result is TService))
            {
                return null;
            }
            else
            {
                return (TService)result;
            }
        }

        /// <summary>
        /// 根据服务名称解析服务，如果未解析到就返回null
        /// </summary>
        /// <param name="serviceProvider"></param>
        /// <param name="serviceType"></param>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public static object ResolveByName(this IServiceProvider serviceProvider, Type serviceType, string serviceName)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException(nameof(serviceProvider));
            }

            if (serviceType == null)
            {
                throw new ArgumentNullException(nameof(serviceType));
            }

            // Only an AutofacServiceProvider exposes the LifetimeScope that keyed lookup needs;
            // any other provider yields null here and the call ends in NotSupportedException.
            var autofacServiceProvider = serviceProvider.GetAdvancedServiceProvider();
            if (autofacServiceProvider == null)
            {
                throw new NotSupportedException("GetAdvancedServiceProvider获取失败,当前ServiceProvider不支持ResolveByName");
            }
            // Nothing registered under the name gives null.
            return autofacServiceProvider.LifetimeScope.ResolveOptionalService(new Autofac.Core.KeyedService(serviceName, serviceType));
        }

        /// <summary>
        /// 根据服务Key解析服务，如果未解析到就返回null
        /// </summary>
        /// <typeparam name="TService"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="serviceProvider"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static TService ResolveByKey<TService, TKey>(this IServiceProvider serviceProvider, TKey key)
            where TService : class
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException(nameof(serviceProvider));
            }

            // key is passed as object, so this binds to the Type-based overload, which rejects a
            // null key with ArgumentNullException for serviceKey; a value-type key is boxed and is
            // never null.
            var result = serviceProvider.ResolveByKey(typeof(TService), key);
            // A component whose instance does not implement TService gives null rather than an
            // InvalidCastException.
            if (result == null || !(result is TService))
            {
                return null;
            }
            else
            {
                return (TService)result;
            }
        }

        /// <summary>
        /// 根据服务Key解析服务，如果未解析到就返回null
        /// </summary>
        /// <typeparam name="TService"></typeparam>
        /// <param name="serviceProvider"></param>
        /// <param name="serviceKey"></param>
        /// <returns></returns>
        public static TService ResolveByKey<TService>(this IServiceProvider serviceProvider, object serviceKey)
            where TService : class
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException(nameof(serviceProvider));
            }

            if (serviceKey == null)
            {
                throw new ArgumentNullException(nameof(serviceKey));
            }

            // The KeyedService matches only a registration made under an equal key for exactly
            // this service type; a registration under the same key but for another type is not
            // found and gives null.
            var result = serviceProvider.ResolveByKey(typeof(TService), serviceKey);
            if (result == null || !(result is TService))
            {
                return null;
            }
            else
            {
                return (TService)result;
            }
        }

        /// <summary>
        /// 根据服务Key解析服务，如果未解析到就返回null
        /// </summary>
        /// <param name="serviceProvider"></param>
        /// <param name="serviceType"></param>
        /// <param name="serviceKey"></param>
        /// <returns></returns>
        public static object ResolveByKey(this IServiceProvider serviceProvider, Type serviceType, object serviceKey)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException(nameof(serviceProvider));
            }

            if (serviceType == null)
            {
                throw new ArgumentNullException(nameof(serviceType));
            }

            if (serviceKey == null)
            {
                throw new ArgumentNullException(nameof(serviceKey));
            }

            // Same unwrapping as ResolveByName: without Autofac there is no keyed lookup, so the
            // call throws instead of returning null.
            var autofacServiceProvider = serviceProvider.GetAdvancedServiceProvider();
            if (autofacServiceProvider == null)
            {
                throw new NotSupportedException("GetAdvancedServiceProvider获取失败,当前ServiceProvider不支持ResolveByKey");
            }
            // Nothing registered under this key gives null.
            return autofacServiceProvider.LifetimeScope.ResolveOptionalService(new Autofac.Core.KeyedService(serviceKey, serviceType));
        }

        /// <summary>
        /// 指定类型是否已注册
        /// </summary>
        /// <param name="serviceProvider"></param>
        /// <param name="type"></param>
        /// <param name="registKey"></param>
        /// <returns></returns>
        public static bool IsRegistered(this IServiceProvider serviceProvider, Type type, object registKey = null)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException(nameof(serviceProvider));
            }

            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            // Without a key, the check resolves the type through GetService, so a registered
            // service is actually constructed just to answer the question.
            if (registKey == null)
            {
                return serviceProvider.GetService(type) != null;
            }
            else
            {
                // With a key, the component registry is asked directly, so nothing is constructed;
                // both the key and the type must match a registration.
                var autofacServiceProvider = serviceProvider.GetAdvancedServiceProvider();
                if (autofacServiceProvider != null)
                {
                    Service service;
                    if (registKey == null)
                    {
                        service = new TypedService(type);
                    }
                    else
                    {
                        service = new Autofac.Core.KeyedService(registKey, type);
                    }
                    return autofacServiceProvider.LifetimeScope.ComponentRegistry.IsRegistered(service);
                }
                else
                {
                    // A provider other than Autofac cannot answer a keyed check, so with a key
                    // this path throws NotSupportedException.
                    if (registKey != null)
                    {
                        throw new NotSupportedException("GetAdvancedServiceProvider获取失败,当前ServiceProvider不支持基于Key的IsRegistered检测方法");
                    }
                    else
                    {
                        return serviceProvider.GetService(type) != null;
                    }
                }
            }
        }

        /// <summary>
        /// 获取AutofacServiceProvider实例
        /// </summary>
        /// <param name="serviceProvider"></param>
        public static AutofacServiceProvider GetAdvancedServiceProvider(this IServiceProvider serviceProvider)
        {
            // A null provider also fails the is test and yields null; callers treat null as an
            // unsupported provider.
            if (serviceProvider is AutofacServiceProvider)
            {
                return serviceProvider as AutofacServiceProvider;
            }
            else
            {
                return null;
            }
        }
    }
}
