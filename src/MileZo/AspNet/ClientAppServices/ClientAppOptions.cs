/*
 * Settings for serving client apps: the app list (empty by default), a required RootPath, an
 * optional PathBase, and a cache-override flag that defaults to true.
 */
namespace MileZo.AspNet.ClientAppServices
{
    public class ClientAppOptions
    {
	    public string RootPath { get; set; }
	    public string PathBase { get; set; }
	    
        public List<ClientAppConfig> ClientApps { get; set; }

        public bool OverrideDefaultStaticFileOptions { get; set; } = true;
        
        public ClientAppOptions()
        {
            ClientApps = new List<ClientAppConfig>();
        }
    }
}
