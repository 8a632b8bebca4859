/*
 * Wraps an optional callback that customizes build options before startup. The generic form fixes
 * the options type to AppBuildOptions or a subclass with a parameterless constructor; the
 * non-generic form uses AppBuildOptions itself.
 */
using System;

using MileZo.WebApp.Hosting;

namespace MileZo.WebApp.Hosting
{
    public class ApplicationStartupOptions : ApplicationStartupOptions<AppBuildOptions>
    {
        public ApplicationStartupOptions() : base()
        {

        }
    }

    public class ApplicationStartupOptions<TApplicationOptions> where TApplicationOptions : AppBuildOptions, new()
    {
        /// <summary>
        /// Null by default, so callers must allow for no customization.
        /// </summary>
        public Action<TApplicationOptions> ApplicationBuildOptions { get; set; } = null;
    }
}
