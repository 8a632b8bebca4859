/*
 * Reads the application's version string once from version.txt beside the app binaries and keeps
 * it in a static field for later calls.
 */
using System.IO;

namespace MileZo.Diagnostics
{
    public class VersionTools
    {
        /// <summary>
        /// null means not loaded yet; an empty string means the file was absent.
        /// </summary>
        private static string _cachedVersion = null;

        private const string versionFileName = "version.txt";

        public static string GetVersionString()
        {
            if (_cachedVersion == null)
            {
                InitVersionCache();
            }

            return _cachedVersion;
        }

        private static void InitVersionCache()
        {
            // On an exception the message goes to the console and the cache stays null, so
            // GetVersionString returns null and retries on its next call.
            try
            {
                string versionFilePath = Path.Combine(AppContext.BaseDirectory, versionFileName);

                if (File.Exists(versionFilePath))
                {
                    using (var reader = new StreamReader(versionFilePath))
                    {
                        // Only the first line is kept; an empty file yields null, so the file is
                        // read again on every call.
                        _cachedVersion = reader.ReadLine();
                        return;
                    }
                }

                _cachedVersion = string.Empty;
            }
            catch (Exception ex)
            {   
                // 处理异常，可以记录日志或者进行其他操作
                Console.WriteLine("An error occurred: " + ex.Message);
            }
        }
    }
}
