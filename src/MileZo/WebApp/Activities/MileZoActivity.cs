/*
 * A serializable trace record: trace, span, parent and root ids as strings plus kind, timing,
 * status, stage, tags, metadata and free-text content. It can be filled from a
 * System.Diagnostics.Activity, and CreateActivityLog derives a content-only record from an
 * existing one that keeps the same trace identifiers, so log entries join their trace.
 */
namespace MileZo.WebApp.Activities
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;

    public class MileZoActivity
    {
        public string TraceId { get; set; }
        public string SpanId { get; set; }
        public string ParentId { get; set; }
        public string RootId { get; set; }
        public ActivityKind Kind { get; set; }
        public string OperationName { get; set; }
        public string DisplayName { get; set; }
        public DateTime StartTime { get; set; }
        public ActivityStatusCode Status { get; set; }
        public string StatusDescription { get; set; }
        public TimeSpan Duration { get; set; }
        public ActivityStage Stage { get; set; }
        public DateTime CreateTime { get; set; }
        public Dictionary<string, string> Tags { get; init; }
        public Dictionary<string, string> Metadata { get; init; }

        public string Content { get; set; }

        public MileZoActivity()
        {
            // Both dictionaries start empty rather than null; with init-only setters they can be
            // replaced only during construction.
            this.Tags = new Dictionary<string, string>();
            this.Metadata = new Dictionary<string, string>();
        }

        /// <summary>
        /// Only the four ids, the content and the local CreateTime are set; kind, timing, status
        /// and tags stay at defaults, and the new record gets its own empty Tags and Metadata.
        /// </summary>
        public MileZoActivity CreateActivityLog(string content)
        {
            return new MileZoActivity()
            {
                Content = content,
                CreateTime = DateTime.Now,
                TraceId = TraceId,
                SpanId = SpanId,
                ParentId = ParentId,
                RootId = RootId
            };
        }

        public MileZoActivity(Activity activity) : this()
        {
            TraceId = activity.TraceId.ToString();
            SpanId = activity.SpanId.ToString();
            // Stays null when the activity has no parent, for example a root span.
            ParentId = activity.ParentId?.ToString();
            RootId = activity.RootId.ToString();
            CreateTime = DateTime.Now;
        }
    }


}
