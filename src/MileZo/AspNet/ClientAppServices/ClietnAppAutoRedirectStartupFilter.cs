/*
 * A startup filter that adds its branches before calling next, so they run ahead of the app's own
 * middleware. A request whose path, after PathBase is removed, equals a client app's PublicPath
 * without its trailing slash (ignoring case) is redirected to that path with a slash, keeping the
 * query string.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;

namespace MileZo.AspNet.ClientAppServices
{
	internal class ClietnAppAutoRedirectStartupFilter : IStartupFilter
	{
		private readonly ClientAppOptions _clientAppOptions;

		public ClietnAppAutoRedirectStartupFilter(ClientAppOptions clientAppOptions)
		{
			_clientAppOptions = clientAppOptions;
		}

		public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
		{
			return app =>
			{
				foreach (var clientApp in _clientAppOptions.ClientApps)
				{
					// With PublicPath "/admin/", only "/admin" matches, so "/admin/" itself falls
					// through and is never redirected again.
					var clientAppPath = clientApp.PublicPath.TrimEnd('/');
					
					// 1. 获取完整的请求路径
					app.MapWhen(context =>
					{
						var path = context.Request.Path.Value;
						// The PathBase prefix test is case-sensitive, although the final path
						// comparison is not.
						if (_clientAppOptions.PathBase.IsNotNullOrWhitespace() && path.StartsWith(_clientAppOptions.PathBase))
						{
							path =  path.Substring(_clientAppOptions.PathBase.Length);
						}

						// 2. 检查是否匹配目标路径(忽略大小写)
						return path.Equals(clientAppPath, 
							StringComparison.OrdinalIgnoreCase);
					},
					appBuilder =>
					{
						// 3. 如果匹配，返回处理结果
						appBuilder.Run(async context =>
						{
							// Keeps the PathBase and the query string, so with PathBase "/base" "/admin?x=1"
							// redirects to "/base/admin/?x=1".
							context.Response.Redirect(_clientAppOptions.PathBase + clientAppPath+"/" + context.Request.QueryString.Value);
							
							await Task.CompletedTask;
						});
					});

				}
				  

				// 继续执行后续中间件
				next(app);
			};
		}
	}
}
