/*
 * Lets a component map routing endpoints, using the app build context.
 */
using MileZo.WebApp.Hosting;
using Microsoft.AspNetCore.Routing;

namespace MileZo
{
    public interface IEndpointConfig
    {
        void ConfigureEndpoints(IEndpointRouteBuilder endpoints, AppBuildContext appBuildContext);
    }
}
