/*
 * Registers the credential service, the factory and both concrete providers as scoped services.
 */
using Microsoft.Extensions.DependencyInjection;
using Quantum.Framework.Credentials.Providers;

namespace Quantum.Framework.Credentials;

public static class CredentialServiceRegisterExtensions
{
    public static void AddCredentialService(this IServiceCollection services)
    {
        services.AddScoped<ICredentialService, CredentialService>();
        services.AddScoped<KmsProviderFactory>();
        // The factory resolves providers by concrete type, so each provider it can return must be
        // registered here.
        services.AddScoped<DatabaseKmsProvider>();
        services.AddScoped<AliyunKmsProvider>();
    }
}
