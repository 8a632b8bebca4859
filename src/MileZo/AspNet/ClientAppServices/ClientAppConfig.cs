/*
 * A MulitSpaOptions variant that can only be built through Create, which sets the public path,
 * dist path, default page (/index.html unless given) and new static file options.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace MileZo.AspNet.ClientAppServices
{
	public class ClientAppConfig : MulitSpaOptions
	{
		private ClientAppConfig()
		{

		}

		public static ClientAppConfig Create(string requestPath, string distPath, string defaultPath = "/index.html")
		{
			return new ClientAppConfig
			{
				PublicPath = requestPath,
				DistPath = distPath,
				DefaultPage = defaultPath,
				DefaultPageStaticFileOptions = new StaticFileOptions()
			};
		}
	}
}
