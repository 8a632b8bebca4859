/*
 * Checks the object helpers of IDistributedCache against both the in-memory cache and Redis,
 * chosen through GlobalCache:Provider. Also holds helpers that other tests use: the Redis address
 * read from MILEZO_TEST_REDIS, and AddSettings, which feeds in-memory configuration into the
 * application builder.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using Microsoft.Extensions.Configuration;
using MileZo.Caching;
using MileZo.WebApp;
using StackExchange.Redis;

namespace MileZo.Tests;

public class CacheTests
{
    /// <summary>
    /// host:port of the test Redis server, which .ci/run starts.
    /// </summary>
    internal static string RedisAddress => Environment.GetEnvironmentVariable("MILEZO_TEST_REDIS") is { Length: > 0 } address
        ? address
        : throw new InvalidOperationException("MILEZO_TEST_REDIS is not set: start a redis-server and set it to its host:port, as .ci/run does.");

    /// <summary>
    /// Assigns rather than adds to ConfigureWebApplicationBuilder, so a second call on the same
    /// options replaces the settings of the first.
    /// </summary>
    internal static void AddSettings(DefaultMvcApplicationOptions options, Dictionary<string, string?> settings) =>
        options.ConfigureWebApplicationBuilder = (builder, _) => builder.Configuration.AddInMemoryCollection(settings);

    public class Item
    {
        public string Name { get; set; }

        public int Count { get; set; }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task The_distributed_cache_of_the_configured_provider_round_trips_objects(bool redis)
    {
        await using var app = await TestApp.StartAsync<DefaultMvcApplicationOptions>(options =>
        {
            if (redis)
            {
                AddSettings(options, new() { ["GlobalCache:Provider"] = "Redis", ["RedisSettings:Host"] = RedisAddress });
            }
        });
        var cache = app.Services.GetRequiredService<IDistributedCache>();
        Assert.IsAssignableFrom(redis ? typeof(RedisCache) : typeof(MemoryDistributedCache), cache);
        // A fresh key for each run keeps values left in Redis by earlier runs from being found.
        var key = "cachetest:" + Guid.NewGuid().ToString("N");

        var runs = 0;
        Task<Item> Create(DistributedCacheEntryOptions _)
        {
            runs++;
            return Task.FromResult(new Item { Name = "created" });
        }

        Assert.Equal("created", (await cache.GetOrCreateObjectAsync(key + ":lazy", Create)).Name);
        Assert.Equal("created", (await cache.GetOrCreateObjectAsync(key + ":lazy", Create)).Name);
        // The second call found the stored item, so the factory ran only once.
        Assert.Equal(1, runs);
        Assert.Equal(5, await cache.GetOrCreateObjectAsync(key + ":count", _ => Task.FromResult(5)));
        // 5 is already stored, so the factory returning 6 is never used.
        Assert.Equal(5, await cache.GetOrCreateObjectAsync(key + ":count", _ => Task.FromResult(6)));

        cache.SetObject(key + ":item", new Item { Name = "set", Count = 1 });
        // The Action overload changes the stored item in place: Count goes from 1 to 2.
        cache.SetObject<Item>(key + ":item", item => item.Count++);
        // The Func overload stores the returned value. The key is missing at first and starts at
        // 0, so two calls give 0+5+5 = 10.
        cache.SetObject<int>(key + ":number", n => n + 5);
        cache.SetObject<int>(key + ":number", n => n + 5);
        var stored = cache.GetObject<Item>(key + ":item");
        Assert.Equal(("set", 2), (stored.Name, stored.Count));
        Assert.Equal(10, cache.GetObject<int>(key + ":number"));

        if (redis)
        {
            using var connection = await ConnectionMultiplexer.ConnectAsync(RedisAddress);
            // RedisCache keeps each entry as a hash. The value sits in its data field under the
            // key prefixed with "default:discache:".
            Assert.Equal("10", (string)await connection.GetDatabase().HashGetAsync("default:discache:" + key + ":number", "data"));
        }
    }
}
