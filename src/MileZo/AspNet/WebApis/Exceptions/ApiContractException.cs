using System.Net;

namespace MileZo.AspNet.WebApis.Exceptions;

/// <summary>
/// 用作 API 接口兼容的异常（可以显式指定HTTP状态码）
/// <para><see cref="ApiContractException.Msg"/>，HTTP响应头输出该属性</para>
/// <para><see cref="ApiContractException.ErrMsg"/>，保存在 HTTP 响应的 Body 中</para>
/// </summary>
public sealed class ApiContractException : Exception
{
    /// <summary>
    /// 自定义HTTP状态码，向服务方抛异常
    /// </summary>
    /// <param name="statusCode">需要反馈的HTTP状态码</param>
    /// <param name="msg">输出的HTTP响应头</param>
    /// <param name="errMsg">详细信息放在Body中</param>
    public ApiContractException(int statusCode, string msg, string errMsg) : base(errMsg)
    {
        // Rejects codes outside 100–999 so a bad value fails at construction rather than when the
        // response is written; 429 and other codes missing from HttpStatusCode pass through the
        // int overload.
        if (statusCode is < 100 or > 999)
            throw new ArgumentOutOfRangeException(nameof(statusCode), "HTTP status code must be between 100 and 999.");

        // Msg and ErrMsg must be non-null, but an empty string is accepted; ErrMsg is also passed
        // to the base constructor, so Exception.Message holds the body text, not the header text.
        StatusCode = statusCode;
        // Null is rejected here because Msg is documented as a response header value.
        Msg = msg ?? throw new ArgumentNullException(nameof(msg));
        ErrMsg = errMsg ?? throw new ArgumentNullException(nameof(errMsg));
    }

    /// <summary>
    /// 自定义HTTP状态码，向服务方抛异常
    /// </summary>
    /// <param name="statusCode">需要反馈的HTTP状态码</param>
    /// <param name="msg">输出的HTTP响应头</param>
    /// <param name="errMsg">详细信息放在Body中</param>
    public ApiContractException(HttpStatusCode statusCode, string msg, string errMsg)
        : this((int)statusCode, msg, errMsg) { }

    /// <summary>
    /// HTTP状态码，当控制器进入异常捕获逻辑后，向客户端反馈的响应状态码
    /// <para>自定义状态码，HTTP Code = <see cref="ApiContractException.StatusCode"/></para>
    /// <para>注意！！！接口若在网关后部署，状态码的传输可能存在问题，建议使用 Msg 来设定自定义业务</para>
    /// </summary>
    public int StatusCode { get; }

    /// <summary>
    /// 业务异常，HTTP Header Msg中的信息
    /// <para>HTTP Header中变长字符串值，通常不超过 <32KB，所以推荐别把业务异常信息放在这里</para>
    /// </summary>
    public string Msg { get; }

    /// <summary>
    /// 业务异常，仅收录 Body 中返回的信息
    /// </summary>
    public string ErrMsg { get; }
}
