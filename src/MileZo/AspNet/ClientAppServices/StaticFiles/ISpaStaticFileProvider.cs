/*
 * Returns an IFileProvider for the given application path.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.FileProviders;

namespace MileZo.AspNet.ClientAppServices.StaticFiles
{
    public interface ISpaStaticFileProvider
    {
        IFileProvider GetAppFileProvider(string appPath);
    }
}
