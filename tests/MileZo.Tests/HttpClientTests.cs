using System.Net;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using MileZo.HttpClients;
using MileZo.WebApp.Hosting;

namespace MileZo.Tests;

public class HttpClientTests
{
    public class CookieEndpointConfig : IEndpointConfig
    {
        public void ConfigureEndpoints(IEndpointRouteBuilder endpoints, AppBuildContext appBuildContext)
        {
            endpoints.MapGet("/set-cookie", (HttpContext context) => context.Response.Cookies.Append("session", "s1"));
            endpoints.MapGet("/echo", (HttpContext context) => $"{context.Request.Host.Host} {context.Request.Headers.Cookie}");
        }
    }

    [Fact]
    public async Task Named_clients_differ_in_cookies_and_go_through_the_configured_web_proxy()
    {
        await using var app = await TestApp.StartAsync<AppBuildOptions>(null, typeof(CookieEndpointConfig));
        app.Services.GetRequiredService<IConfiguration>()["WebProxy"] = app.Client.BaseAddress!.ToString();
        var factory = app.Services.GetRequiredService<IHttpClientFactory>();

        var withCookie = factory.CreateClient(NamedHttpClients.WithCookie);
        await withCookie.GetAsync("http://proxied.invalid/set-cookie");
        Assert.Equal("proxied.invalid session=s1", await withCookie.GetStringAsync("http://proxied.invalid/echo"));

        var plain = factory.CreateClient(NamedHttpClients.Default);
        await plain.GetAsync("http://proxied.invalid/set-cookie");
        Assert.Equal("proxied.invalid ", await plain.GetStringAsync("http://proxied.invalid/echo"));
    }

    [Fact]
    public void The_default_handler_takes_proxy_credentials_and_the_certificate_setting_from_configuration()
    {
        var register = new HttpClientServiceRegister();
        var plain = register.CreateDefaultHttpClientHandler(new ConfigurationBuilder().Build());
        Assert.Null(plain.Proxy);
        Assert.Null(plain.ServerCertificateCustomValidationCallback);

        var configured = register.CreateDefaultHttpClientHandler(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["WebProxy"] = "http://user:pass@proxy.invalid:8080",
            ["HttpClient:IgnoreSslCertificate"] = "true"
        }).Build());
        var credentials = (NetworkCredential)configured.Proxy!.Credentials!;
        Assert.Equal(("user", "pass"), (credentials.UserName, credentials.Password));
        Assert.Same(HttpClientHandler.DangerousAcceptAnyServerCertificateValidator, configured.ServerCertificateCustomValidationCallback);
    }
}
