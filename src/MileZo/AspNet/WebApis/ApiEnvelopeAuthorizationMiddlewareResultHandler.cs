/*
 * Turns authorization failures into envelope responses. When the response has not started and
 * ApiEnvelopeConventions accepts the endpoint, a challenge is answered as HTTP 200 with an
 * EnvelopMessage carrying 401, and a forbid as 200 with 403. Every other case, including a
 * successful authorization, goes to the framework's default handler.
 */
using MileZo.ComponentModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;

namespace MileZo.AspNet.WebApis;

/// <summary>
/// Converts transport-level authorization failures into the unified API envelope for API endpoints.
/// </summary>
public sealed class ApiEnvelopeAuthorizationMiddlewareResultHandler : IAuthorizationMiddlewareResultHandler
{
    private static readonly AuthorizationMiddlewareResultHandler DefaultHandler = new();

    public async Task HandleAsync(RequestDelegate next, HttpContext context, AuthorizationPolicy policy, PolicyAuthorizationResult authorizeResult)
    {
        ArgumentNullException.ThrowIfNull(next);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(authorizeResult);

        // Once the response has started, its status can no longer be set, so it is left to the
        // default handler.
        if (context.Response.HasStarted || !ApiEnvelopeConventions.ShouldUseUnifiedTransportStatus(context))
        {
            await DefaultHandler.HandleAsync(next, context, policy, authorizeResult);
            return;
        }

        if (authorizeResult.Challenged)
        {
            await WriteEnvelopeAsync(context, StatusCodes.Status401Unauthorized, "Unauthorized", "The current request has not been authenticated.");
            return;
        }

        if (authorizeResult.Forbidden)
        {
            await WriteEnvelopeAsync(context, StatusCodes.Status403Forbidden, "Forbidden", "The current request is not authorized to access this resource.");
            return;
        }

        await DefaultHandler.HandleAsync(next, context, policy, authorizeResult);
    }

    private static Task WriteEnvelopeAsync(HttpContext context, int code, string msg, string errMsg)
    {
        // The HTTP status is the fixed transport code (200); the real outcome travels in the
        // envelope's code field.
        context.Response.StatusCode = ApiEnvelopeConventions.TransportStatusCode;
        return context.Response.WriteAsJsonAsync(new EnvelopMessage<object?>(code, msg, errMsg, null));
    }
}
