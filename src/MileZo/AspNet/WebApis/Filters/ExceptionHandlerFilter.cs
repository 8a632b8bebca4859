/*
 * Acts as both an action filter and an exception filter. Before an action runs, invalid model
 * state throws ModelValidateException unless the controller or action carries
 * IgnoreModelValidateAttribute. On an exception, it logs the error. For API requests it then hands
 * the context to the registered IApiExceptionProcessor, or to the default instance.
 */
using MileZo.AspNet.WebApis.Exceptions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace MileZo.AspNet.WebApis.Filters;

public class ExceptionHandlerFilter(ILogger<ExceptionHandlerFilter> logger) : ExceptionFilterAttribute, IAsyncActionFilter
{
	private readonly ILogger<ExceptionHandlerFilter> _logger = logger;

	public override void OnException(ExceptionContext context)
	{
		_logger.LogError(context.Exception, "Exception occurred in {0}", context.ActionDescriptor.DisplayName);

		if (!context.HttpContext.Request.IsApiRequest())
		{
			base.OnException(context);
			return;
		}
		var apiExceptionProcessor = context.HttpContext.RequestServices.GetService<IApiExceptionProcessor>();
		if (apiExceptionProcessor == null)
		{
			apiExceptionProcessor = DefaultApiExceptionProcessor.Instance;
		}
		apiExceptionProcessor?.Process(context);
	}

	public virtual async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
	{
		var ignoreValidateAttributes = context.GetControllerAndActionAttributes<IgnoreModelValidateAttribute>().ToArray();
		if (!ignoreValidateAttributes.Any())
		{
			var modelState = context.ModelState;
			if (!modelState.IsValid)
			{
				// With the default processor, this exception becomes a 400 envelope that lists
				// each field error.
				throw new ModelValidateException(modelState);
			}
		}

		await next();
	}
}
