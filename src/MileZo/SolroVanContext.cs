using System.Reflection;
using Autofac;
using MileZo.AppRegisters;
using MileZo.WebApp.Hosting;
using MileZo.WorkContexts;
using MileZo.WorkContexts.Extensions;

namespace MileZo
{
    /// <summary>
    /// The process's one context: holds the root provider once the application is built and applies
    /// the discovered registers.
    /// </summary>
    public class SolroVanContext : ISolroVanContext
    {
        public IServiceProvider RootServiceProvider { get; internal set; }

        public IServiceProvider ScopedServiceProvider => CurrentWorkContext?.ServiceProvider;

        public bool IsRootServiceProviderInitCompleted => RootServiceProvider != null;

        public IMapper Mapper => (ScopedServiceProvider ?? RootServiceProvider).GetRequiredService<IMapper>();

        public ILogger BootstrapLogger => AppBootstrapper.Logger;

        public IWorkContextCore CurrentWorkContext => RootServiceProvider?.GetService<IWorkContextAccessor>()?.GetCurrentWorkContext();

        public TWorkContext GetCurrentWorkContext<TWorkContext>() where TWorkContext : IWorkContextCore
        {
            var accessor = RootServiceProvider?.GetService<IWorkContextAccessor>();
            return accessor == null ? default : accessor.GetCurrentWorkContext<TWorkContext>();
        }

        public IServiceProvider GetRequiredScopedServiceProvider()
        {
            return ScopedServiceProvider ?? throw new InvalidOperationException("No WorkContext on the current flow");
        }

        public IWorkContextScope CreateScopeWithWorkContext(
            bool isInNewChildTask = false,
            uint inheritFlag = 0xFFFFFFFF,
            PropertiesAssignMode assignMode = PropertiesAssignMode.Reference)
        {
            return RootServiceProvider.CreateScopeWithWorkContext(isInNewChildTask, inheritFlag, assignMode);
        }

        public void ConfigureServices(IServiceCollection services, AppBuildContext context, Func<Type, bool> autoDiscoverServiceRegisterTypeFilter)
        {
            foreach (var register in CreateOrdered<IServiceRegister>(context, autoDiscoverServiceRegisterTypeFilter))
            {
                register.ConfigureServices(services, context);
            }
        }

        public void AdvancedServiceRegister(ContainerBuilder containerBuilder, AppBuildContext context, Func<Type, bool> autoDiscoverServiceRegisterTypeFilter)
        {
            foreach (var register in CreateOrdered<IAdvancedServcieRegister>(context, autoDiscoverServiceRegisterTypeFilter))
            {
                register.ConfigureContainer(containerBuilder, context);
            }
        }

        /// <summary>
        /// BeginOfPipeline, BeforeRouting, routing, BeforeEndpointConfig, the endpoints, then
        /// AfterEndpointConfig; items of one stage by StageOrder.
        /// </summary>
        public void ConfigureRequestPipeline(IApplicationBuilder application, AppBuildContext buildContext,
            Func<Type, bool> requestPipelineRegisterTypeFilter, Func<Type, bool> endpointRegisterTypeFilter)
        {
            var pipelines = new RequestPiplineCollection();
            foreach (var register in CreateOrdered<IRequestPiplineRegister>(buildContext, requestPipelineRegisterTypeFilter))
            {
                pipelines = register.Configure(pipelines, buildContext) ?? pipelines;
            }

            void UseStage(RequestPipelineStage stage)
            {
                foreach (var item in pipelines.Values.Where(x => x.Stage == stage).OrderBy(x => x.StageOrder))
                {
                    buildContext.BootstrapLogger.LogInformation($"[RequestPipeline-{stage}-{item.StageOrder}]:{item.Name}");
                    item.Action(application);
                }
            }

            UseStage(RequestPipelineStage.BeginOfPipeline);
            UseStage(RequestPipelineStage.BeforeRouting);
            application.UseRouting();
            UseStage(RequestPipelineStage.BeforeEndpointConfig);
            var endpointConfigs = CreateOrdered<IEndpointConfig>(buildContext, endpointRegisterTypeFilter);
            application.UseEndpoints(endpoints =>
            {
                foreach (var endpointConfig in endpointConfigs)
                {
                    endpointConfig.ConfigureEndpoints(endpoints, buildContext);
                }
            });
            UseStage(RequestPipelineStage.AfterEndpointConfig);
        }

        /// <summary>
        /// One instance of each discovered concrete T that the filter accepts (null: all), by
        /// AutoDisconverExecuteOrderAttribute.Order.
        /// </summary>
        private static List<T> CreateOrdered<T>(AppBuildContext context, Func<Type, bool> typeFilter)
        {
            var types = context.TypeFinder.FindClassesOfType<T>()
                .Where(x => !x.IsGenericTypeDefinition && (typeFilter == null || typeFilter(x)))
                .OrderBy(x => x.GetCustomAttribute<AutoDisconverExecuteOrderAttribute>()?.Order ?? AutoDisconverExecuteOrderAttribute.DefaultOrder)
                .ToList();
            for (var i = 0; i < types.Count; i++)
            {
                context.BootstrapLogger.LogInformation($"[AutoDiscover{typeof(T).Name}-{i:D2}]:{types[i].FullName}");
            }

            return types.Select(x => (T)Activator.CreateInstance(x)).ToList();
        }
    }

    public static class SolroVanContexts
    {
        public static SolroVanContext Context { get; } = new SolroVanContext();
    }
}
