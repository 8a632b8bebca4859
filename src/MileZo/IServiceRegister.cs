/*
 * Lets a component add service registrations to an IServiceCollection, using the build context.
 */
using MileZo.WebApp.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace MileZo
{
    public interface IServiceRegister
    {
        void ConfigureServices(IServiceCollection services, AppBuildContext buildContext);
    }
}
