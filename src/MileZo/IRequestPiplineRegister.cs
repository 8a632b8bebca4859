/*
 * Takes a RequestPiplineCollection with the build context and returns a RequestPiplineCollection.
 */
using MileZo.AppRegisters;
using MileZo.WebApp.Hosting;

namespace MileZo
{
    public interface IRequestPiplineRegister
    {
        RequestPiplineCollection Configure(RequestPiplineCollection piplineActions, AppBuildContext buildContext);
    }
}
