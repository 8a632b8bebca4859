/*
 * Stores and reads credentials through IDatabaseKmsDataProvider, passing every argument through
 * unchanged. Secret naming and version-stage handling are therefore left to that data provider.
 */
using MileZo;

namespace Quantum.Framework.Credentials.Providers;

public class DatabaseKmsProvider : IKmsProvider
{
    private readonly IWorkContextCore _workContext;
    private readonly IDatabaseKmsDataProvider _databaseKmsDataProvider;

    /// <summary>
    /// AddCredentialService does not register IDatabaseKmsDataProvider, so resolving this class
    /// needs a registration of it from elsewhere.
    /// </summary>
    public DatabaseKmsProvider(IWorkContextCore workContext, IDatabaseKmsDataProvider databaseKmsDataProvider)
    {
        _workContext = workContext;
        _databaseKmsDataProvider = databaseKmsDataProvider;
    }

    public Task<string> GetCredentialAsync(string ttid, string kind, string env, string key,
        KmsVersionStage versionStage)
    {
        return _databaseKmsDataProvider.GetCredentialAsync(ttid, kind, env, key, versionStage);
    }

    public Task SetCredentialAsync(string ttid, string kind, string env, string key, string value)
    {
        return _databaseKmsDataProvider.SetCredentialAsync(ttid, kind, env, key, value);
    }
}
