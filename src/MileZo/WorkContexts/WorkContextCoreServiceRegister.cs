/*
 * Registers the work-context core services by calling AddWorkContextCore during application
 * service configuration.
 */
using MileZo.WebApp.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace MileZo.WorkContexts
{
    public class WorkContextCoreServiceRegister : IServiceRegister
    {
        public void ConfigureServices(IServiceCollection services, AppBuildContext buildContext)
        {
            services.AddWorkContextCore();
        }
    }
}
