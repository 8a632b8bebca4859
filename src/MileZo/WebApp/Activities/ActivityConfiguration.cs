/*
 * Builds the default tracing setup for the app: activity ids default to the W3C format, and a
 * listener subscribes to activity sources whose name matches a regex and records every activity it
 * samples. The regex is TypeFinderAssemblyScanPattern when set; otherwise it is "^" plus the entry
 * assembly name's first dot segment, so "Shop.Api" gives "^Shop".
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using MileZo.WebApp.Hosting;

namespace MileZo.WebApp.Activities
{
    using global::System.Diagnostics;

    public class ActivityConfiguration
    {
        public ActivityIdFormat DefaultIdFormat { get; set; } = ActivityIdFormat.W3C;

        public bool ForceDefaultIdFormat { get; set; } = true;

        public ActivityListener DefaultActivityListener { get; set; }


        public ActivityConfiguration(AppBuildOptions appBuildOptions)
        {
            var appConfigScanPath = Assembly.GetEntryAssembly().GetName().Name.Split('.');
   
            var activityMatchPattern = $"^{appConfigScanPath[0]}";
    
            // The lambda reads appBuildOptions.TypeFinderAssemblyScanPattern each time a source is
            // checked, not here, so a pattern set after this constructor runs still applies.
            DefaultActivityListener = new ActivityListener
            {
                ShouldListenTo = source => Regex.IsMatch(source.Name, appBuildOptions.TypeFinderAssemblyScanPattern ?? activityMatchPattern, RegexOptions.Compiled),
                Sample = (ref ActivityCreationOptions<ActivityContext> options) => ActivitySamplingResult.AllDataAndRecorded
            };

        }
    }


}
