using System.Collections.Concurrent;
using Microsoft.Extensions.FileProviders;

namespace MileZo.AspNet.ClientAppServices.StaticFiles
{
    /// <summary>
    /// One file provider per app folder under ClientAppOptions.RootPath, made on first use; a
    /// relative RootPath is taken from the content root.
    /// </summary>
    internal class DefaultSpaStaticFileProvider : ISpaStaticFileProvider
    {
        private readonly ConcurrentDictionary<string, IFileProvider> _fileProviders = new();
        private readonly string _rootPath;

        public DefaultSpaStaticFileProvider(ClientAppOptions clientAppOptions, IWebHostEnvironment hostEnvironment)
        {
            _rootPath = Path.Combine(hostEnvironment.ContentRootPath, clientAppOptions.RootPath);
        }

        public IFileProvider GetAppFileProvider(string appPath)
        {
            return _fileProviders.GetOrAdd(appPath ?? string.Empty, path =>
            {
                var appFolder = Path.GetFullPath(Path.Combine(_rootPath, path.TrimStart('/', '\\')));
                return Directory.Exists(appFolder) ? new PhysicalFileProvider(appFolder) : null;
            });
        }
    }
}
