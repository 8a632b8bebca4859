/*
 * Plugs the credential services into application startup by delegating to AddCredentialService.
 */
using MileZo;
using MileZo.WebApp.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Quantum.Framework.Credentials;

public class CredentialServiceRegister : IServiceRegister
{
    public void ConfigureServices(IServiceCollection services, AppBuildContext appBuildContext)
    {
        services.AddCredentialService();
    }
}
