using System.Net;

namespace MileZo.AspNet.WebApis.Exceptions;

/// <summary>
/// 用于创建 HTTP 显式错误的工厂，如 <code>throw ApiContractErrors.NotFound(...)</code>
/// </summary>
public static class ApiContractErrors
{
    // 自定义状态码
    /// <summary>
    /// 自定义HTTP状态码，向服务方抛异常
    /// </summary>
    /// <param name="statusCode">需要反馈的HTTP状态码</param>
    /// <param name="msg">输出的HTTP响应头</param>
    /// <param name="detail">详细信息放在Body中</param>
    /// <returns></returns>
    public static ApiContractException Create(int statusCode, string msg, string detail) =>
        new(statusCode, msg, detail);

    /// <summary>
    /// 自定义HTTP状态码，向服务方抛异常
    /// </summary>
    /// <param name="statusCode">需要反馈的HTTP状态码</param>
    /// <param name="msg">输出的HTTP响应头</param>
    /// <param name="detail">详细信息放在Body中</param>
    /// <returns></returns>
    public static ApiContractException Create(HttpStatusCode statusCode, string msg, string detail) =>
        new(statusCode, msg, detail);

    /// <summary>
    /// 400 - BadRequest
    /// </summary>
    /// <param name="msg">输出的HTTP响应头</param>
    /// <param name="detail">详细信息放在Body中</param>
    /// <returns></returns>
    public static ApiContractException BadRequest(string msg, string detail) =>
        new(HttpStatusCode.BadRequest, msg, detail);

    /// <summary>
    /// 401 - Unauthorized
    /// </summary>
    /// <param name="msg">输出的HTTP响应头</param>
    /// <param name="detail">详细信息放在Body中</param>
    public static ApiContractException Unauthorized(string detail, string msg = "Unauthorized") =>
        new(HttpStatusCode.Unauthorized, msg, detail);

    /// <summary>
    /// 403 - Forbidden
    /// </summary>
    /// <param name="msg">输出的HTTP响应头</param>
    /// <param name="detail">详细信息放在Body中</param>
    public static ApiContractException Forbidden(string msg, string detail) =>
        new(HttpStatusCode.Forbidden, msg, detail);

    /// <summary>
    /// 404 - NotFound
    /// </summary>
    /// <param name="msg">输出的HTTP响应头</param>
    /// <param name="detail">详细信息放在Body中</param>
    /// <returns></returns>
    public static ApiContractException NotFound(string msg, string detail) =>
        new(HttpStatusCode.NotFound, msg, detail);

    /// <summary>
    /// 409 - Conflict
    /// </summary>
    /// <param name="msg">输出的HTTP响应头</param>
    /// <param name="detail">详细信息放在Body中</param>
    /// <returns></returns>
    public static ApiContractException Conflict(string msg, string detail) =>
        new(HttpStatusCode.Conflict, msg, detail);

    /// <summary>
    /// 429 - TooManyRequests
    /// </summary>
    /// <param name="msg">输出的HTTP响应头</param>
    /// <param name="detail">详细信息放在Body中</param>
    /// <returns></returns>
    public static ApiContractException TooManyRequests(string msg, string detail) =>
        new(StatusCodes.Status429TooManyRequests, msg, detail);

    /// <summary>
    /// 500 - InternalServerError
    /// </summary>
    /// <param name="msg">输出的HTTP响应头</param>
    /// <param name="detail">详细信息放在Body中</param>
    /// <returns></returns>
    public static ApiContractException InternalServerError(string msg, string detail) =>
        new(HttpStatusCode.InternalServerError, msg, detail);
}
