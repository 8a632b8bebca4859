/*
 * Settings read by ApiEnvelopeOperationFilter. By default only paths under /api/ are wrapped and
 * /api/internal is excluded; a ShouldWrapResponse delegate replaces both lists.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.ApiExplorer;

namespace MileZo.AspNet.WebApis.OpenApi;

/// <summary>
/// Controls how Swagger/OpenAPI documents project unified API envelopes.
/// </summary>
public sealed class ApiEnvelopeSwaggerOptions
{
    public IList<string> IncludedPathPrefixes { get; } = new List<string>();

    public IList<string> ExcludedPathPrefixes { get; } = new List<string>();

    public bool RespectIgnoreEnvelopAttribute { get; set; } = true;

    public ApiEnvelopeSwaggerOptions()
    {
        IncludedPathPrefixes.Add("/api/");
        ExcludedPathPrefixes.Add("/api/internal");
    }

    public Func<ApiDescription, bool>? ShouldWrapResponse { get; set; }
}
