/*
 * Fetches a tenant credential by lowercasing the tenant id and the host environment name, then
 * asking the provider picked by KmsProviderFactory for the secret. The two public methods share
 * the same validation and differ only in the kind they pass, "inside" or "outside". Together with
 * the key and version stage, that kind identifies the secret at the provider.
 */
using MileZo;
using Microsoft.Extensions.Hosting;
using Quantum.Framework.Credentials.Providers;

namespace Quantum.Framework.Credentials;

public class CredentialService : ICredentialService
{
    private const string ScmPrefix = "scm";
    /// <summary>
    /// Appears only in the error message, to name the environment setting that came back empty.
    /// </summary>
    private const string EnvironmentKeyName = "ASPNETCORE_ENVIRONMENT";
    private const string InsideKey = "inside";
    private const string OutsideKey = "outside";

    private readonly KmsProviderFactory _kmsProviderFactory;
    private readonly IHostEnvironment _hostEnvironment;

    public CredentialService(KmsProviderFactory kmsProviderFactory,
        IHostEnvironment hostEnvironment)
    {
        _kmsProviderFactory = kmsProviderFactory;
        _hostEnvironment = hostEnvironment;
    }

    public async Task<string> GetTenantInsideCredentialAsync(string ttid, string key,
        KmsVersionStage versionStage = KmsVersionStage.ACSCurrent)
    {
        var (ttidLower, environment) = ValidateAndNormalizeParameters(ttid);

        // The factory receives the ttid as given, while the provider receives the lowercased one.
        return await _kmsProviderFactory.CreateKmsProvider(ttid).GetCredentialAsync(ttidLower,
            InsideKey, environment, key, versionStage);
    }

    public async Task<string> GetTenantOutsideCredentialAsync(string ttid, string key,
        KmsVersionStage versionStage = KmsVersionStage.ACSCurrent)
    {
        var (ttidLower, environment) = ValidateAndNormalizeParameters(ttid);

        return await _kmsProviderFactory.CreateKmsProvider(ttid).GetCredentialAsync(ttidLower,
            OutsideKey, environment, key, versionStage);
    }

    private (string ttidLower, string environment) ValidateAndNormalizeParameters(string ttid)
    {
        // A ttid of "TenantA" becomes "tenanta"; a null or empty ttid throws, but whitespace
        // passes through.
        var ttidLower = ttid?.ToLower();
        if (ttidLower.IsNullOrEmpty())
        {
            throw new ArgumentNullException(nameof(ttid));
        }

        // An environment name of "Production" becomes "production", so provider lookups always see
        // lowercase.
        var environment = _hostEnvironment.EnvironmentName.ToLower();
        if (environment.IsNullOrEmpty())
        {
            throw new ArgumentNullException($"系统环境变量[{EnvironmentKeyName}]为空");
        }

        return (ttidLower, environment);
    }
}
