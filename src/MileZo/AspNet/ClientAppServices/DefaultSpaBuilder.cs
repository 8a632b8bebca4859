/*
 * Pairs the application builder with the options for one client app, for
 * SpaDefaultPageMiddleware.Attach to read.
 */
using MileZo.AspNet.ClientAppServices.StaticFiles;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;

namespace MileZo.AspNet.ClientAppServices
{
    internal class DefaultSpaBuilder : IMulitSpaBuilder
    {
        public IApplicationBuilder ApplicationBuilder { get; }
        public MulitSpaOptions Options { get; }

        public DefaultSpaBuilder(
            IApplicationBuilder applicationBuilder,
            MulitSpaOptions options)
        {
            // Both arguments are required; a null one throws ArgumentNullException naming it.
            ApplicationBuilder = applicationBuilder ?? throw new ArgumentNullException(nameof(applicationBuilder));
            Options = options ?? throw new ArgumentNullException(nameof(options));
        }
    }
}
