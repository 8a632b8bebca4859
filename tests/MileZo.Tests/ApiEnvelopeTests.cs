/*
 * Test controllers and tests for the API envelope. Results and errors of actions under api/ come
 * back with HTTP 200 as a JSON object of code, data, errMsg, msg and tid, and the code field
 * carries the status. Actions marked IgnoreEnvelop, actions under api/internal, and non-API page
 * controllers keep the default output and error handling. Each test starts a TestApp with
 * EnvTestEndpoints, which maps all controllers, plus any extra registers. The last test checks
 * that Swagger describes an enveloped action with one 200 envelope response.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi;
using MileZo.AppRegisters;
using MileZo.AspNet.WebApis.Exceptions;
using MileZo.AspNet.WebApis.Filters;
using MileZo.AspNet.WebApis.OpenApi;
using MileZo.WebApp;
using MileZo.WebApp.Hosting;
using Swashbuckle.AspNetCore.Swagger;

namespace MileZo.Tests;

/// <summary>
/// Serialized with a camel-cased property, as {"name":"x"}, which the raw-output assertions compare
/// against.
/// </summary>
public record EnvTestItem(string Name);

public class EnvTestRequiredModel
{
    /// <summary>
    /// Posting an empty object leaves Name null, so model validation rejects it and the envelope
    /// carries code 400 with the validation message.
    /// </summary>
    [Required]
    public string Name { get; set; }
}

[ApiController]
[Route("api/envtest")]
public class EnvTestApiController : ControllerBase
{
    /// <summary>
    /// Although a 404 is declared, the Swagger test expects this action to have a single 200
    /// envelope response.
    /// </summary>
    [HttpGet("data"), ProducesResponseType(StatusCodes.Status200OK), ProducesResponseType(StatusCodes.Status404NotFound)]
    public EnvTestItem Data() => new("x");

    /// <summary>
    /// The envelope is skipped, so the body is the bare serialized item.
    /// </summary>
    [HttpGet("ignored"), IgnoreEnvelop]
    public EnvTestItem Ignored() => new("x");

    /// <summary>
    /// Becomes envelope code 404 with msg "missing" and an errMsg containing "no such item".
    /// </summary>
    [HttpGet("not-found")]
    public EnvTestItem NotFoundError() => throw ApiContractErrors.NotFound("missing", "no such item");

    /// <summary>
    /// A plain NotFound result is still wrapped: HTTP 200 with envelope code 404.
    /// </summary>
    [HttpGet("bare-not-found")]
    public IActionResult BareNotFound() => NotFound();

    /// <summary>
    /// GeneralError maps to envelope code 500, with the hint as msg and the debug text in errMsg.
    /// </summary>
    [HttpGet("api-error")]
    public EnvTestItem ApiError() => throw new ApiException(ApiStatusCode.GeneralError, "hint", "debug");

    [HttpPost("model")]
    public EnvTestRequiredModel Model(EnvTestRequiredModel model) => model;

    /// <summary>
    /// An unhandled exception becomes envelope code 500, with the exception message in both msg and
    /// errMsg.
    /// </summary>
    [HttpGet("unexpected")]
    public EnvTestItem Unexpected() => throw new InvalidOperationException("boom");

    [HttpGet("secure"), Authorize]
    public EnvTestItem Secure() => new(User.Identity!.Name);

    [HttpGet("admin"), Authorize(Roles = "admin")]
    public EnvTestItem Admin() => new("admin");
}

/// <summary>
/// Routes under api/internal are left unwrapped, even though this is an ApiController.
/// </summary>
[ApiController]
[Route("api/internal/envtest")]
public class EnvTestInternalApiController : ControllerBase
{
    [HttpGet("data")]
    public EnvTestItem Data() => new("x");
}

/// <summary>
/// A plain Controller outside api/, whose exceptions must keep the default non-JSON 500 response.
/// </summary>
[Route("envtest")]
public class EnvTestPageController : Controller
{
    [HttpGet("fail")]
    public IActionResult Fail() => throw new InvalidOperationException("page failed");
}

public class ApiEnvelopeTests
{
    /// <summary>
    /// Always passed to TestApp by StartAsync, so attribute-routed controllers are reachable.
    /// </summary>
    public class EnvTestEndpoints : IEndpointConfig
    {
        public void ConfigureEndpoints(IEndpointRouteBuilder endpoints, AppBuildContext appBuildContext) => endpoints.MapControllers();
    }

    /// <summary>
    /// Authenticates from the X-Test-User header, naming the principal after its value. Without the
    /// header it gives NoResult, so an Authorize action challenges with 401. A user with no roles
    /// fails Roles = "admin" with 403.
    /// </summary>
    public class TestAuthHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            if (!Request.Headers.TryGetValue("X-Test-User", out var user))
            {
                return Task.FromResult(AuthenticateResult.NoResult());
            }

            var principal = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, user)], "Test"));
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, "Test")));
        }
    }

    /// <summary>
    /// Adds authentication before authorization, so User is set when policies are checked. Both run
    /// at the BeforeEndpointConfig stage.
    /// </summary>
    public class AuthPipeline : IRequestPiplineRegister
    {
        public RequestPiplineCollection Configure(RequestPiplineCollection piplineActions, AppBuildContext buildContext)
        {
            piplineActions.Register("envtest-auth", RequestPipelineStage.BeforeEndpointConfig, app =>
            {
                app.UseAuthentication();
                app.UseAuthorization();
            });
            return piplineActions;
        }
    }

    /// <summary>
    /// EnvTestEndpoints always comes first; the extra registers are appended after it.
    /// </summary>
    private static Task<TestApp> StartAsync(Action<DefaultMvcApplicationOptions> configure = null, params Type[] registers) =>
        TestApp.StartAsync(configure, [typeof(EnvTestEndpoints), .. registers]);

    /// <summary>
    /// Requires HTTP 200 and exactly the five envelope properties. The names are sorted so the
    /// comparison ignores property order.
    /// </summary>
    private static async Task<JsonElement> EnvelopeAsync(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var envelope = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(["code", "data", "errMsg", "msg", "tid"], envelope.EnumerateObject().Select(x => x.Name).Order());
        return envelope;
    }

    /// <summary>
    /// errMsg is checked with Contains, since it may hold more text than the expected fragment.
    /// </summary>
    private static async Task AssertErrorAsync(HttpResponseMessage response, int code, string msg, string errMsg)
    {
        var envelope = await EnvelopeAsync(response);
        Assert.Equal(code, envelope.GetProperty("code").GetInt32());
        Assert.Equal(msg, envelope.GetProperty("msg").GetString());
        Assert.Contains(errMsg, envelope.GetProperty("errMsg").GetString());
    }

    [Fact]
    public async Task Api_results_are_wrapped_except_ignored_and_internal_actions()
    {
        await using var app = await StartAsync();

        var envelope = await EnvelopeAsync(await app.Client.GetAsync("/api/envtest/data"));
        Assert.Equal(200, envelope.GetProperty("code").GetInt32());
        Assert.Equal("x", envelope.GetProperty("data").GetProperty("name").GetString());

        Assert.Equal("""{"name":"x"}""", await app.Client.GetStringAsync("/api/envtest/ignored"));
        Assert.Equal("""{"name":"x"}""", await app.Client.GetStringAsync("/api/internal/envtest/data"));
    }

    [Fact]
    public async Task Api_errors_become_envelopes_while_other_paths_keep_the_default_handling()
    {
        await using var app = await StartAsync();

        await AssertErrorAsync(await app.Client.GetAsync("/api/envtest/not-found"), 404, "missing", "no such item");
        await AssertErrorAsync(await app.Client.GetAsync("/api/envtest/api-error"), 500, "hint", "debug");
        Assert.Equal(404, (await EnvelopeAsync(await app.Client.GetAsync("/api/envtest/bare-not-found"))).GetProperty("code").GetInt32());
        // new { } has no Name, which triggers the Required check on the model.
        await AssertErrorAsync(await app.Client.PostAsJsonAsync("/api/envtest/model", new { }), 400, "The Name field is required.", "Name");
        await AssertErrorAsync(await app.Client.GetAsync("/api/envtest/unexpected"), 500, "boom", "boom");

        // A non-API path is not enveloped: it must stay a 500 without a JSON content type.
        var page = await app.Client.GetAsync("/envtest/fail");
        Assert.Equal(HttpStatusCode.InternalServerError, page.StatusCode);
        Assert.NotEqual("application/json", page.Content.Headers.ContentType?.MediaType);
    }

    [Fact]
    public async Task Authorization_failures_of_api_actions_become_envelopes()
    {
        await using var app = await StartAsync(options => options.ConfigureServices += (services, _, _) =>
        {
            services.AddAuthentication("Test").AddScheme<AuthenticationSchemeOptions, TestAuthHandler>("Test", null);
            services.AddAuthorization();
        }, typeof(AuthPipeline));

        // No X-Test-User header, so the challenge gives code 401 and msg "Unauthorized".
        await AssertErrorAsync(await app.Client.GetAsync("/api/envtest/secure"), 401, "Unauthorized", "not been authenticated");

        var admin = new HttpRequestMessage(HttpMethod.Get, "/api/envtest/admin") { Headers = { { "X-Test-User", "bob" } } };
        // bob is authenticated but not in the admin role, so the result is code 403.
        await AssertErrorAsync(await app.Client.SendAsync(admin), 403, "Forbidden", "not authorized");

        var secure = new HttpRequestMessage(HttpMethod.Get, "/api/envtest/secure") { Headers = { { "X-Test-User", "bob" } } };
        // With the header, the action's data carries the principal name taken from the header.
        Assert.Equal("bob", (await EnvelopeAsync(await app.Client.SendAsync(secure))).GetProperty("data").GetProperty("name").GetString());
    }

    [Fact]
    public async Task Swagger_documents_api_actions_with_one_envelope_response()
    {
        await using var app = await StartAsync(options => options.ConfigureServices += (services, _, _) => services.AddSwaggerGen(o =>
        {
            o.SwaggerDoc("v1", new() { Title = "t", Version = "v1" });
            // Only this file's actions, so controllers of other test files cannot break the document.
            o.DocInclusionPredicate((_, api) => api.RelativePath!.Contains("envtest"));
            o.AddMileZoApiEnvelopeResponses();
        }));

        // Builds the document directly from the provider, without an HTTP request.
        var document = app.Services.GetRequiredService<ISwaggerProvider>().GetSwagger("v1");

        // Exactly one response is left, keyed "200"; the declared 404 has been replaced.
        var response = Assert.Single(document.Paths["/api/envtest/data"].Operations![HttpMethod.Get].Responses!);
        Assert.Equal("200", response.Key);
        var schema = response.Value.Content!["application/json"].Schema!;
        Assert.Equal(["code", "data", "errMsg", "msg", "tid"], schema.Properties!.Keys.Order());
        // data refers to the shared EnvTestItem schema instead of inlining it.
        Assert.Equal("EnvTestItem", ((OpenApiSchemaReference)schema.Properties["data"]).Reference.Id);

        // The internal action's 200 schema is a plain reference to the item, not an envelope
        // object.
        var internalSchema = document.Paths["/api/internal/envtest/data"].Operations![HttpMethod.Get].Responses!["200"].Content!["application/json"].Schema!;
        Assert.IsType<OpenApiSchemaReference>(internalSchema);
    }
}
