using MileZo.AspNet.ClientAppServices.StaticFiles;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using System;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace MileZo.AspNet.ClientAppServices
{
	internal class SpaDefaultPageMiddleware
	{
		/// <summary>
		/// Adds three steps for one app: rewrite to the default page, serve it, and throw if still
		/// unhandled.
		/// </summary>
		public static void Attach(IMulitSpaBuilder spaBuilder)
		{
			if (spaBuilder == null)
			{
				throw new ArgumentNullException(nameof(spaBuilder));
			}

			var appBuilder = spaBuilder.ApplicationBuilder;
			var options = spaBuilder.Options;

			appBuilder.Use((context, next) =>
			{
				// Segment match: "/admin" matches "/admin/x" but not "/administrator", ignoring
				// case.
				if (!context.Request.Path.StartsWithSegments(PathString.FromUriComponent(options.PublicPath)))
				{
					return next();
				}

				// If it's a known API route, don't handle it
				var endpoint = context.GetEndpoint();
				// A request already matched to an endpoint is left to that endpoint.
				if (endpoint != null)
				{
					return next();

				}

				// For all other paths, automatically serve index.html or any other configured default page.
				// This means the user does not have to explicitly configure a default route mapping for the
				// SPA's default page.
				context.Items[options] = true;
				context.Request.Path = options.DefaultPage;
				// The path now points at the default page, so a deep link like "/admin/orders/5"
				// is served the default page by the next step.
				return next();
			});

			// With no default-page options, a fresh StaticFileOptions is used and no cache policy
			// applies.
			appBuilder.UseSpaStaticFilesInternal(spaBuilder.Options.DistPath,
				options.DefaultPageStaticFileOptions ?? new StaticFileOptions(), true);

			// If no other middleware has handled it by this time, it's not found
			appBuilder.Use((context, next) =>
			{
				// Only requests this app rewrote in the first step, and that its default page did
				// not serve, reach the throw.
				if (!context.Items.ContainsKey(options))
				{
					return next();
				}

                // If it's a known API route, don't handle it
                var endpoint = context.GetEndpoint();
                if (endpoint != null)
                {
                    return next();

                }
                

                // Otherwise it's a 404
                var mainMessage = "The SPA default page middleware could not return the default page " +
                                  $"'{options.DefaultPage}' because it was not found, and no other middleware " +
                                  "handled the request.\n";

                var environment = context.RequestServices.GetService<IWebHostEnvironment>();
                // Production adds a hint to publish or build the client app; other environments
                // get only the main message.
                if (environment != null && environment.IsProduction())
                {
                    mainMessage +=
                        "Your application is running in Production mode, so make sure it has been published, " +
                        "or that you have built your SPA manually. Alternatively you may wish to switch to " +
                        "the Development environment.\n";
                }

                // Throws instead of writing a response, so the missing default page surfaces as an
                // unhandled exception.
                throw new InvalidOperationException(mainMessage);
            });
        }
    }
}
