/*
 * Resolves the application data directory and paths under it, re-reading the environment on every
 * call. An absolute AG_APP_DATA value starting with "/" wins. Otherwise the folder is "app_data"
 * under the current directory, except on Unix inside a container or Kubernetes, where it is
 * "/app_data".
 */
namespace MileZo.WebApp.Hosting
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public static class AppData
    {
        public static string Path
        {
            get
            {

                var configPath = Environment.GetEnvironmentVariable("AG_APP_DATA");

                // A set but relative value is ignored, not combined: AG_APP_DATA="data" still
                // gives <current dir>/app_data.
                if (configPath != null && configPath.IsNotNullOrWhitespace())
                {
                    // absolute path
                    if (configPath.StartsWith("/"))
                    {
                        return configPath;
                    }
                    else
                    {
                        return System.IO.Path.Combine(Environment.CurrentDirectory, "app_data");
                    }
                }
                else
                {
                    var basePath = Environment.CurrentDirectory;

                    if (Environment.OSVersion.Platform == PlatformID.Unix)
                    {
                        if (IsRunningInDocker() || IsRunningInKubernetes())
                        {
                            // The base becomes the filesystem root, so the result is "/app_data".
                            basePath = System.IO.Path.DirectorySeparatorChar.ToString();
                        }
                    }

                    return System.IO.Path.Combine(basePath, "app_data");
                }
            }
        }

        public static bool IsRunningInDocker()
        {
            var envValue = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER");
            return envValue != null && envValue.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsRunningInKubernetes()
        {
            var isKubernetes = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KUBERNETES_SERVICE_HOST"));

            if (isKubernetes == false)
            {
                // Used when the env var is missing; checks for the service-account directory that
                // Kubernetes mounts into pods.
                isKubernetes = Directory.Exists("/var/run/secrets/kubernetes.io/");
            }

            return isKubernetes;
        }

        /// <summary>
        /// Prepends Path to the segments, so GetPath("logs", "a.txt") gives &lt;app
        /// data&gt;/logs/a.txt; Path.Combine drops everything before a rooted segment.
        /// </summary>
        public static string GetPath(params string[] relativePath)
        {
            var allPath = new List<string>(relativePath.Length + 1);
            allPath.Add(Path);
            allPath.AddRange(relativePath);

            return System.IO.Path.Combine(allPath.ToArray());
        }


    }

}
