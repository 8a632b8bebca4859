/*
 * Turns an exception thrown by an MVC action into a JSON envelope response. Process looks up, by
 * reflection, a non-public ProcessException overload for the exception's runtime type, and uses
 * ProcessFallbackException when none is found. The chosen handler returns the envelope and writes
 * a status code and a logging choice into a fresh ExceptionProcessContext. Process then logs if
 * asked, sets the response status, runs the PostEnvelopMessageHandler hook, installs a JsonResult
 * and marks the exception handled. Subclasses change the mapping by overriding the virtual
 * handlers.
 */
using System.Reflection;
using MileZo.AspNet.WebApis.Exceptions;
using MileZo.ComponentModels;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace MileZo.AspNet.WebApis.Filters;

public class DefaultApiExceptionProcessor : IApiExceptionProcessor
{
	/// <summary>
	/// Shared instance that ExceptionHandlerFilter uses when no IApiExceptionProcessor is
	/// registered.
	/// </summary>
	public static DefaultApiExceptionProcessor Instance = new DefaultApiExceptionProcessor();
	public virtual void Process(ExceptionContext context)
	{
		// Created for each exception, so handler choices never leak between requests;
		// IsOutputToLogger starts true.
		var processContext = new ExceptionProcessContext();
		var logger = context.HttpContext.RequestServices.GetService<ILogger<DefaultApiExceptionProcessor>>();
		var requestSession = context.HttpContext.RequestServices.GetRequiredService<Sessions.IRequestSession>();

		var processExceptionMethod = GetType()
			.GetMethod("ProcessException", BindingFlags.Instance | BindingFlags.NonPublic, [context.Exception.GetType(), typeof(ExceptionProcessContext)]);
		if (processExceptionMethod == null)
		{
			processExceptionMethod = GetType()
				.GetMethod("ProcessFallbackException", BindingFlags.Instance | BindingFlags.NonPublic, [typeof(Exception), typeof(ExceptionProcessContext)]);
		}

		// If a handler returns null, nothing below sets a result and the exception stays
		// unhandled.
		var envelopException = (EnvelopMessage)processExceptionMethod.Invoke(this, [context.Exception, processContext]);
		// Only the SystemException, ApplicationException and fallback handlers leave logging on.
		if (processContext.IsOutputToLogger)
		{
			logger.LogError(context.Exception, $"Exception occurred in {context.ActionDescriptor.DisplayName}, ClientIp: {requestSession.ClientIp}");
		}
		if (envelopException != null)
		{
			var transportStatusCode = ResolveTransportStatusCode(context, processContext.HttpStatusCode);
			context.HttpContext.Response.StatusCode = transportStatusCode;
			// The hook runs before the JsonResult is built, so a subclass can still change the
			// message.
			PostEnvelopMessageHandler(envelopException, context, processContext);
			context.Result = new JsonResult(envelopException)
			{
				StatusCode = transportStatusCode
			};
			// Without this, MVC would rethrow the exception after the filter.
			context.ExceptionHandled = true;
		}
	}

	/// <summary>
	/// With unified transport status the HTTP status is always 200, even if the handler chose 404.
	/// Otherwise it is the handler's code, or 200 when the handler set none.
	/// </summary>
	private static int ResolveTransportStatusCode(ExceptionContext context, int? fallbackStatusCode)
	{
		return context.HttpContext.ShouldUseUnifiedTransportStatus()
			? StatusCodes.Status200OK
			: fallbackStatusCode.GetValueOrDefault(StatusCodes.Status200OK);
	}

	protected virtual void PostEnvelopMessageHandler(EnvelopMessage message, ExceptionContext context, ExceptionProcessContext processContext)
	{
	}

	/// <summary>
	/// The exception's own StatusCode is both the envelope code and the HTTP status.
	/// </summary>
	protected virtual EnvelopMessage ProcessException(ApiContractException exception, ExceptionProcessContext processContext)
	{
		processContext.IsOutputToLogger = false;
		processContext.HttpStatusCode = exception.StatusCode;

		return new EnvelopMessage<object>(exception.StatusCode, exception.Msg, exception.ErrMsg);
	}

	protected virtual EnvelopMessage ProcessException(OperationCanceledException exception, ExceptionProcessContext processContext)
	{
		processContext.IsOutputToLogger = false;
		processContext.HttpStatusCode = StatusCodes.Status499ClientClosedRequest;

		return new EnvelopMessage<object>(StatusCodes.Status499ClientClosedRequest, "请求已取消", exception.Message);
	}

	/// <summary>
	/// Msg joins the non-blank messages with ",". The detail lists every key, joined with "|".
	/// Blank messages fall back to the entry's exception text. Example: Name "required" and Age
	/// blank with exception "bad" give "required" and "Name:required|Age:bad".
	/// </summary>
	protected virtual EnvelopMessage ProcessException(ModelValidateException exception, ExceptionProcessContext processContext)
	{
		processContext.IsOutputToLogger = false;
		processContext.HttpStatusCode = StatusCodes.Status400BadRequest;

		var errorMessages = exception.ValidateMessage
			.Where(x => x.Value.ErrorMessage.IsNotNullOrWhitespace()).Select(x => x.Value.ErrorMessage);
		var errors = exception.ValidateMessage.Select(x => new KeyValuePair<string, string>(x.Key, x.Value.ErrorMessage.IsNullOrWhitespace() ? x.Value.Exception.FullMessage() : x.Value.ErrorMessage));
		// Materialized so the Any check and the join enumerate once.
		var errorItems = errors as KeyValuePair<string, string>[] ?? errors.ToArray();
		return new EnvelopMessage<object>(StatusCodes.Status400BadRequest, errorMessages.Any() ? string.Join(",", errorMessages) : null, errorItems.Any() ? string.Join("|", errorItems.Select(x => $"{x.Key}:{x.Value}")) : null);
	}

	protected virtual EnvelopMessage ProcessException(ApiException exception, ExceptionProcessContext processContext)
	{
		processContext.IsOutputToLogger = false;
		processContext.HttpStatusCode = (int)exception.Code;

		return new EnvelopMessage<object>((int)exception.Code, exception.HintMessage, exception.Message);
	}

	/// <summary>
	/// Returns a fixed message, so database error text is never sent to the client.
	/// </summary>
	protected virtual EnvelopMessage ProcessException(System.Data.Common.DbException exception, ExceptionProcessContext processContext)
	{
		processContext.IsOutputToLogger = false;
		processContext.HttpStatusCode = StatusCodes.Status500InternalServerError;

		return new EnvelopMessage<object>(StatusCodes.Status500InternalServerError, "数据库访问异常", "数据库访问异常");
	}

	protected virtual EnvelopMessage ProcessException(SystemException exception, ExceptionProcessContext processContext)
	{
		processContext.HttpStatusCode = StatusCodes.Status500InternalServerError;

		return new EnvelopMessage<object>(StatusCodes.Status500InternalServerError, exception.FullMessage(), exception.FullMessage());
	}

	protected virtual EnvelopMessage ProcessException(ApplicationException exception, ExceptionProcessContext processContext)
	{
		processContext.HttpStatusCode = StatusCodes.Status500InternalServerError;

		return new EnvelopMessage<object>(StatusCodes.Status500InternalServerError, exception.FullMessage(), exception.FullMessage());
	}

	protected virtual EnvelopMessage ProcessFallbackException(Exception exception, ExceptionProcessContext processContext)
	{
		processContext.HttpStatusCode = StatusCodes.Status500InternalServerError;

		return new EnvelopMessage<object>(StatusCodes.Status500InternalServerError, exception.FullMessage(), exception.FullMessage());
	}
}
