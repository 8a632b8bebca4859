/*
 * Storage contract that DatabaseKmsProvider forwards every read and write to, unchanged, by
 * tenant, kind, environment and key.
 */
using Quantum.Framework.Credentials.Providers;

namespace Quantum.Framework.Credentials;

public interface IDatabaseKmsDataProvider
{
    Task<string> GetCredentialAsync(string ttid, string kind, string env, string key, KmsVersionStage versionStage);
    Task SetCredentialAsync(string ttid, string kind, string env, string key, string value);
}
