/*
 * Registers and wires up single-page client apps served from disk. AddClientApp builds
 * ClientAppOptions through the caller's delegate and validates RootPath and PathBase. It then
 * registers those options as a singleton, together with a redirect startup filter and the client
 * app static file services. UseClientApp resolves that singleton, so it only works after
 * AddClientApp has run. For each app it adds static file middleware for DistPath under PublicPath,
 * then the default-page fallback. When OverrideDefaultStaticFileOptions is on, file responses and
 * default-page responses are sent with Cache-Control no-cache.
 */
using MileZo.AspNet.ClientAppServices.StaticFiles;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.StaticFiles;

namespace MileZo.AspNet.ClientAppServices
{
	public static class ClientAppBuilderExtensions
    {
        public static void AddClientApp(
	        this IServiceCollection services, 
	        Action<ClientAppOptions> clientAppOptions = null)
        {
            var spaOptions = new ClientAppOptions();
            if (clientAppOptions != null)
            {
	            clientAppOptions(spaOptions);
            }
            
            if (string.IsNullOrEmpty(spaOptions.RootPath))
            {
	            throw new InvalidOperationException("No RootPath was set on the ClientAppOptions.");
            }
            
            // A null PathBase is accepted; a set one must start with a slash, so "/portal" passes
            // and "portal" throws.
            if(!(spaOptions.PathBase?.StartsWith('/')??true))
            {
            	throw new InvalidOperationException("PathBase必须以/开头");
            }
            
            foreach (var clientApp in spaOptions.ClientApps)
            {
	            // Each app's default-page options are changed in place, and created when null,
	            // before the options become a singleton.
	            if (spaOptions.OverrideDefaultStaticFileOptions)
	            {
		            clientApp.DefaultPageStaticFileOptions ??= new StaticFileOptions();
		            ApplyClientAppCachePolicy(clientApp.DefaultPageStaticFileOptions);
	            }
            }

            services.AddSingleton(spaOptions);
            services.AddSingleton<IStartupFilter, ClietnAppAutoRedirectStartupFilter>();
            services.AddClientAppStaticFiles();
        }
        
        

        public static void UseClientApp(this IApplicationBuilder app)
        {
            var spaOptions = app.ApplicationServices.GetRequiredService<ClientAppOptions>();
            
            foreach (var clientApp in spaOptions.ClientApps)
            {
                var staticFileOptions = new StaticFileOptions
                {
                    RequestPath = clientApp.PublicPath
                };
                
                if (spaOptions.OverrideDefaultStaticFileOptions)
                {
                    ApplyClientAppCachePolicy(staticFileOptions);
                }
                
                app.UseSpaStaticFiles(clientApp.DistPath, staticFileOptions);
                // Registered after the static file middleware, so that middleware sees each
                // request before the default-page rewrite does.
                app.UseMulitClientApp(c =>
                {
                    c.Options.PublicPath = clientApp.PublicPath;
                    c.Options.DistPath = clientApp.DistPath;
                    // Falls back to /index.html when the app has no DefaultPage.
                    c.Options.DefaultPage = clientApp?.DefaultPage ?? "/index.html";
                    c.Options.DefaultPageStaticFileOptions = clientApp.DefaultPageStaticFileOptions;
                });
                
            }
        }
        

        static void UseMulitClientApp(this IApplicationBuilder app,
	        Action<IMulitSpaBuilder> configuration)
        {
	        if (configuration == null)
	        {
		        throw new ArgumentNullException(nameof(configuration));
	        }

	        var spaOptions = new MulitSpaOptions(app.ApplicationServices.GetService<IOptions<MulitSpaOptions>>().Value);

	        var spaBuilder = new DefaultSpaBuilder(app, spaOptions);
	        // Runs before Attach, which reads DistPath and DefaultPageStaticFileOptions from these
	        // options as it attaches.
	        configuration(spaBuilder);

	        // Attach the special middleware that handles returning the default page when serving
	        // static files fails (due to not finding a file on disk).
	        SpaDefaultPageMiddleware.Attach(spaBuilder);
        }

        
        /// <summary>
        /// Wraps any existing OnPrepareResponse: the original callback runs first, then
        /// Cache-Control is forced to no-cache and Expires is removed, overriding whatever the
        /// callback set.
        /// </summary>
        private static void ApplyClientAppCachePolicy(StaticFileOptions staticFileOptions)
        {
	        var originalOnPrepareResponse = staticFileOptions.OnPrepareResponse;
	        staticFileOptions.OnPrepareResponse = ctx =>
	        {
		        originalOnPrepareResponse?.Invoke(ctx);
		        var headers = ctx.Context.Response.Headers;
		        headers["Cache-Control"] = "no-cache";
		        headers.Remove("Expires");
	        };
        }
    }
}
