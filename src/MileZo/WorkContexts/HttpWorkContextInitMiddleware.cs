using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using MileZo.WorkContexts.Extensions;

namespace MileZo.WorkContexts
{
    /// <summary>
    /// WorkContextCore框架内部提供WorkContextAccessor机制,传递工作时的上下文状态，
    /// 这个中间由各业务系统自行添加,一次设置，后续根据设置调整使用
    /// </summary>
    public class HttpWorkContextInitMiddleware
    {
        private readonly RequestDelegate _next;

        public HttpWorkContextInitMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        /// <summary>
        /// The work context is attached before the rest of the pipeline runs, so downstream code in
        /// this request scope can read it. It is disposed after the pipeline returns or throws.
        /// </summary>
        public async Task InvokeAsync(HttpContext context)
        {
            context.RequestServices.InitWorkContextOnCurrentScope();

            try
            {
                await _next.Invoke(context);
            }
            finally
            {
                context.RequestServices.DisposeCurrentWorkContext();
            }
        }
    }
}
