using MileZo.WebApp.Hosting;
using MileZo.WorkContexts.Extensions;
using Quantum.Framework.Credentials;
using Quantum.Framework.Credentials.Providers;

namespace MileZo.Tests;

public class CredentialTests
{
    private class KmsProviderSetting : IKmsProviderSetting
    {
        /// <summary>
        /// Always false, so the current setting shape is used.
        /// </summary>
        public bool IsUseLegacySetting => false;

        public KmsProviderEnum KmsProviderType { get; set; }
    }

    private class MemoryKmsDataProvider : IDatabaseKmsDataProvider
    {
        /// <summary>
        /// Records each lookup as tenant/kind/env/key/stage, to check how the service builds its
        /// arguments.
        /// </summary>
        public readonly List<string> Requests = [];

        public Task<string> GetCredentialAsync(string ttid, string kind, string env, string key, KmsVersionStage versionStage)
        {
            Requests.Add($"{ttid}/{kind}/{env}/{key}/{versionStage}");
            // Echoes the kind and key, so each answer shows which lookup produced it.
            return Task.FromResult($"secret of {kind} {key}");
        }

        public Task SetCredentialAsync(string ttid, string kind, string env, string key, string value) => Task.CompletedTask;
    }

    /// <summary>
    /// Runs the test with a secrets file and an OIDC token file made here, and the given variables.
    /// </summary>
    private static async Task WithCloudVariablesAsync(Func<Task> test, params (string Name, string Value)[] variables)
    {
        var secrets = Path.GetTempFileName();
        // Names follow tenant-kind-env-key, and each maps a version stage to its value. The api
        // secret has two stages so the stage choice can be checked.
        await File.WriteAllTextAsync(secrets, """
            {"tenant1-inside-production-db": {"ACSCurrent": "kms db current"},
             "tenant1-outside-production-api": {"ACSCurrent": "kms api current", "ACSPrevious": "kms api previous"}}
            """);
        var token = Path.GetTempFileName();
        await File.WriteAllTextAsync(token, "oidc-token");
        (string Name, string Value)[] all = [("ALIBABA_CLOUD_KMS_SECRETS_FILE", secrets), ("ALIBABA_CLOUD_OIDC_TOKEN_FILE", token), .. variables];
        try
        {
            Array.ForEach(all, x => Environment.SetEnvironmentVariable(x.Name, x.Value));
            await test();
        }
        finally
        {
            Array.ForEach(all, x => Environment.SetEnvironmentVariable(x.Name, null));
            File.Delete(secrets);
            File.Delete(token);
        }
    }

    private static readonly (string, string)[] AccessKeys =
        [("ALIBABA_CLOUD_ACCESS_KEY_ID", "access-key-id"), ("ALIBABA_CLOUD_ACCESS_KEY_SECRET", "access-key-secret")];

    private static async Task<TestApp> StartAsync(KmsProviderSetting setting, IDatabaseKmsDataProvider store = null) =>
        await TestApp.StartAsync<AppBuildOptions>(options => options.ConfigureServices += (services, _, _) =>
        {
            services.AddSingleton<IKmsProviderSetting>(setting);
            // The ?? expression is typed IDatabaseKmsDataProvider, so the store is registered
            // under the interface.
            services.AddSingleton(store ?? new MemoryKmsDataProvider());
        });

    [Fact]
    public async Task A_tenant_secret_comes_from_the_store_that_the_setting_names()
    {
        var setting = new KmsProviderSetting { KmsProviderType = KmsProviderEnum.Database };
        var store = new MemoryKmsDataProvider();
        await using var app = await StartAsync(setting, store);
        using var scope = SolroVanContexts.Context.CreateScopeWithWorkContext();
        var credentials = scope.Resolve<ICredentialService>();

        Assert.Equal("secret of inside db", await credentials.GetTenantInsideCredentialAsync("Tenant1", "db"));
        Assert.Equal("secret of outside api", await credentials.GetTenantOutsideCredentialAsync("Tenant1", "api", KmsVersionStage.ACSPrevious));
        // "Tenant1" is lowered to "tenant1", the environment is "production", and a call without a
        // stage asks for ACSCurrent.
        Assert.Equal(["tenant1/inside/production/db/ACSCurrent", "tenant1/outside/production/api/ACSPrevious"], store.Requests);

        setting.KmsProviderType = KmsProviderEnum.AliyunKms;
        async Task ReadFromCloudAsync()
        {
            Assert.Equal("kms db current", await credentials.GetTenantInsideCredentialAsync("Tenant1", "db"));
            // "TENANT1" also resolves to tenant1-outside-production-api. The ACSPrevious stage
            // selects "kms api previous".
            Assert.Equal("kms api previous", await credentials.GetTenantOutsideCredentialAsync("TENANT1", "api", KmsVersionStage.ACSPrevious));
        }

        // The first run authenticates with the access key pair.
        await WithCloudVariablesAsync(ReadFromCloudAsync, AccessKeys);
        await WithCloudVariablesAsync(ReadFromCloudAsync,
            ("ALIBABA_CLOUD_OIDC_PROVIDER_ARN", "acs:ram::1:oidc-provider/test"), ("ALIBABA_CLOUD_ROLE_ARN", "acs:ram::1:role/test"));
    }

    [Fact]
    public async Task Bad_tenants_unknown_stores_missing_settings_and_missing_secrets_fail()
    {
        var setting = new KmsProviderSetting { KmsProviderType = KmsProviderEnum.VaultKms };
        await using (var app = await StartAsync(setting))
        {
            using var scope = SolroVanContexts.Context.CreateScopeWithWorkContext();
            var credentials = scope.Resolve<ICredentialService>();
            // An empty tenant is rejected before any store is asked.
            await Assert.ThrowsAsync<ArgumentNullException>(() => credentials.GetTenantInsideCredentialAsync("", "db"));
            // VaultKms is not served by the service and gives ArgumentOutOfRangeException.
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => credentials.GetTenantInsideCredentialAsync("Tenant1", "db"));

            setting.KmsProviderType = KmsProviderEnum.AliyunKms;
            await WithCloudVariablesAsync(async () =>
            {
                var error = await Assert.ThrowsAsync<CredentialException>(() => credentials.GetTenantInsideCredentialAsync("Tenant1", "cache"));
                Assert.IsType<Tea.TeaException>(error.InnerException);
                Assert.Equal($"Credential tenant1-inside-production-cache Version:ACSCurrent Get from AliyunKmsProvider fail as {error.InnerException.Message}", error.Message);
            }, AccessKeys);
        }

        // No IKmsProviderSetting is registered here; the resulting error names that interface.
        await using (var app = await TestApp.StartAsync<AppBuildOptions>())
        {
            using var scope = SolroVanContexts.Context.CreateScopeWithWorkContext();
            var error = await Assert.ThrowsAsync<Exception>(() => scope.Resolve<ICredentialService>().GetTenantInsideCredentialAsync("Tenant1", "db"));
            Assert.Contains(nameof(IKmsProviderSetting), error.Message);
        }
    }
}
