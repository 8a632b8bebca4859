/*
 * Swashbuckle operation filter that replaces all documented responses of qualifying controller
 * actions with one 200 application/json response whose schema is the envelope. ShouldWrap first
 * applies ApiEnvelopeConventions to the route template. It then uses either the configured
 * ShouldWrapResponse delegate or the include and exclude prefix lists. ResolveEnvelopeSchema wraps
 * the first JSON response schema it finds, unless that schema already looks like an envelope.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace MileZo.AspNet.WebApis.OpenApi;

/// <summary>
/// Rewrites successful HTTP responses of API endpoints so Swagger reflects the unified <c>EnvelopMessage&lt;T&gt;</c> contract.
/// </summary>
public sealed class ApiEnvelopeOperationFilter(ApiEnvelopeSwaggerOptions options) : IOperationFilter
{
    private readonly ApiEnvelopeSwaggerOptions _options = options ?? throw new ArgumentNullException(nameof(options));

    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        if (!ShouldWrap(context))
        {
            return;
        }

        var rawSchema = ResolveEnvelopeSchema(operation);

        // Every existing status code, error ones included, is removed, so the document shows only
        // 200, matching the fixed transport status.
        operation.Responses.Clear();
        operation.Responses["200"] = new OpenApiResponse
        {
            Description = "OK",
            Content = new Dictionary<string, OpenApiMediaType>
            {
                ["application/json"] = new()
                {
                    Schema = rawSchema
                }
            }
        };
    }

    private bool ShouldWrap(OperationFilterContext context)
    {
        if (context.ApiDescription.ActionDescriptor is not ControllerActionDescriptor actionDescriptor)
        {
            return false;
        }

        // ApiExplorer relative paths usually lack a leading slash, so "api/users/{id}" becomes
        // "/api/users/{id}" before the /api prefix checks.
        var relativePath = NormalizePath(context.ApiDescription.RelativePath);
        if (!ApiEnvelopeConventions.ShouldUseUnifiedTransportStatus(actionDescriptor, relativePath))
        {
            return false;
        }

        // The delegate replaces the prefix lists entirely, but it is consulted only after the
        // convention check has passed.
        if (_options.ShouldWrapResponse is not null)
        {
            return _options.ShouldWrapResponse(context.ApiDescription);
        }

        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return false;
        }

        // An empty include list admits every path. With the default "/api/" entry, "/api/users"
        // passes, while "/api" itself fails here even though the convention accepted it.
        if (_options.IncludedPathPrefixes.Count > 0 && !_options.IncludedPathPrefixes.Any(prefix => relativePath.StartsWith(NormalizePath(prefix), StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        return !_options.ExcludedPathPrefixes.Any(prefix => relativePath.StartsWith(NormalizePath(prefix), StringComparison.OrdinalIgnoreCase));
    }

    private static IOpenApiSchema ResolveEnvelopeSchema(OpenApiOperation operation)
    {
        foreach (var response in operation.Responses.Values)
        {
            if (response.Content is null || !response.Content.TryGetValue("application/json", out var mediaType))
            {
                continue;
            }

            if (mediaType.Schema is not null && IsEnvelopeSchema(mediaType.Schema))
            {
                return mediaType.Schema;
            }

            // A JSON response without a schema is still wrapped, with an open object as its data.
            var dataSchema = mediaType.Schema ?? CreateUntypedDataSchema();
            return WrapEnvelopeSchema(dataSchema);
        }

        // With no JSON response documented, the envelope's data is an open object.
        return WrapEnvelopeSchema(CreateUntypedDataSchema());
    }

    private static bool IsEnvelopeSchema(IOpenApiSchema schema)
    {
        // Detection goes by property names only: a schema with data, code, msg, errMsg and tid
        // counts as already wrapped, whatever their types.
        return schema.Properties is not null
               && schema.Properties.ContainsKey("data")
               && schema.Properties.ContainsKey("code")
               && schema.Properties.ContainsKey("msg")
               && schema.Properties.ContainsKey("errMsg")
               && schema.Properties.ContainsKey("tid");
    }

    private static OpenApiSchema CreateUntypedDataSchema()
    {
        return new OpenApiSchema
        {
            Type = JsonSchemaType.Object,
            AdditionalPropertiesAllowed = true
        };
    }

    private static OpenApiSchema WrapEnvelopeSchema(IOpenApiSchema dataSchema)
    {
        return new OpenApiSchema
        {
            Type = JsonSchemaType.Object,
            Properties = new Dictionary<string, IOpenApiSchema>
            {
                ["data"] = dataSchema,
                ["code"] = new OpenApiSchema { Type = JsonSchemaType.Integer, Format = "int32" },
                ["msg"] = new OpenApiSchema { Type = JsonSchemaType.String | JsonSchemaType.Null },
                ["errMsg"] = new OpenApiSchema { Type = JsonSchemaType.String | JsonSchemaType.Null },
                ["tid"] = new OpenApiSchema { Type = JsonSchemaType.String | JsonSchemaType.Null }
            }
        };
    }

    private static string NormalizePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return string.Empty;
        }

        // Drops any query part and surrounding spaces, then adds a leading slash if missing: "
        // api/items?x=1" becomes "/api/items".
        var normalized = relativePath.Split('?', 2)[0].Trim();
        return normalized.StartsWith('/') ? normalized : "/" + normalized;
    }
}
