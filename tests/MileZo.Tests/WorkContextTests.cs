/*
 * Exercises work contexts both in a running app and against a bare container. The first test
 * starts TestApp with a middleware register, two endpoints and an Autofac keyed register. It
 * checks that each request gets a distinct context that is current during the request and gone
 * from WorkContextTraceTable afterwards, even when the endpoint throws, and it checks IsRegistered
 * and resolution by key and name. The other tests build a root provider with AddWorkContextCore
 * and check what child scopes inherit under flags and assign modes, that the parent is restored on
 * disposal, per-task holders, refusal of a second context on one flow, and culture capture.
 */
using System.Globalization;
using System.Net;
using Autofac;
using Microsoft.AspNetCore.Routing;
using MileZo.AppRegisters;
using MileZo.WebApp.Hosting;
using MileZo.WorkContexts;
using MileZo.WorkContexts.Extensions;
using MileZo.WorkContexts.WorkContextProperties;

namespace MileZo.Tests;

public class WorkContextTests
{
    public class WorkContextPipelineRegister : IRequestPiplineRegister
    {
        public RequestPiplineCollection Configure(RequestPiplineCollection piplineActions, AppBuildContext buildContext)
        {
            // Adds HttpWorkContextInitMiddleware under the name "work-context" at the
            // BeforeEndpointConfig stage, so the endpoints below receive an IWorkContextCore.
            piplineActions.Register("work-context", RequestPipelineStage.BeforeEndpointConfig, app => app.UseMiddleware<HttpWorkContextInitMiddleware>());
            return piplineActions;
        }
    }

    public class WorkContextEndpointConfig : IEndpointConfig
    {
        public void ConfigureEndpoints(IEndpointRouteBuilder endpoints, AppBuildContext appBuildContext)
        {
            // The reply compares the injected context with the ambient current one and counts live
            // trace entries with that id; during the request the count is expected to be 1.
            endpoints.MapGet("/wc", (IWorkContextCore workContext) => new
            {
                workContext.ContextId,
                current = SolroVanContexts.Context.CurrentWorkContext?.ContextId,
                live = WorkContextTraceTable.Instance.CountWorkContexts(x => x.ContextId == workContext.ContextId)
            });
            endpoints.MapGet("/wc-fail", (IWorkContextCore workContext) =>
            {
                // The id is stored before throwing so the test can check that a failed request's
                // context is also removed from the trace table.
                FailedContextId = workContext.ContextId;
                throw new InvalidOperationException("failed");
            });
        }
    }

    /// <summary>
    /// Written on the server's request thread and read by the test only after the 500 response has
    /// returned.
    /// </summary>
    private static string FailedContextId;

    public interface IKeyedProbe
    {
    }

    public class KeyedProbe : IKeyedProbe
    {
    }

    public class KeyedProbeRegister : IAdvancedServcieRegister
    {
        /// <summary>
        /// KeyedProbe is registered only under a key and a name, never unkeyed, which is why the
        /// plain IsRegistered check below returns false.
        /// </summary>
        public void ConfigureContainer(ContainerBuilder containerBuilder, AppBuildContext buildContext) =>
            containerBuilder.RegisterType<KeyedProbe>().Keyed<IKeyedProbe>("probe").Named<IKeyedProbe>("named-probe");
    }

    private record WorkContextReply(string ContextId, string Current, int Live);

    [Fact]
    public async Task A_request_has_its_work_context_and_it_is_disposed_after_the_request()
    {
        // Only these three registers from this test assembly are active; all others in it are
        // filtered out.
        await using var app = await TestApp.StartAsync<AppBuildOptions>(null,
            typeof(WorkContextPipelineRegister), typeof(WorkContextEndpointConfig), typeof(KeyedProbeRegister));

        var first = await System.Net.Http.Json.HttpClientJsonExtensions.GetFromJsonAsync<WorkContextReply>(app.Client, "/wc");
        var second = await System.Net.Http.Json.HttpClientJsonExtensions.GetFromJsonAsync<WorkContextReply>(app.Client, "/wc");
        Assert.False(string.IsNullOrEmpty(first!.ContextId));
        Assert.Equal(first.ContextId, first.Current);
        Assert.Equal(1, first.Live);
        Assert.NotEqual(first.ContextId, second!.ContextId);
        // Both requests have completed by now, so the first context must already be removed from
        // the trace table.
        Assert.Equal(0, WorkContextTraceTable.Instance.CountWorkContexts(x => x.ContextId == first.ContextId));
        Assert.Equal(HttpStatusCode.InternalServerError, (await app.Client.GetAsync("/wc-fail")).StatusCode);
        Assert.Equal(0, WorkContextTraceTable.Instance.CountWorkContexts(x => x.ContextId == FailedContextId));

        Assert.True(app.Services.IsRegistered(typeof(IWorkContextAccessor)));
        Assert.False(app.Services.IsRegistered(typeof(IKeyedProbe)));
        Assert.True(app.Services.IsRegistered(typeof(IKeyedProbe), "probe"));
        Assert.False(app.Services.IsRegistered(typeof(IKeyedProbe), "other"));
        // A provider built by ServiceCollection alone does not support the keyed check, so
        // IsRegistered throws NotSupportedException instead of returning false.
        Assert.Throws<NotSupportedException>(() => new ServiceCollection().BuildServiceProvider().IsRegistered(typeof(IKeyedProbe), "probe"));

        using var scope = SolroVanContexts.Context.CreateScopeWithWorkContext();
        Assert.IsType<KeyedProbe>(scope.ResolveByKey<IKeyedProbe>("probe"));
        Assert.IsType<KeyedProbe>(scope.ResolveByName<IKeyedProbe>("named-probe"));
        Assert.IsType<KeyedProbe>(scope.WorkContext.ServiceProvider.ResolveByName<IKeyedProbe>("named-probe"));
        Assert.IsType<KeyedProbe>(scope.WorkContext.ServiceProvider.ResolveByKey<IKeyedProbe, string>("probe"));
        // An unknown name or key yields null rather than throwing, both through the scope and
        // through its work context's provider.
        Assert.Null(scope.ResolveByName<IKeyedProbe>("missing"));
        Assert.Null(scope.WorkContext.ServiceProvider.ResolveByName(typeof(IKeyedProbe), "missing"));
        Assert.Null(scope.WorkContext.ServiceProvider.ResolveByKey<IKeyedProbe>("missing"));
    }

