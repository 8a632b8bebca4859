/*
 * Lets a component add Autofac registrations, given the app build context.
 */
using Autofac;
using MileZo.WebApp.Hosting;

namespace MileZo
{
    public interface IAdvancedServcieRegister
    {
        void ConfigureContainer(ContainerBuilder containerBuilder, AppBuildContext buildContext);
    }
}
