using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using MileZo.FileUpload;
using MileZo.WebApp;
using MileZo.WebApp.Hosting;

namespace MileZo.Tests;

public class UploadTestForm
{
    public string Title { get; set; }

    public int Count { get; set; }
}

[ApiController]
[Route("api/uploadtest")]
public class UploadTestController : ControllerBase
{
    [HttpPost]
    [DisableFormValueModelBinding]
    public async Task<IActionResult> Upload()
    {
        var (form, files) = await this.ReadUploadFiles<UploadTestForm>(new FormOptions(), new[] { ".txt", ".png" }, ext => ext == ".png" ? 4 : 1024);
        return Ok(new { form, files });
    }
}

public class FileUploadTests
{
    public class UploadEndpointConfig : IEndpointConfig
    {
        public void ConfigureEndpoints(IEndpointRouteBuilder endpoints, AppBuildContext appBuildContext) => endpoints.MapControllers();
    }

    private static async Task<JsonElement> PostAsync(TestApp app, HttpContent content)
    {
        var response = await app.Client.PostAsync("/api/uploadtest", content);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    private static MultipartFormDataContent Files(params (string Name, byte[] Bytes)[] files)
    {
        var content = new MultipartFormDataContent();
        foreach (var (name, bytes) in files)
        {
            content.Add(new ByteArrayContent(bytes), "file", name);
        }

        return content;
    }

    [Fact]
    public async Task A_streamed_multipart_upload_gives_the_files_and_the_bound_form_in_the_envelope()
    {
        await using var app = await TestApp.StartAsync<DefaultMvcApplicationOptions>(null, typeof(UploadEndpointConfig));
        var content = Files(("a&b.txt", Encoding.UTF8.GetBytes("hello")), ("<x>.png", [1, 2, 3, 4]));
        content.Add(new StringContent("report"), "Title");
        content.Add(new StringContent("7"), "Count");

        var reply = await PostAsync(app, content);

        Assert.Equal(["code", "data", "errMsg", "msg", "tid"], reply.EnumerateObject().Select(x => x.Name).Order(StringComparer.Ordinal));
        Assert.Equal(200, reply.GetProperty("code").GetInt32());
        var data = reply.GetProperty("data");
        Assert.Equal("report", data.GetProperty("form").GetProperty("title").GetString());
        Assert.Equal(7, data.GetProperty("form").GetProperty("count").GetInt32());
        var files = data.GetProperty("files").EnumerateArray()
            .Select(x => (x.GetProperty("originalFileName").GetString(), Encoding.UTF8.GetString(x.GetProperty("fileContent").GetBytesFromBase64())))
            .ToArray();
        Assert.Equal([("a&amp;b.txt", "hello"), ("&lt;x&gt;.png", "\u0001\u0002\u0003\u0004")], files);
    }

    [Fact]
    public async Task A_rejected_upload_gives_the_envelope_code_400_with_its_reason()
    {
        await using var app = await TestApp.StartAsync<DefaultMvcApplicationOptions>(null, typeof(UploadEndpointConfig));
        (HttpContent Content, string Msg)[] cases =
        [
            (new StringContent("{}", Encoding.UTF8, "application/json"), "The request couldn't be processed (Error 1)."),
            (Files(("run.exe", [1])), "The file type isn't permitted or the file's extension is missing."),
            (Files(("big.png", [1, 2, 3, 4, 5])), "The file exceeds the size limit of 4 bytes."),
            (Files(("empty.txt", [])), "The file is empty."),
        ];

        foreach (var (content, msg) in cases)
        {
            var reply = await PostAsync(app, content);
            Assert.Equal(400, reply.GetProperty("code").GetInt32());
            Assert.Equal(msg, reply.GetProperty("msg").GetString());
        }
    }
}