    /// <summary>
    /// A minimal root without the web host: logging plus the core work-context services, enough for
    /// scopes to create and track contexts.
    /// </summary>
    private static IServiceProvider CreateRootProvider()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddWorkContextCore();
        return services.BuildServiceProvider();
    }

    [Theory]
    [InlineData(PropertiesAssignMode.Reference)]
    [InlineData(PropertiesAssignMode.DeepClone)]
    [InlineData(PropertiesAssignMode.DeepCloneByJsonSerilize)]
    public void A_child_scope_inherits_what_the_flags_select_in_the_assign_mode_and_gives_the_parent_back(PropertiesAssignMode assignMode)
    {
        var root = CreateRootProvider();
        var accessor = root.GetRequiredService<IWorkContextAccessor>();
        using var parentScope = root.CreateScopeWithWorkContext(rootServiceProvider: root, scopeName: "parent");
        var parent = (IWorkContextCoreSetter)parentScope.WorkContext;
        parent.Items["key"] = "value";
        parent.SetLogTransId("trans-1");
        parent.SetIdentity(new WorkContextIdentityInfo { Type = "user", Id = "7", Name = "Zo", IsAuthenticated = true });
        parent.SetTimeZone(new WorkContextTimeZoneInfo("Parent/Zone", "Parent Standard"));

        // The flags select Items, Identity and TimeZone but not the log trans id, so the child's
        // LogTransId is null although the parent holds "trans-1".
        var flags = (uint)(PropertiesInheritFlag.Items | PropertiesInheritFlag.Identity | PropertiesInheritFlag.TimeZone);
        using (var childScope = root.CreateScopeWithWorkContext(false, flags, assignMode, root, "child"))
        {
            var child = childScope.WorkContext;
            Assert.Same(child, accessor.GetCurrentWorkContext());
            Assert.Equal("value", child.Items["key"]);
            Assert.Null(child.LogTransId);
            // Identity is equal in every mode; only Reference shares the same instance, while both
            // clone modes produce copies, and the same holds for the time zone.
            Assert.Equal(parent.Identity, child.Identity);
            Assert.Equal("Parent/Zone", child.WorkContextTimeZoneInfo.TimeZoneId);
            Assert.Equal(assignMode == PropertiesAssignMode.Reference, ReferenceEquals(parent.Identity, child.Identity));
            Assert.Equal(assignMode == PropertiesAssignMode.Reference, ReferenceEquals(parent.WorkContextTimeZoneInfo, child.WorkContextTimeZoneInfo));

            // Items is a separate dictionary in all three modes, Reference included, so a key
            // added in the child never shows in the parent.
            child.Items["child-only"] = true;
            Assert.False(parent.Items.ContainsKey("child-only"));
        }

        // Disposing the child scope makes the parent the current context again.
        Assert.Same(parent, accessor.GetCurrentWorkContext());
    }

    [Fact]
    public async Task A_scope_for_a_new_task_gets_its_own_holder_and_a_second_context_on_one_flow_is_refused()
    {
        var root = CreateRootProvider();
        var accessor = root.GetRequiredService<IWorkContextAccessor>();
        using (var scope = root.CreateScopeWithWorkContext(rootServiceProvider: root))
        {
            var parentHolder = accessor.HolderId;
            scope.WorkContext.Items["key"] = "value";
            await Task.Run(() =>
            {
                using var other = root.CreateScopeWithWorkContext(true, 0, rootServiceProvider: root);
                // Inside Task.Run, the ForNewTask variant gives the child a new holder, so
                // HolderId differs from the outer one, while Items are still copied from the
                // parent.
                using var child = scope.WorkContext.CreateScopeWithWorkContextForNewTask(rootServiceProvider: root);
                Assert.NotEqual(parentHolder, accessor.HolderId);
                Assert.Same(child.WorkContext, accessor.GetCurrentWorkContext());
                Assert.Equal("value", child.WorkContext.Items["key"]);
            });
            // After the await, the outer flow still sees its own context, so the task's holder
            // does not leak back.
            Assert.Same(scope.WorkContext, accessor.GetCurrentWorkContext());

            // A context is already current on this flow, so initializing another on a fresh scope
            // throws ApplicationException.
            Assert.Throws<ApplicationException>(() => root.CreateScope().ServiceProvider.InitWorkContextOnCurrentScope());
        }

        // Once the outer scope is disposed, no context is current.
        Assert.Null(accessor.GetCurrentWorkContext());

        var culture = CultureInfo.CurrentCulture;
        // A context captures CurrentCulture when it is created; the original culture is restored
        // in finally so later tests see the usual culture.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-150");
        try
        {
            using var scope = root.CreateScopeWithWorkContext(rootServiceProvider: root);
            Assert.Equal("en-150", scope.WorkContext.CultureInfo.Name);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        // Two infos with the same zone id but different standard names collapse to one set entry,
        // so equality ignores the name.
        Assert.Single(new HashSet<WorkContextTimeZoneInfo> { new("Zone/A", "A Standard"), new("Zone/A", "Other name") });
    }
}
