/*
 * Gives access to the application's root and scoped service providers, object mapper, bootstrap
 * logger and current work context. It also holds the entry points that configure services, the
 * Autofac container and the request pipeline. Each of these entry points takes Type predicates as
 * filters for the registers and configs it picks up.
 */
using MileZo.ModelMapper;
using MileZo.WorkContexts;
using Autofac;
using MileZo.WebApp.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MileZo.AppRegisters;

namespace MileZo
{
    public interface ISolroVanContext
    {
        IServiceProvider RootServiceProvider { get; }

        /// <summary>
        /// 获取当前WorkContext范围内的的依赖注入容器
        /// </summary>
        IServiceProvider ScopedServiceProvider { get; }
        
        /// <summary>
        /// By default the scope is not in a new child task, uses an inheritFlag with all 32 bits
        /// set, and assigns properties by reference.
        /// </summary>
        IWorkContextScope CreateScopeWithWorkContext(
                bool isInNewChildTask = false,
                uint inheritFlag = 0xFFFFFFFF,
                PropertiesAssignMode assignMode = PropertiesAssignMode.Reference);
                
        IServiceProvider GetRequiredScopedServiceProvider();

        /// <summary>
        /// WorkContext对象是否已经完成初始化
        /// </summary>
        bool IsRootServiceProviderInitCompleted { get; }

        IMapper Mapper { get; }

        ILogger BootstrapLogger { get; }


        #region WorkContext

        /// <summary>
        /// 当前请求上下文
        /// </summary>
        IWorkContextCore CurrentWorkContext { get; }

        TWorkContext GetCurrentWorkContext<TWorkContext>() where TWorkContext : IWorkContextCore;

        #endregion WorkContext

        #region 框架集成点

        void ConfigureServices(
            IServiceCollection services,
            AppBuildContext context,
            Func<Type, bool> autoDiscoverServiceRegisterTypeFilter);

        void AdvancedServiceRegister(
            ContainerBuilder containerBuilder,
            AppBuildContext context,
            Func<Type, bool> autoDiscoverServiceRegisterTypeFilter);

        /// <summary>
        /// Takes one filter for request pipeline registers and a separate one for endpoint configs.
        /// </summary>
        void ConfigureRequestPipeline(
            Microsoft.AspNetCore.Builder.IApplicationBuilder application,
            AppBuildContext buildContext,
            Func<Type, bool> requestPipelineRegisterTypeFilter,
            Func<Type, bool> endpointRegisterTypeFilter);

        #endregion 框架集成点
    }
}
