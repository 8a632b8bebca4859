/*
 * Chooses the distributed cache backend from configuration, and sets up ASP.NET Core Data
 * Protection with its key ring kept in Redis and encrypted by a PFX certificate. The Data
 * Protection method opens its own Redis connection from the RedisSettings section at the moment it
 * is called. That Redis server must therefore be reachable, and the certificate file present,
 * while services are still being registered.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using MileZo.Caching.Redis;
using MileZo.WebApp.Hosting;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using StackExchange.Redis;
using Formatting = Newtonsoft.Json.Formatting;

namespace MileZo.WebApp
{
    public static class DataProtectionExtension
    {
        public static void AddAgileLasDefaultDataProtection(
            this IServiceCollection services, AppBuildContext appContext)
        {
            // A missing setting falls back to "Memory". Only "redis", in any letter case, selects
            // Redis, so "Memory", "Sql" or a typo all end in the in-memory cache.
            var configProvider = appContext.Configuration.GetValue<string>("GlobalCache:Provider") ?? "Memory";
            if (configProvider.Equals("redis", StringComparison.OrdinalIgnoreCase))
            {
                services.AddSingleton<IRedisStore, RedisStore>();
                services.AddStackExchangeRedisCache(options =>
                {
                    // This lambda runs when RedisCacheOptions are first resolved, not during
                    // registration. It therefore relies on
                    // SolroVanContexts.Context.RootServiceProvider being set by that time.
                    var configurationOptions = SolroVanContexts.Context.RootServiceProvider
                        .GetRequiredService<IRedisStore>()
                        .GetConfigurationOptions(false);
                    options.ConfigurationOptions = configurationOptions;
                    // Every cache key is prefixed with this value, so the key "user:1" is stored
                    // in Redis as "default:discache:user:1".
                    options.InstanceName = "default:discache:";
                });
            }
            else
            {
                services.AddDistributedMemoryCache();
            }
        }

        public static void AddDataProtectionWithX509Certificate(
            this IServiceCollection services, AppBuildContext buildContext, string pfxCertificatePath, string? certificatePassword = null,
            string? applicationName = null)
        {
            IConnectionMultiplexer? redisConnectionMultiplexer = null;
            // If the section is missing, redisSetting is null and EndPoints.Add throws. The catch
            // below logs that error with a null Host and Database.
            var redisSetting = buildContext.Configuration.GetSection("RedisSettings").Get<RedisSettings>();
            try
            {
                var configurationOptions = new ConfigurationOptions();
                configurationOptions.EndPoints.Add(redisSetting.Host);
                configurationOptions.Password = redisSetting.Password;
                configurationOptions.DefaultDatabase = redisSetting.Database;
                redisConnectionMultiplexer = StackExchange.Redis.ConnectionMultiplexer.Connect(configurationOptions);
            }catch(Exception ex)
            {
                // Only Host and Database are logged, not the password. The bare rethrow keeps the
                // original stack and stops registration.
                buildContext.BootstrapLogger.LogError(ex, $"Redis Connect Error: {JsonConvert.SerializeObject(new { redisSetting?.Host, redisSetting?.Database },Formatting.Indented)}");
                throw;
            }
            if (!File.Exists(pfxCertificatePath))
                throw new FileNotFoundException("Protect Certificate file not found", pfxCertificatePath);
            var certificate2 = X509CertificateLoader.LoadPkcs12FromFile(pfxCertificatePath, certificatePassword
                , X509KeyStorageFlags.DefaultKeySet);
            // Keys are encrypted with the certificate and written under the Redis key
            // "data-protection". Apps sharing that database, certificate and application name read
            // the same key ring.
            var dataProtectionBuilder = services.AddDataProtection(options =>
                {
                    options.ApplicationDiscriminator = applicationName;
                })
                .ProtectKeysWithCertificate(certificate2)
                .PersistKeysToStackExchangeRedis(redisConnectionMultiplexer, "data-protection");

            // The discriminator above is assigned even for a null name. SetApplicationName is
            // called only for a non-blank one.
            if (StringExtension.IsNotNullOrWhitespace(applicationName))
            {
                dataProtectionBuilder.SetApplicationName(applicationName!);
            }
        }
    }
}
