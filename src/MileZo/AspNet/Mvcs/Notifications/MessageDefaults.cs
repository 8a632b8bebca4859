/*
 * Holds the TempData key under which queued notifications are stored.
 */
namespace MileZo.AspNet.Mvcs.Notifications
{
    public static class MessageDefaults
    {
        public static string NotificationListKey
            => "NotificationList";
    }
}
