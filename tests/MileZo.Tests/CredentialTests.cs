using MileZo.WebApp.Hosting;
using MileZo.WorkContexts.Extensions;
using Quantum.Framework.Credentials;
using Quantum.Framework.Credentials.Providers;

namespace MileZo.Tests;

public class CredentialTests
{
    private class KmsProviderSetting : IKmsProviderSetting
    {
        public bool IsUseLegacySetting => false;

        public KmsProviderEnum KmsProviderType { get; set; }
    }

    private class MemoryKmsDataProvider : IDatabaseKmsDataProvider
    {
        public readonly List<string> Requests = [];

        public Task<string> GetCredentialAsync(string ttid, string kind, string env, string key, KmsVersionStage versionStage)
        {
            Requests.Add($"{ttid}/{kind}/{env}/{key}/{versionStage}");
            return Task.FromResult($"secret of {kind} {key}");
        }

        public Task SetCredentialAsync(string ttid, string kind, string env, string key, string value) => Task.CompletedTask;
    }

    [Fact]
    public async Task A_tenant_secret_comes_from_the_store_that_the_setting_names()
    {
        var setting = new KmsProviderSetting { KmsProviderType = KmsProviderEnum.Database };
        var store = new MemoryKmsDataProvider();
        await using var app = await TestApp.StartAsync<AppBuildOptions>(options => options.ConfigureServices += (services, _, _) =>
        {
            services.AddSingleton<IKmsProviderSetting>(setting);
            services.AddSingleton<IDatabaseKmsDataProvider>(store);
        });

        using var scope = SolroVanContexts.Context.CreateScopeWithWorkContext();
        var credentials = scope.Resolve<ICredentialService>();
        Assert.Equal("secret of inside db", await credentials.GetTenantInsideCredentialAsync("Tenant1", "db"));
        Assert.Equal("secret of outside api", await credentials.GetTenantOutsideCredentialAsync("Tenant1", "api", KmsVersionStage.ACSPrevious));
        Assert.Equal(["tenant1/inside/production/db/ACSCurrent", "tenant1/outside/production/api/ACSPrevious"], store.Requests);

        await Assert.ThrowsAsync<ArgumentNullException>(() => credentials.GetTenantInsideCredentialAsync("", "db"));
        setting.KmsProviderType = KmsProviderEnum.VaultKms;
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => credentials.GetTenantInsideCredentialAsync("Tenant1", "db"));
    }

    [Fact]
    public async Task Without_a_setting_the_factory_refuses_and_the_cloud_store_reports_its_failure()
    {
        await using (var app = await TestApp.StartAsync<AppBuildOptions>())
        {
            using var scope = SolroVanContexts.Context.CreateScopeWithWorkContext();
            var error = Assert.Throws<Exception>(() => scope.Resolve<KmsProviderFactory>().CreateKmsProvider("t1"));
            Assert.Contains(nameof(IKmsProviderSetting), error.Message);
        }

        Environment.SetEnvironmentVariable("ALIBABA_CLOUD_ACCESS_KEY_ID", "test-id");
        Environment.SetEnvironmentVariable("ALIBABA_CLOUD_ACCESS_KEY_SECRET", "test-secret");
        try
        {
            var error = await Assert.ThrowsAsync<CredentialException>(() =>
                new AliyunKmsProvider().GetCredentialAsync("t1", "inside", "production", "db", KmsVersionStage.ACSCurrent));
            Assert.Contains("t1-inside-production-db", error.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ALIBABA_CLOUD_ACCESS_KEY_ID", null);
            Environment.SetEnvironmentVariable("ALIBABA_CLOUD_ACCESS_KEY_SECRET", null);
        }
    }
}
