/*
 * Registers the web API pipeline pieces with dependency injection. Model-state validation moves
 * from the framework's automatic 400 into the global MVC filters, authorization results go through
 * a custom singleton handler, and a request session is registered.
 */
using MileZo.WebApp.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;
using MileZo.Sessions;
using MileZo.AspNet.WebApis;
using MileZo.AspNet.WebApis.Filters;
using Microsoft.AspNetCore.Authorization;

namespace MileZo.AspNet
{

    public class AspNetServiceRegister : IServiceRegister
    {
        public void ConfigureServices(IServiceCollection services, AppBuildContext buildContext)
        {
            services.Configure<ApiBehaviorOptions>(options =>
          {
              // Invalid model state no longer produces an automatic 400 for API controllers.
              // ExceptionHandlerFilter, registered below, rejects invalid models instead.
              options.SuppressModelStateInvalidFilter = true;
          });
            services.Configure<MvcOptions>(options =>
            {
                options.Filters.Add<EnvelopFilterAttribute>();
                options.Filters.Add<ExceptionHandlerFilter>();
            });
            services.AddSingleton<IAuthorizationMiddlewareResultHandler, ApiEnvelopeAuthorizationMiddlewareResultHandler>();
            services.AddHttpContextAccessor();
            // The scoped lifetime gives each HTTP request one IRequestSession instance, shared by
            // everything resolved within that request.
            services.AddScoped<IRequestSession, HttpRequestSession>();
        }
    }
}
