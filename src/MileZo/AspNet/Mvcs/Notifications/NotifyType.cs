namespace MileZo.AspNet.Mvcs.Notifications
{
    public enum NotifyType
    {
        Success,
        Warning,
        Error
    }
}
