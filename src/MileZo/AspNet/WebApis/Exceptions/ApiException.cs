/*
 * Exceptions that carry an enum status code and a display hint; the base message falls back from
 * debug text to hint to the code's description, and a missing hint falls back to the code's
 * suggestion hint.
 */
namespace MileZo.AspNet.WebApis.Exceptions;

/// <summary>
/// 错误状态码的类型
/// </summary>
public class ApiException<TApiStatusCode> : Exception where TApiStatusCode : struct
{
    public TApiStatusCode Code { get; private set; }

    /// <summary>
    /// 前端可以的展示的提示信息，可用于 toast
    /// </summary>
    public string HintMessage { get; set; }

    /// <summary>
    /// 创建异常
    /// </summary>
    /// <param name="code">错误代码</param>
    /// <param name="hintMessage">提示信息</param>
    /// <param name="debugMessage">日志信息，如果留空使用 提示信息</param>
    public ApiException(TApiStatusCode code, string hintMessage = null, string debugMessage = null) : base(
        debugMessage ?? hintMessage ?? code.GetDescription())
    {
        // The struct constraint still admits non-enum types, so they are rejected here at run
        // time.
        if (!typeof(TApiStatusCode).IsEnum)
            throw new ArgumentException($"{typeof(TApiStatusCode)} is not an enum");

        Code = code;
        HintMessage = hintMessage ?? code.GetSuggestionHint();
    }
}

/// <summary>
/// 非常规异常类型
/// </summary>
public class ApiException : ApiException<ApiStatusCode>
{
    /// <summary>
    /// The default empty debug text stops the base message fallback, since ?? only skips null.
    /// </summary>
    public ApiException(string hintMessage, string debugMessage = "")
        : this(ApiStatusCode.GeneralError, hintMessage, debugMessage)
    {
    }

    /// <inheritdoc />
    public ApiException(ApiStatusCode code, string hintMessage, string debugMessage = "") : base(code, hintMessage,
        debugMessage)
    {
    }
}
