using Microsoft.Extensions.Configuration;
using StackExchange.Redis;

namespace MileZo.Caching.Redis
{
    /// <summary>
    /// Reads RedisSettings from the configuration.
    /// </summary>
    public class RedisStore : IRedisStore
    {
        private readonly RedisSettings _redisSettings;

        public RedisStore(IConfiguration configuration)
        {
            _redisSettings = configuration.GetSection("RedisSettings").Get<RedisSettings>() ?? new RedisSettings();
        }

        public ConfigurationOptions GetConfigurationOptions(bool abortOnConnectFail)
        {
            var configurationOptions = new ConfigurationOptions
            {
                Password = _redisSettings.Password,
                DefaultDatabase = _redisSettings.Database,
                AbortOnConnectFail = abortOnConnectFail
            };
            configurationOptions.EndPoints.Add(_redisSettings.Host);
            return configurationOptions;
        }
    }
}
