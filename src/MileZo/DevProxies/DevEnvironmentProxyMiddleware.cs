/*
 * Routes each incoming request by matching its full path against the configured forward patterns.
 * A Forward match is proxied to a remote host through a named HTTP client. Internal matches,
 * failed forwards and unmatched requests continue down the local pipeline. When no pattern
 * matches, an optional fallback rule decides instead, and each routing choice is logged at debug
 * level.
 */
using MileZo.SpaProxies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace MileZo.DevProxies
{
    class DevEnvironmentProxyMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IHostEnvironment _hostEnvironment;
        private readonly DevProxySetting _devProxySetting;
        private readonly ILogger<DevEnvironmentProxyMiddleware> _logger;
        /// <summary>
        /// Captured once from the application lifetime and handed to every proxy request.
        /// </summary>
        private readonly CancellationToken _applicationStoppingToken;
        public DevEnvironmentProxyMiddleware(RequestDelegate next, IHostApplicationLifetime applicationLifetime, IHttpClientFactory httpClientFactory, IHostEnvironment hostEnvironment, DevProxySetting devProxySetting, ILogger<DevEnvironmentProxyMiddleware> logger)
        {
            _next = next;
            _httpClientFactory = httpClientFactory;
            _hostEnvironment = hostEnvironment;
            _devProxySetting = devProxySetting;
            _logger = logger;
            _applicationStoppingToken = applicationLifetime.ApplicationStopping;
        }

        public async Task Invoke(HttpContext context)
        {
            var forwardConfigs = _devProxySetting.ForwardConfigs;
            // PathBase is prepended so patterns see the full path even under a mounted base, e.g.
            // base /app and path /api/x give /app/api/x.
            PathString actualPath = context.Request.PathBase + context.Request.Path;
            // SingleOrDefault throws InvalidOperationException when two or more patterns match, so
            // patterns must not overlap; matching ignores case and is unanchored unless a pattern
            // adds ^ or $.
            var forwardConfig = forwardConfigs.SingleOrDefault(x => Regex.IsMatch(actualPath, x.Pattern, RegexOptions.IgnoreCase));

            if (forwardConfig != null)
            {
                // If forwarding returns false, control skips the Internal check and reaches the
                // default handling at the end, which logs Internal and runs the next middleware.
                if (forwardConfig.Type == ForwardType.Forward && await ForwardToRemote(context, forwardConfig.ForwardHost)) { return; }
                if (forwardConfig.Type == ForwardType.Internal)
                {
                    RequestLoger(context.Request, forwardConfig.Type);
                    await _next.Invoke(context);
                    return;
                }
            }
            else if (_devProxySetting.Fallback != null)
            {
                // The fallback is consulted only when no pattern matched; a failed or non-Forward
                // fallback logs its own type and continues the pipeline.
                if (_devProxySetting.Fallback.Type == ForwardType.Forward && await ForwardToRemote(context, _devProxySetting.Fallback.ForwardHost)) { return; }
                RequestLoger(context.Request, _devProxySetting.Fallback.Type);
                await _next.Invoke(context);
                return;
            }

            // Reached when nothing matched and no fallback is set, or when a matched rule was not
            // handled above.
            RequestLoger(context.Request, ForwardType.Internal);
            await _next.Invoke(context);
        }

        private void RequestLoger(HttpRequest request, ForwardType forwardType, string? host = null)
        {

            PathString actualPath = request.PathBase + request.Path;

            if (_logger != null)
            {
                // Only forwards supply host, so other entries show [null].
                _logger.LogDebug($"{actualPath} use {forwardType} process, host:{host ?? "[null]"}");
            }
        }

        private async Task<bool> ForwardToRemote(HttpContext context, string forwardToHost)
        {
            RequestLoger(context.Request, ForwardType.Forward, forwardToHost);
            HttpClient httpClient = CreateHttpClient();
            Uri remoteBaseUri = new Uri(forwardToHost);

            // True means the response came from the remote host; false sends the request on
            // through the local pipeline.
            return await SpaProxy.PerformProxyRequest(context, httpClient, Task.FromResult(remoteBaseUri), _applicationStoppingToken);
        }

        protected HttpClient CreateHttpClient()
        {
            return _httpClientFactory.CreateClient(DevProxyServiceBuilder.DEV_ENVIRONMENT_FORWARD_HOST_HTTP_CLIENT_NAME);
        }
    }
}
