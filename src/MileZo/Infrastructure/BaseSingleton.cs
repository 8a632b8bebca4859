/*
 * Holds one process-wide map from type to instance, filled by Singleton<T>.
 */
using System;
using System.Collections.Generic;

namespace MileZo.Infrastructure
{
    public class BaseSingleton
    {
        static BaseSingleton()
        {
            AllSingletons = new Dictionary<Type, object>();
        }

        public static IDictionary<Type, object> AllSingletons { get; }
    }
}
