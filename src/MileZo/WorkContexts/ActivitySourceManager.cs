/*
 * Holds one process-wide ActivitySource named after the entry assembly, falling back to an empty
 * name and version "0.0" when either is unavailable.
 */
using System.Diagnostics;
using System.Reflection;

namespace MileZo.WorkContexts
{
    public static class ActivitySourceManager
    {
        static ActivitySourceManager()
        {
            var assemblyName = Assembly.GetEntryAssembly()?.GetName();
            DefaultActivitySource = new ActivitySource(assemblyName?.Name ?? "", assemblyName?.Version?.ToString() ?? "0.0");
        }

        public static ActivitySource DefaultActivitySource { get; }
    }
}
