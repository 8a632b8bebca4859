using MileZo.AppRegisters;
using MileZo.WebApp.Hosting;
using MileZo.WorkContexts;

namespace MileZo.Example;

public class ExampleEndpointConfig : IEndpointConfig
{
    public void ConfigureEndpoints(IEndpointRouteBuilder endpoints, AppBuildContext appBuildContext)
    {
        endpoints.MapControllers();
    }
}

public class ExamplePipelineRegister : IRequestPiplineRegister
{
    public RequestPiplineCollection Configure(RequestPiplineCollection piplineActions, AppBuildContext buildContext)
    {
        piplineActions.Register(nameof(HttpWorkContextInitMiddleware), RequestPipelineStage.BeforeEndpointConfig,
            app => app.UseMiddleware<HttpWorkContextInitMiddleware>());
        return piplineActions;
    }
}
