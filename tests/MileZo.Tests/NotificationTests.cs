using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Razor.TagHelpers;
using MileZo.AspNet.Mvcs.Notifications;
using MileZo.WebApp;

namespace MileZo.Tests;

[Route("envtest/notify")]
public class EnvTestNotifyController(INotificationService notifications) : Controller
{
    [HttpGet]
    public IActionResult Notify()
    {
        notifications.SuccessNotification("saved");
        notifications.ErrorNotification("<failed>", encode: false);
        notifications.ErrorNotification(new InvalidOperationException("broken {0}"));
        return Content((string)TempData[MessageDefaults.NotificationListKey]);
    }
}

public class NotificationTests
{
    [Fact]
    public async Task Notifications_land_in_temp_data_as_one_json_list()
    {
        var sink = new StartupTests.CapturingSink();
        await using var app = await TestApp.StartAsync<DefaultMvcApplicationOptions>(options =>
        {
            options.ConfigureSerilogConfiguration = configuration => configuration.WriteTo.Sink(sink);
            options.MvcBuilderCreateFunc = (services, action) => services.AddControllersWithViews(action);
            options.ConfigureServices += (services, _, _) => services.RegisteNotification();
        }, typeof(ApiEnvelopeTests.EnvTestEndpoints));

        var list = JsonDocument.Parse(await app.Client.GetStringAsync("/envtest/notify")).RootElement.EnumerateArray()
            .Select(x => (x.GetProperty("Type").GetInt32(), x.GetProperty("Message").GetString(), x.GetProperty("Encode").GetBoolean()));
        Assert.Equal([((int)NotifyType.Success, "saved", true), ((int)NotifyType.Error, "<failed>", false), ((int)NotifyType.Error, "broken {0}", true)], list);
        Assert.Contains(sink.Events, x => x.Exception?.Message == "broken {0}" && x.RenderMessage() == "broken {0}");

        var output = new TagHelperOutput("notification", [], (_, _) => Task.FromResult<TagHelperContent>(null));
        new NotificationTagHelper().Process(null, output);
        Assert.Equal("a", output.TagName);
    }
}
