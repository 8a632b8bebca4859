/*
 * Contract for reading a tenant's inside or outside credential by key. When no version stage is
 * given, it reads the current version.
 */
using Quantum.Framework.Credentials.Providers;

namespace Quantum.Framework.Credentials;

public interface ICredentialService
{
    Task<string> GetTenantOutsideCredentialAsync(string ttid, string key,
        KmsVersionStage versionStage = KmsVersionStage.ACSCurrent);

    Task<string> GetTenantInsideCredentialAsync(string ttid, string key,
        KmsVersionStage versionStage = KmsVersionStage.ACSCurrent);
}
