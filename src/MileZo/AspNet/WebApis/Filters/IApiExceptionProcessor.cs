using Microsoft.AspNetCore.Mvc.Filters;

namespace MileZo.AspNet.WebApis.Filters;

/// <summary>
/// Turns the exception of an API action into a reply; resolved per request, else the default.
/// </summary>
public interface IApiExceptionProcessor
{
    void Process(ExceptionContext context);
}
