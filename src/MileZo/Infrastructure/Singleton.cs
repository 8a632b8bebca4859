/*
 * Holds one instance per T. Setting Instance also stores the value in AllSingletons under
 * typeof(T), replacing any earlier entry, and logs the type name.
 */
using Microsoft.Extensions.Logging;
using MileZo.WebApp.Hosting;

namespace MileZo.Infrastructure
{
    public class Singleton<T> : BaseSingleton
    {
        private static T _instance;

        public static T Instance
        {
            get { return _instance; }
            set
            {
                _instance = value;
                AllSingletons[typeof(T)] = value;
                AppBootstrapper.Logger.LogInformation($"Singleton<{typeof(T).FullName}> Setted");
            }
        }
    }
}
