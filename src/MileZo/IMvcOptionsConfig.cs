/*
 * Lets a component change MvcOptions, exposing an Order value alongside the build context.
 */
using MileZo.WebApp.Hosting;
using Microsoft.AspNetCore.Mvc;

namespace MileZo
{
    public interface IMvcOptionsConfig
    {
        int Order { get; }
        void ConfigureMvcOptions(MvcOptions mvcOptions, AppBuildContext appBuildContext);
    }
}
