/*
 * The static constructor puts one new List<T> per T into the inherited Singleton<IList<T>> slot,
 * which Instance returns.
 */
using System.Collections.Generic;

namespace MileZo.Infrastructure
{
    public class SingletonList<T> : Singleton<IList<T>>
    {
        static SingletonList()
        {
            Singleton<IList<T>>.Instance = new List<T>();
        }

        public new static IList<T> Instance
        {
            get { return Singleton<IList<T>>.Instance; }
        }
    }
}
