/*
 * Holds the rules for which controller actions answer with the unified envelope and a fixed 200
 * transport status. An action qualifies only when all of these hold: its path is /api or below
 * /api/, it is not under /api/internal, its controller has ApiControllerAttribute (inherited
 * counts), and neither the method nor the controller has IgnoreEnvelopAttribute. The HttpContext
 * overload takes the routed endpoint's ControllerActionDescriptor and request path. The descriptor
 * overload lets callers such as the Swagger filter pass a route template path instead.
 */
using MileZo.AspNet.WebApis.Filters;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Reflection;

namespace MileZo.AspNet.WebApis;

internal static class ApiEnvelopeConventions
{
    public const int TransportStatusCode = StatusCodes.Status200OK;

    public static bool ShouldUseUnifiedTransportStatus(this HttpContext httpContext)
    {
        ArgumentNullException.ThrowIfNull(httpContext);

        var endpoint = httpContext.GetEndpoint();
        var actionDescriptor = endpoint?.Metadata.GetMetadata<ControllerActionDescriptor>();
        // Endpoints that are not controller actions, or requests with no matched endpoint, have no
        // descriptor and keep normal status codes.
        if (actionDescriptor is null)
        {
            return false;
        }

        return ShouldUseUnifiedTransportStatus(actionDescriptor, httpContext.Request.Path.Value);
    }

    public static bool ShouldUseUnifiedTransportStatus(this ControllerActionDescriptor actionDescriptor, string? requestPath)
    {
        ArgumentNullException.ThrowIfNull(actionDescriptor);

        if (!IsApiPath(requestPath) || IsInternalApiPath(requestPath))
        {
            return false;
        }

        if (actionDescriptor.ControllerTypeInfo.GetCustomAttribute<ApiControllerAttribute>(inherit: true) is null)
        {
            return false;
        }

        return !HasIgnoreEnvelop(actionDescriptor);
    }

    public static bool IsApiPath(string? path)
    {
        return HasPathPrefix(path, "/api");
    }

    public static bool IsApiRequest(this HttpRequest request)
    {
        return IsApiPath(request.Path.Value);
    }

    /// <summary>
    /// The attributes of type T on the controller class, then those on the action method.
    /// </summary>
    public static IEnumerable<T> GetControllerAndActionAttributes<T>(this ActionExecutingContext context) where T : Attribute
    {
        if (context.ActionDescriptor is not ControllerActionDescriptor actionDescriptor)
        {
            return [];
        }

        return actionDescriptor.ControllerTypeInfo.GetCustomAttributes<T>(inherit: true)
            .Concat(actionDescriptor.MethodInfo.GetCustomAttributes<T>(inherit: true));
    }

    public static bool IsInternalApiPath(string? path)
    {
        return HasPathPrefix(path, "/api/internal");
    }

    private static bool HasIgnoreEnvelop(ControllerActionDescriptor actionDescriptor)
    {
        return actionDescriptor.MethodInfo.GetCustomAttribute<IgnoreEnvelopAttribute>(inherit: true) is not null
               || actionDescriptor.ControllerTypeInfo.GetCustomAttribute<IgnoreEnvelopAttribute>(inherit: true) is not null;
    }

    private static bool HasPathPrefix(string? path, string prefix)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Matching ignores case and stops at path segments. With prefix /api, "/API" and
        // "/api/users" match but "/apix" does not. Null or whitespace paths never match.
        return path.Equals(prefix, StringComparison.OrdinalIgnoreCase)
               || path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase);
    }
}
