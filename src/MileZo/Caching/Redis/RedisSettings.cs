namespace MileZo.Caching.Redis
{
    /// <summary>
    /// The "RedisSettings" section of the configuration.
    /// </summary>
    public class RedisSettings
    {
        /// <summary>
        /// host:port of the server.
        /// </summary>
        public string Host { get; set; }

        public string Password { get; set; }

        public int Database { get; set; }
    }
}
