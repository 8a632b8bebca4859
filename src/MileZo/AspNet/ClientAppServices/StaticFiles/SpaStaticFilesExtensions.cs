using Microsoft.Extensions.DependencyInjection.Extensions;

namespace MileZo.AspNet.ClientAppServices.StaticFiles
{
    public static class SpaStaticFilesExtensions
    {
        public static void AddClientAppStaticFiles(this IServiceCollection services)
        {
            services.TryAddSingleton<ISpaStaticFileProvider, DefaultSpaStaticFileProvider>();
        }

        /// <summary>
        /// Serves one app's files from its dist folder; adds no step when that folder is missing.
        /// </summary>
        public static void UseSpaStaticFiles(this IApplicationBuilder app, string distPath, StaticFileOptions options)
        {
            app.UseSpaStaticFilesInternal(distPath, options, false);
        }

        /// <summary>
        /// With allowFallbackOnServingWebRootFiles, a missing dist folder serves the web root's
        /// files instead.
        /// </summary>
        public static void UseSpaStaticFilesInternal(this IApplicationBuilder app, string distPath, StaticFileOptions options,
            bool allowFallbackOnServingWebRootFiles)
        {
            var fileProvider = app.ApplicationServices.GetRequiredService<ISpaStaticFileProvider>().GetAppFileProvider(distPath);
            if (fileProvider == null && !allowFallbackOnServingWebRootFiles)
            {
                return;
            }

            options.FileProvider ??= fileProvider;
            app.UseStaticFiles(options);
        }
    }
}
