using StackExchange.Redis;

namespace MileZo.Caching.Redis
{
    public interface IRedisStore
    {
        /// <summary>
        /// Connection options for the configured server.
        /// </summary>
        ConfigurationOptions GetConfigurationOptions(bool abortOnConnectFail);
    }
}
