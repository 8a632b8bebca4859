/*
 * Wraps the result of a successful controller action in an EnvelopMessage after the action runs.
 * This only happens when ShouldUseUnifiedTransportStatus holds for the action and the request
 * path. Actions that threw are left to the exception filter. JSON, object, status-only and empty
 * results are each replaced by an ObjectResult that holds the envelope. Its status comes from
 * ResolveStatusCode.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Text.Json;

namespace MileZo.AspNet.WebApis.Filters;

public class EnvelopFilterAttribute : ActionFilterAttribute
{
	public override void OnActionExecuted(ActionExecutedContext actionExecutedContext)
	{
		if (actionExecutedContext.ActionDescriptor is not ControllerActionDescriptor controllerActionDescriptor)
		{
			return;
		}

		if (!controllerActionDescriptor.ShouldUseUnifiedTransportStatus(actionExecutedContext.HttpContext.Request.Path.Value) ||
		    actionExecutedContext.Exception != null)
		{
			return;
		}

		if (actionExecutedContext.Result is JsonResult jsonResult)
		{
			var envelopMessage = new ComponentModels.EnvelopMessage<object>(jsonResult.Value);
			actionExecutedContext.Result = CreateEnvelopeResult(actionExecutedContext, envelopMessage, jsonResult.StatusCode);
		}
		else if (actionExecutedContext.Result is ObjectResult objectResult)
		{
			// A JsonDocument is wrapped through its RootElement, so the serializer writes the JSON
			// content itself.
			if (objectResult.Value is JsonDocument jsonDocument)
			{
				var envelopMessage = new ComponentModels.EnvelopMessage<JsonElement>(jsonDocument.RootElement);
				actionExecutedContext.Result = CreateEnvelopeResult(actionExecutedContext, envelopMessage, objectResult.StatusCode);
			}
			else
			{
				var envelopMessage = new ComponentModels.EnvelopMessage<object>(objectResult.Value);
				actionExecutedContext.Result = CreateEnvelopeResult(actionExecutedContext, envelopMessage, objectResult.StatusCode);
			}
		}
		else if (actionExecutedContext.Result is StatusCodeResult statusCodeResult)
		{
			// Status-only and empty results carry no data; the envelope holds code 200, or the
			// error status of a result such as NotFound().
			var envelopMessage = new ComponentModels.EnvelopMessage<object>(StatusCodes.Status200OK);
			actionExecutedContext.Result = CreateEnvelopeResult(actionExecutedContext, envelopMessage, statusCodeResult.StatusCode);
		}
		else if (actionExecutedContext.Result is EmptyResult || actionExecutedContext.Result == null)
		{
			// No explicit status is passed, so ResolveStatusCode falls back to the response's
			// current status.
			var envelopMessage = new ComponentModels.EnvelopMessage<object>(StatusCodes.Status200OK);
			actionExecutedContext.Result = CreateEnvelopeResult(actionExecutedContext, envelopMessage);
		}
	}

	private static ObjectResult CreateEnvelopeResult(ActionExecutedContext context, object envelopMessage, int? explicitStatusCode = null)
	{
		// An error status of the result is the envelope code, so it is not reported as success.
		if (envelopMessage is ComponentModels.EnvelopMessage envelop && explicitStatusCode >= StatusCodes.Status400BadRequest)
		{
			envelop.Code = explicitStatusCode.Value;
		}

		return new ObjectResult(envelopMessage)
		{
			StatusCode = ResolveStatusCode(context, explicitStatusCode)
		};
	}

	/// <summary>
	/// Without unified status, the explicit code wins over the response's status. 204 and 205
	/// become 200 because the envelope gives the response a body. A code of zero or less also
	/// becomes 200. Example: explicit null with response 204 gives 200.
	/// </summary>
	private static int ResolveStatusCode(ActionExecutedContext context, int? explicitStatusCode)
	{
		if (context.ActionDescriptor is ControllerActionDescriptor controllerActionDescriptor &&
		    controllerActionDescriptor.ShouldUseUnifiedTransportStatus(context.HttpContext.Request.Path.Value))
		{
			return StatusCodes.Status200OK;
		}

		var statusCode = explicitStatusCode ?? context.HttpContext.Response.StatusCode;
		if (statusCode is StatusCodes.Status204NoContent or StatusCodes.Status205ResetContent)
		{
			return StatusCodes.Status200OK;
		}

		if (statusCode > 0)
		{
			return statusCode;
		}

		return StatusCodes.Status200OK;
	}
}
