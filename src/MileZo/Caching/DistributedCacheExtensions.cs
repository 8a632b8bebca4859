/*
 * JSON helpers over IDistributedCache built on Newtonsoft.Json: objects are stored as serialized
 * strings and deserialized on read, with a missing key read as default(T). GetOrCreateObjectAsync
 * is a cache-aside read that calls a factory on a miss and stores its non-null result with the
 * options the factory filled in. The delegate-taking SetObject overloads read the current value,
 * or a fresh one when the key is absent, apply the change, and write the whole value back.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Newtonsoft.Json;

namespace MileZo.Caching
{
    /// <summary>
    /// DistributedCache扩展
    /// </summary>
    public static class DistributedCacheExtensions
    {
        /// <summary>
        /// With isIgnoreCache true the read is skipped, but the fresh result still overwrites the
        /// entry.
        /// </summary>
        public static async Task<TResult> GetOrCreateObjectAsync<TResult>(
                   this IDistributedCache distributedCache,
                    string key,
                    Func<DistributedCacheEntryOptions, Task<TResult>> func,
                    bool isIgnoreCache = false)
        {
            if (!isIgnoreCache)
            {
                // A missing key is told by the stored string, since default(TResult) of a value type
                // is not null.
                var json = await distributedCache.GetStringAsync(key);
                // A stored JSON null deserializes to null, so it counts as a miss and the factory
                // runs again.
                var result = json == null ? default : JsonConvert.DeserializeObject<TResult>(json);
                if (json != null && result != null)
                {
                    return result;
                }
            }
            // The factory gets this empty options object and may set expirations on it; the same
            // instance is then used for the write.
            var cacheOptions = new DistributedCacheEntryOptions();
            var fetchedResult = await func(cacheOptions);
            // Null results are not stored, so a factory that returns null runs again on every
            // call.
            if (fetchedResult != null)
            {
                await SetObjectAsync(distributedCache, key, fetchedResult, cacheOptions);
            }

            return fetchedResult;
        }


        public static T GetObject<T>(this IDistributedCache self, string key)
        {
            var json = self.GetString(key);
            if (json == null)
            {
                return default(T);
            }
            return JsonConvert.DeserializeObject<T>(json);
        }
        public static async Task<T> GetObjectAsync<T>(this IDistributedCache self, string key)
        {
            var json = await self.GetStringAsync(key);
            if (json == null)
            {
                return default(T);
            }
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static void SetObject<T>(this IDistributedCache self, string key, T obj, DistributedCacheEntryOptions options = null)
        {
            // Null options select the overload without options, so this call sets no expiration on
            // the entry.
            if (options == null)
            {
                self.SetString(key, JsonConvert.SerializeObject(obj));
            }
            else
            {
                self.SetString(key, JsonConvert.SerializeObject(obj), options);
            }
        }
        public static Task SetObjectAsync<T>(this IDistributedCache self, string key, T obj, DistributedCacheEntryOptions options = null)
        {
            if (options == null)
            {
                return self.SetStringAsync(key, JsonConvert.SerializeObject(obj));
            }
            else
            {
                return self.SetStringAsync(key, JsonConvert.SerializeObject(obj), options);
            }
        }
        /// <summary>
        /// Read-modify-write for reference types: setup mutates the instance in place, and that
        /// instance replaces the stored entry. Example: with no entry, setup x =&gt; x.Count++ on a
        /// new T whose Count is 0 stores Count 1.
        /// </summary>
        public static void SetObject<T>(this IDistributedCache self, string key, Action<T> setup, DistributedCacheEntryOptions options = null)
        where T : class, new()
        {
            T obj;
            var json = self.GetString(key);
            if (json == null)
            {
                obj = new T();
            }
            else
            {
                obj = JsonConvert.DeserializeObject<T>(json);
            }

            setup(obj);

            if (options == null)
            {
                self.SetString(key, JsonConvert.SerializeObject(obj));
            }
            else
            {
                self.SetString(key, JsonConvert.SerializeObject(obj), options);
            }

        }

        /// <summary>
        /// Value types are copied into setup, so changes must be returned rather than made in
        /// place. A missing key starts from new T(), for example 0 for int, so setup v =&gt; v + 1
        /// stores 1.
        /// </summary>
        public static void SetObject<T>(this IDistributedCache self, string key, Func<T, T> setup, DistributedCacheEntryOptions options = null)
        where T : struct
        {
            T obj;
            var json = self.GetString(key);
            if (json == null)
            {
                obj = new T();
            }
            else
            {
                obj = JsonConvert.DeserializeObject<T>(json);
            }

            obj = setup(obj);

            if (options == null)
            {
                self.SetString(key, JsonConvert.SerializeObject(obj));
            }
            else
            {
                self.SetString(key, JsonConvert.SerializeObject(obj), options);
            }

        }


        /// <summary>
        /// Async form of the reference-type read-modify-write; the read is awaited before setup
        /// runs, and the write is awaited after.
        /// </summary>
        public static async Task SetObjectAsync<T>(this IDistributedCache self, string key, Action<T> setup, DistributedCacheEntryOptions options = null)
           where T : class, new()
        {
            T obj;
            var json = await self.GetStringAsync(key);
            if (json == null)
            {
                obj = new T();
            }
            else
            {
                obj = JsonConvert.DeserializeObject<T>(json);
            }

            setup(obj);

            if (options == null)
            {
                await self.SetStringAsync(key, JsonConvert.SerializeObject(obj));
            }
            else
            {
                await self.SetStringAsync(key, JsonConvert.SerializeObject(obj), options);
            }

        }

        /// <summary>
        /// Async form of the value-type overload; setup's return value is what gets stored.
        /// </summary>
        public static async Task SetObjectAsync<T>(this IDistributedCache self, string key, Func<T, T> setup, DistributedCacheEntryOptions options = null)
        where T : struct
        {
            T obj;
            var json = await self.GetStringAsync(key);
            if (json == null)
            {
                obj = new T();
            }
            else
            {
                obj = JsonConvert.DeserializeObject<T>(json);
            }

            obj = setup(obj);

            if (options == null)
            {
                await self.SetStringAsync(key, JsonConvert.SerializeObject(obj));
            }
            else
            {
                await self.SetStringAsync(key, JsonConvert.SerializeObject(obj), options);
            }

        }
    }
}
