/*
 * Registers NotificationService as the scoped INotificationService, giving one instance per
 * request scope.
 */
using Microsoft.Extensions.DependencyInjection;

namespace MileZo.AspNet.Mvcs.Notifications
{
    public static class NotificationsExtensions
    {
        public static void RegisteNotification(this IServiceCollection services)
        {
            services.AddScoped<INotificationService, NotificationService>();
        }
    }
}
