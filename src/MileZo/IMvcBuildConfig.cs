/*
 * Lets a component adjust the MVC builder, using the app build context.
 */
using MileZo.WebApp.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace MileZo
{
    public interface IMvcBuildConfig
    {
        void ConfigureMvcBuilder(IMvcBuilder mvcBuilder, AppBuildContext appBuildContext);
    }
}
