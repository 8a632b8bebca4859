/*
 * Instance reads the Singleton<Dictionary<TKey, TValue>> slot, which the static constructor fills
 * with a new dictionary for each TKey and TValue pair.
 */
using System.Collections.Generic;

namespace MileZo.Infrastructure
{
    public class SingletonDictionary<TKey, TValue> : Singleton<IDictionary<TKey, TValue>>
    {
        static SingletonDictionary()
        {
            Singleton<Dictionary<TKey, TValue>>.Instance = new Dictionary<TKey, TValue>();
        }

        public new static IDictionary<TKey, TValue> Instance
        {
            get { return Singleton<Dictionary<TKey, TValue>>.Instance; }
        }
    }
}
