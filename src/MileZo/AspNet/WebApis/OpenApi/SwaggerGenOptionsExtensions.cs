/*
 * Registers ApiEnvelopeOperationFilter with SwaggerGen. A new ApiEnvelopeSwaggerOptions is built,
 * adjusted by the optional callback, and passed as the filter's constructor argument.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace MileZo.AspNet.WebApis.OpenApi;

public static class SwaggerGenOptionsExtensions
{
    /// <summary>
    /// Rewrites API success responses so Swagger/OpenAPI matches the unified <c>EnvelopMessage&lt;T&gt;</c> contract.
    /// </summary>
    public static Swashbuckle.AspNetCore.SwaggerGen.SwaggerGenOptions AddMileZoApiEnvelopeResponses(
        this Swashbuckle.AspNetCore.SwaggerGen.SwaggerGenOptions options,
        Action<ApiEnvelopeSwaggerOptions>? configure = null)
    {
        if (options is null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        var envelopeOptions = new ApiEnvelopeSwaggerOptions();
        // The callback runs after the constructor has set the default prefixes, so it can clear or
        // extend them.
        configure?.Invoke(envelopeOptions);
        options.OperationFilter<ApiEnvelopeOperationFilter>(envelopeOptions);
        return options;
    }
}
