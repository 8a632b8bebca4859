/*
 * Supplies the default service setup for an MVC web app as a ConfigureServices handler attached in
 * the constructor. When run, it registers the HTTP context accessor and the distributed cache,
 * then builds MVC through MvcBuilderCreateFunc. Caller delegates run first, followed by every
 * IMvcOptionsConfig or IMvcBuildConfig class the type finder returns, in that order. It ends by
 * widening form limits and adding the memory cache.
 */
using System;
using System.Linq;
using MileZo.Caching.Redis;
using MileZo.WebApp.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MileZo.WebApp
{
    public class DefaultMvcApplicationOptions : AppBuildOptions
    {
        public DefaultMvcApplicationOptions()
        {
            ConfigureServices += (services, appContext, hostContext) =>
            {
                var typeFinder = appContext.TypeFinder;

                services.AddHttpContextAccessor();
                services.AddAgileLasDefaultDataProtection(appContext);

                // Falls back to controllers without views only when no factory was assigned before
                // the handler runs.
                MvcBuilderCreateFunc ??=
                    (serviceCollection, action) => serviceCollection.AddControllers(action);

                var mvcBuilder = MvcBuilderCreateFunc?.Invoke(services, options =>
                {
                    ConfigureMvcOptions?.Invoke(options, appContext);
                    var mvcOptionsConfigList = typeFinder.FindClassesOfType<IMvcOptionsConfig>().Select(configType =>
                            Activator.CreateInstance(configType) as IMvcOptionsConfig)
                        .Where(x => x != null).ToList();

                    if (mvcOptionsConfigList.Any())
                    {
                        for (int i = 0; i < mvcOptionsConfigList.Count; i++)
                        {
                            var configObj = mvcOptionsConfigList[i]!;
                            // The index is padded to two digits, so the third config logs as
                            // [AutoConfigureMvcOptions-02].
                            AppBootstrapper.Logger.LogInformation(
                                $"[AutoConfigureMvcOptions-{i:D2}]:{configObj.GetType().FullName}");
                            configObj.ConfigureMvcOptions(options, appContext);
                        }
                    }
                });

                ConfigureMvcBuilder?.Invoke(mvcBuilder!, appContext);

                // Unlike the options configs, these run immediately during registration, after
                // ConfigureMvcBuilder.
                var configs = typeFinder.FindClassesOfType<IMvcBuildConfig>()
                    .Select(configType =>
                        (IMvcBuildConfig)Activator.CreateInstance(configType)!).ToList();

                for (var i = 0; i < configs.Count; i++)
                {
                    var configObj = configs[i];
                    AppBootstrapper.Logger.LogInformation(
                        $"[AutoConfigureMvcBuilder-{i:D2}]:{configObj.GetType().FullName}");
                    configObj.ConfigureMvcBuilder(mvcBuilder!, appContext);
                }
                
                // 添加请求体大小设置，上传文件限制到2G,解决大文件上传错误：请求正文太大
                services.Configure<FormOptions>(options =>
                {
                    options.ValueCountLimit = int.MaxValue; //max form count
                    options.ValueLengthLimit = int.MaxValue; //max form value length
                    options.KeyLengthLimit = int.MaxValue; //max form key length
                    // MultipartBodyLengthLimit is a long, so int.MaxValue caps a body at
                    // 2,147,483,647 bytes, one byte under 2 GiB.
                    options.MultipartBodyLengthLimit = int.MaxValue;
                    options.MultipartBoundaryLengthLimit = int.MaxValue;
                });
                
                //添加内存缓存
                services.AddMemoryCache(options =>
                {
                    // This is the minimum gap between scans for expired entries.
                    options.ExpirationScanFrequency = TimeSpan.FromSeconds(5.0);
                });
            };
        }
    }
}
