/*
 * One queued notification: its type, its text, and a flag saying whether to encode it.
 */
namespace MileZo.AspNet.Mvcs.Notifications
{
    public struct NotifyData
    {
        public NotifyType Type { get; set; }

        public string Message { get; set; }

        public bool Encode { get; set; }
    }
}
