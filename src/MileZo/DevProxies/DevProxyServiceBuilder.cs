/*
 * Wires an optional development forwarding proxy. AddDevProxy builds a DevProxySetting from the
 * "DevProxySetting" configuration section, lets a callback adjust it, and registers it as a
 * singleton. When forwarding is enabled, it also registers a named HttpClient. UseDevProxy needs
 * that registration, since it resolves the setting with GetRequiredService; it logs the setting
 * and adds DevEnvironmentProxyMiddleware only when forwarding is enabled.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace MileZo.DevProxies
{
    public static class DevProxyServiceBuilder
    {
        public const string DEV_ENVIRONMENT_FORWARD_HOST_HTTP_CLIENT_NAME = "dev_env_forward_host";

        public static void AddDevProxy(
            this IServiceCollection services,
            IConfiguration configuration,
            Action<DevProxySetting> options = null,
            Action<IHttpClientBuilder> httpClientOptions = null
        )
        {
            var devProxySetting = new DevProxySetting();
            if (configuration != null)
            {
                // The section is bound straight into the ForwardConfigs list, so in configuration
                // it is an array of items.
                configuration.GetSection("DevProxySetting").Bind(devProxySetting.ForwardConfigs);
            }

            // Only the first entry with a null or empty Pattern becomes Fallback; any further such
            // entries stay in ForwardConfigs.
            var fallbackConfigItem = devProxySetting.ForwardConfigs.FirstOrDefault(x => string.IsNullOrEmpty(x.Pattern));
            if (fallbackConfigItem != null)
            {
                devProxySetting.ForwardConfigs.Remove(fallbackConfigItem);
                devProxySetting.Fallback = fallbackConfigItem;
            }

            // This instance is registered before the callback runs, and the same object is later
            // resolved, so the callback's changes still reach its consumers.
            services.AddSingleton(devProxySetting);

            options?.Invoke(devProxySetting);

            // dev proxy
            if (devProxySetting.IsEnable)
            {
                // IsEnable is read after the callback, so the callback decides whether forwarding
                // is on by editing ForwardConfigs or Fallback.
                var httpClientBuilder = services.AddHttpClient(DEV_ENVIRONMENT_FORWARD_HOST_HTTP_CLIENT_NAME);
                if (httpClientOptions == null)
                {
                    // This primary handler is set only when no httpClientOptions callback is
                    // passed; it follows redirects, keeps no cookies, and decompresses Deflate
                    // only.
                    httpClientBuilder.ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
                    {
                        AllowAutoRedirect = true,
                        UseCookies = false,
                        AutomaticDecompression = System.Net.DecompressionMethods.Deflate
                    });
                }

                httpClientOptions?.Invoke(httpClientBuilder);
            }
        }


        public static void UseDevProxy(this IApplicationBuilder app)
        {
            var startupLogger = app.ApplicationServices.GetService<ILoggerFactory>().CreateLogger("DevProxyServiceBuilder");
            var devProxySetting = app.ApplicationServices.GetRequiredService<DevProxySetting>();
            if (devProxySetting.IsEnable)
            {
                // Ignoring nulls drops unset properties of each item from the logged JSON.
                JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore
                };
                startupLogger.LogInformation($"{nameof(DevProxySetting)}:\nForward:{JsonConvert.SerializeObject(devProxySetting.ForwardConfigs, Newtonsoft.Json.Formatting.Indented, jsonSerializerSettings)}\nFallback: {JsonConvert.SerializeObject(devProxySetting.Fallback, Newtonsoft.Json.Formatting.Indented, jsonSerializerSettings)}");
                app.UseMiddleware<DevEnvironmentProxyMiddleware>();
            }
            else
            {
                startupLogger.LogInformation($"{nameof(DevProxySetting)}: disabled");
            }
        }
    }
}
