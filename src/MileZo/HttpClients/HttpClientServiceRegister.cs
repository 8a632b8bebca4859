/*
 * Registers two named HttpClient configurations that share one handler builder and differ only in
 * cookie handling. It also registers a transient HttpClient taken from the default name. The
 * builder reads a proxy from the "WebProxy" configuration value and a certificate option from
 * "HttpClient:IgnoreSslCertificate".
 */
using System;
using System.Net;
using System.Net.Http;
using MileZo.WebApp.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace MileZo.HttpClients;

public class HttpClientServiceRegister : IServiceRegister
{
    public void ConfigureServices(IServiceCollection services, AppBuildContext buildContext)
    {
        //无Cookie
        services.AddHttpClient(NamedHttpClients.Default)
            .ConfigurePrimaryHttpMessageHandler(serviceProvider =>
            {
                var handler = CreateDefaultHttpClientHandler(serviceProvider.GetRequiredService<IConfiguration>());
                // This repeats the builder's default, so clients with this name send no cookie
                // header from a container.
                handler.UseCookies = false;
                return handler;
            });

        //使用Cookie
        services.AddHttpClient(NamedHttpClients.WithCookie)
            .ConfigurePrimaryHttpMessageHandler(serviceProvider =>
            {
                var handler = CreateDefaultHttpClientHandler(serviceProvider.GetRequiredService<IConfiguration>());
                // This overrides the false set in the builder. Cookies live in the handler, so
                // clients that receive the same pooled handler from the factory share them.
                handler.UseCookies = true;
                return handler;
            });


        // Every resolve of HttpClient creates a new client from the factory and adds the header to
        // that client only.
        services.AddTransient(serviceProvider =>
        {
            var client = serviceProvider.GetRequiredService<IHttpClientFactory>().CreateClient(NamedHttpClients.Default);
            // These encodings match the handler's AutomaticDecompression, so compressed responses
            // reach the caller already decoded.
            client.DefaultRequestHeaders.AcceptEncoding.TryParseAdd("gzip, deflate, br");
            return client;
        });
    }

    /// <summary>
    /// 创建默认的HttpClientHandler
    /// </summary>
    public HttpClientHandler CreateDefaultHttpClientHandler(IConfiguration configuration)
    {
        var handler = new HttpClientHandler()
        {
            UseCookies = false,
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli
        };

        // A missing or blank value leaves the handler with no explicit proxy.
        var webProxy = configuration.GetSection("WebProxy").Value;
        if (!string.IsNullOrWhiteSpace(webProxy))
        {
            var proxy = new WebProxy(webProxy);//如:http://127.0.0.1:8888
            if (!string.IsNullOrWhiteSpace(proxy.Address?.UserInfo))
            {
                var userInfo = proxy.Address.UserInfo.Split(':');
                if (userInfo.Length == 2)
                {
                    proxy.Credentials = new NetworkCredential(userInfo[0], userInfo[1]);
                }
            }
            handler.UseProxy = true;
            handler.Proxy = proxy;
        }

        if (configuration.GetValue("HttpClient:IgnoreSslCertificate", false))
        {
            handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
        }

        return handler;
    }
}
