/*
 * Four request pipeline stages, numbered 1 to 4, from the pipeline's start to after endpoint
 * configuration.
 */
namespace MileZo.AppRegisters
{
    public enum RequestPipelineStage
    {
        BeginOfPipeline = 1,
        BeforeRouting = 2,
        BeforeEndpointConfig = 3,
        AfterEndpointConfig = 4,
    }
}
