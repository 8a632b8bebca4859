/*
 * Adds named and keyed resolution to any IServiceProvider by reaching the Autofac container behind
 * it. Both resolve methods first call GetAdvancedServiceProvider; when that yields an
 * AutofacServiceProvider, they resolve from its LifetimeScope with Autofac's ResolveNamed or
 * ResolveKeyed, and otherwise throw NotSupportedException. A null provider also throws, because
 * the null-conditional call produces null, which fails the type pattern.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;

namespace MileZo
{
    /// <summary>
    /// Holds only stateless extension methods, so the provider passed in carries all state.
    /// </summary>
    public static class AdvancedServiceProviderExtensions
    {
        #region ResolveByName、ResolveByKey

        /// <summary>
        /// 根据命名查找服务实例
        /// </summary>
        /// <typeparam name="TService">要解析的服务类型</typeparam>
        /// <param name="serviceProvider">IServiceProvider对象</param>
        /// <param name="serviceName">命名的服务名称 <see cref="Autofac.Core.IComponentRegistration.Services"/></param>
        /// <returns>返回解析到服务</returns>
        /// <exception cref="NotSupportedException"></exception>
        public static TService ResolveByName<TService>(this IServiceProvider serviceProvider, string serviceName)
            where TService : class => serviceProvider?.GetAdvancedServiceProvider() is AutofacServiceProvider autofacServiceProvider
                ? autofacServiceProvider.LifetimeScope.ResolveNamed<TService>(serviceName) :
            throw new NotSupportedException("GetAdvancedServiceProvider获取失败,当前ServiceProvider不支持ResolveByName");



        /// <summary>
        /// 根据键查找服务实例
        /// </summary>
        /// <typeparam name="TService">要解析的服务类型</typeparam>
        /// <typeparam name="TKey">键的类型</typeparam>
        /// <param name="serviceProvider">IServiceProvider对象</param>
        /// <param name="key">匹配的键的值</param>
        /// <returns>返回解析到服务</returns>
        /// <exception cref="NotSupportedException"></exception>
        public static TService ResolveByKey<TService, TKey>(this IServiceProvider serviceProvider, TKey key)
            where TService : class => serviceProvider?.GetAdvancedServiceProvider() is AutofacServiceProvider autofacServiceProvider
                ? autofacServiceProvider.LifetimeScope.ResolveKeyed<TService>(key!) :
            throw new NotSupportedException("GetAdvancedServiceProvider获取失败,当前ServiceProvider不支持ResolveByKey");

        #endregion

        /// <summary>
        /// 获取高级新服务提供程序
        /// </summary>
        /// <param name="serviceProvider">默认服务提供</param>
        public static AutofacServiceProvider? GetAdvancedServiceProvider(this IServiceProvider serviceProvider)
        {
            // Only a provider that is itself an AutofacServiceProvider qualifies; a default or
            // wrapping provider is not unwrapped.
            if (serviceProvider is AutofacServiceProvider)
            {
                return serviceProvider as AutofacServiceProvider;
            }

            // Returning null here is what makes both resolve methods throw NotSupportedException.
            return null;
        }
    }
}
