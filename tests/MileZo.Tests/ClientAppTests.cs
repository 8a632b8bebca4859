/*
 * Tests the client-app middleware. Each app configured as "/name" serves files from name/dist
 * under a temp RootPath, and paths that match no file get that app's index.html. A request for the
 * bare app path is redirected to the path with a trailing slash, prefixed by PathBase and keeping
 * the query. Bad options make AddClientApp throw when it is called. A missing index.html turns a
 * fallback request into a 500.
 */
using System.Net;
using MileZo.AppRegisters;
using MileZo.AspNet.ClientAppServices;
using MileZo.WebApp.Hosting;

namespace MileZo.Tests;

public class ClientAppTests
{
    public class ClientAppPipelineRegister : IRequestPiplineRegister
    {
        public RequestPiplineCollection Configure(RequestPiplineCollection piplineActions, AppBuildContext buildContext)
        {
            // Runs at the BeforeRouting stage of the request pipeline.
            piplineActions.Register("client-app", RequestPipelineStage.BeforeRouting, app => app.UseClientApp());
            return piplineActions;
        }
    }

    /// <summary>
    /// Starts an application with one client app per name, each with a script and, if asked, an
    /// index.html in its own dist folder under a new temp root.
    /// </summary>
    private static Task<TestApp> StartWithClientAppsAsync(bool withIndex, string pathBase, params string[] names)
    {
        // A fresh temp root per call keeps the files of different tests apart.
        var root = Directory.CreateTempSubdirectory("milezo-spa-").FullName;
        foreach (var name in names)
        {
            var dist = Directory.CreateDirectory(Path.Combine(root, name, "dist")).FullName;
            File.WriteAllText(Path.Combine(dist, "app.js"), $"{name} script");
            if (withIndex)
            {
                File.WriteAllText(Path.Combine(dist, "index.html"), $"{name} index");
            }
        }

        return TestApp.StartAsync<AppBuildOptions>(options => options.ConfigureServices += (services, _, _) => services.AddClientApp(o =>
        {
            o.RootPath = root;
            o.PathBase = pathBase;
            foreach (var name in names)
            {
                // Maps request prefix "/name" to the folder name/dist under RootPath.
                o.ClientApps.Add(ClientAppConfig.Create("/" + name, name + "/dist"));
            }
        }), typeof(ClientAppPipelineRegister));
    }

    [Fact]
    public async Task Client_apps_serve_their_own_files_and_default_page_and_redirect_the_bare_path()
    {
        await using var app = await StartWithClientAppsAsync(true, "/base", "admin", "shop");

        var script = await app.Client.GetAsync("/admin/app.js");
        Assert.Equal("admin script", await script.Content.ReadAsStringAsync());
        // Both files and the fallback index are sent with Cache-Control no-cache.
        Assert.Equal("no-cache", script.Headers.CacheControl?.ToString());
        Assert.Equal("shop script", await app.Client.GetStringAsync("/shop/app.js"));

        // /admin/orders/5 matches no file, so the admin app's index.html is served.
        var deepLink = await app.Client.GetAsync("/admin/orders/5");
        Assert.Equal("admin index", await deepLink.Content.ReadAsStringAsync());
        Assert.Equal("no-cache", deepLink.Headers.CacheControl?.ToString());
        Assert.Equal("shop index", await app.Client.GetStringAsync("/shop/cart"));

        // A second client that does not follow redirects, so the 302 and its Location can be read.
        // app.Client would follow the redirect.
        using var noRedirect = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = app.Client.BaseAddress };
        var redirect = await noRedirect.GetAsync("/admin?x=1");
        Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
        // /admin?x=1 becomes /base/admin/?x=1: PathBase is added in front, a slash is appended and
        // the query is kept.
        Assert.Equal("/base/admin/?x=1", redirect.Headers.Location?.OriginalString);
        // A request already under /base gets the same Location, without a second /base.
        Assert.Equal("/base/admin/", (await noRedirect.GetAsync("/base/admin")).Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task Bad_options_stop_AddClientApp_and_a_missing_default_page_fails_the_request()
    {
        // With no configuration at all, registration throws.
        Assert.Throws<InvalidOperationException>(() => new ServiceCollection().AddClientApp());
        Assert.Throws<InvalidOperationException>(() => new ServiceCollection().AddClientApp(o =>
        {
            o.RootPath = "spa";
            // A relative RootPath, a PathBase without a leading slash and no client apps also make
            // registration throw.
            o.PathBase = "base";
        }));

        // No index.html and no PathBase: the deep link has nothing to fall back to, and the
        // request ends in 500.
        await using var app = await StartWithClientAppsAsync(false, null, "admin");
        Assert.Equal(HttpStatusCode.InternalServerError, (await app.Client.GetAsync("/admin/orders/5")).StatusCode);
    }
}
