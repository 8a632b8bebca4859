/*
 * Common contract for credential back ends, addressed by tenant, kind, environment and key.
 */
namespace Quantum.Framework.Credentials.Providers;

public interface IKmsProvider
{
    Task<string> GetCredentialAsync(string ttid, string kind, string env, string key, KmsVersionStage versionStage);

    Task SetCredentialAsync(string ttid, string kind, string env, string key, string value);
}
