using MileZo.WebApp.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;

namespace MileZo.AspNet
{

    public class AspNetServiceRegister : IServiceRegister
    {
        public void ConfigureServices(IServiceCollection services, AppBuildContext buildContext)
        {
            services.Configure<ApiBehaviorOptions>(options =>
          {
              // Invalid model state no longer produces an automatic 400 for API controllers.
              // Actions must check ModelState themselves.
              options.SuppressModelStateInvalidFilter = true;
          });
        }
    }
}
