/*
 * Pairs an application builder with the options for one client app.
 */
using Microsoft.AspNetCore.Builder;

namespace MileZo.AspNet.ClientAppServices
{
    public interface IMulitSpaBuilder
    {
        IApplicationBuilder ApplicationBuilder { get; }
        
        MulitSpaOptions Options { get; }
    }
}
