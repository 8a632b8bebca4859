/*
 * Checks AddDataProtectionWithX509Certificate. Keys are encrypted with the certificate from a PFX
 * file and kept in the Redis list "data-protection" in database 1, so a second application start
 * can unprotect what the first protected. A missing PFX, or a Redis that cannot be reached, makes
 * the run return exit code 1 and log a Fatal event naming the exception.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.DataProtection;
using MileZo.WebApp;
using Serilog.Events;
using StackExchange.Redis;

namespace MileZo.Tests;

public class DataProtectionTests
{
    private static void Configure(DefaultMvcApplicationOptions options, string pfxPath)
    {
        // Database 1 is the one read directly below. The trailing argument names the application
        // for data protection.
        CacheTests.AddSettings(options, new() { ["RedisSettings:Host"] = CacheTests.RedisAddress, ["RedisSettings:Database"] = "1" });
        options.ConfigureServices += (services, appContext, _) =>
            services.AddDataProtectionWithX509Certificate(appContext, pfxPath, "secret", "milezo-tests");
    }

    [Fact]
    public async Task Keys_protected_by_the_certificate_are_kept_in_redis_across_restarts()
    {
        var directory = Directory.CreateTempSubdirectory("milezo-dp-");
        var pfxPath = Path.Combine(directory.FullName, "keys.pfx");
        // A self-signed certificate valid from a day before now to a day after, exported with the
        // password that Configure passes.
        using (var rsa = RSA.Create(2048))
        {
            var request = new CertificateRequest("CN=milezo-tests", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            File.WriteAllBytes(pfxPath, certificate.Export(X509ContentType.Pfx, "secret"));
        }

        using var connection = await ConnectionMultiplexer.ConnectAsync(CacheTests.RedisAddress);
        var database = connection.GetDatabase(1);
        // Clears earlier runs' keys, so the ring must hold only the key this run creates.
        await database.KeyDeleteAsync("data-protection");

        string protectedText;
        await using (var first = await TestApp.StartAsync<DefaultMvcApplicationOptions>(options => Configure(options, pfxPath)))
        {
            protectedText = first.Services.GetRequiredService<IDataProtectionProvider>().CreateProtector("p").Protect("secret text");
        }

        var keyRing = await database.ListRangeAsync("data-protection");
        // A single key, whose XML names EncryptedXmlDecryptor, meaning it was stored encrypted by
        // the certificate.
        Assert.Contains("EncryptedXmlDecryptor", (string)Assert.Single(keyRing));

        await using (var second = await TestApp.StartAsync<DefaultMvcApplicationOptions>(options => Configure(options, pfxPath)))
        {
            // A new instance reads the same key ring from Redis and can unprotect the first
            // instance's text.
            Assert.Equal("secret text", second.Services.GetRequiredService<IDataProtectionProvider>().CreateProtector("p").Unprotect(protectedText));
        }

        var sink = new StartupTests.CapturingSink();
        // The shared sink collects bootstrap log events, where the startup failure is logged as
        // Fatal.
        var exitCode = await TestApp.RunAsync<DefaultMvcApplicationOptions>(options =>
        {
            options.BootstrapLoggerConfiguration = configuration => configuration.WriteTo.Sink(sink);
            Configure(options, Path.Combine(directory.FullName, "missing.pfx"));
        }, CancellationToken.None);

        Assert.Equal(1, exitCode);
        Assert.Contains(sink.Events, x => x.Level == LogEventLevel.Fatal && x.RenderMessage().Contains(nameof(FileNotFoundException)));

        // The 60-second token bounds this run.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        exitCode = await TestApp.RunAsync<DefaultMvcApplicationOptions>(options =>
        {
            options.BootstrapLoggerConfiguration = configuration => configuration.WriteTo.Sink(sink);
            CacheTests.AddSettings(options, new() { ["RedisSettings:Host"] = "127.0.0.1:1" });
            options.ConfigureServices += (services, appContext, _) => services.AddDataProtectionWithX509Certificate(appContext, pfxPath, "secret");
        }, stop.Token);

        Assert.Equal(1, exitCode);
        Assert.Contains(sink.Events, x => x.Level == LogEventLevel.Fatal && x.RenderMessage().Contains(nameof(RedisConnectionException)));
        directory.Delete(true);
    }
}
