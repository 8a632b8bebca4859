/*
 * Queues user notifications in TempData so that a later request can read them. Each public method
 * funnels into PrepareTempData. PrepareTempData reads the JSON list stored under
 * MessageDefaults.NotificationListKey for the accessor's current HttpContext, appends one
 * NotifyData entry and writes the whole list back as JSON. The exception overload can log through
 * LogException before it queues the exception's message as an error. All members are virtual, and
 * PrepareTempData and LogException are the protected points a subclass can override.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace MileZo.AspNet.Mvcs.Notifications
{
    public class NotificationService : INotificationService
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ILogger _logger;
        private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

        public NotificationService(
            IHttpContextAccessor httpContextAccessor,
            ILogger<NotificationService> logger,
            ITempDataDictionaryFactory tempDataDictionaryFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _logger = logger;
            _tempDataDictionaryFactory = tempDataDictionaryFactory;
        }

        protected virtual void PrepareTempData(
            NotifyType type, string message, bool encode = true)
        {
            var httpContext = _httpContextAccessor.HttpContext;
            var tempData = _tempDataDictionaryFactory.GetTempData(httpContext);

            // Without an entry the list starts empty; otherwise the stored string is deserialized,
            // so two queued messages become three after the Add below.
            IList<NotifyData> messages =
                !tempData.ContainsKey(MessageDefaults.NotificationListKey)
                ? new List<NotifyData>()
                : JsonConvert.DeserializeObject<IList<NotifyData>>(
                    tempData[MessageDefaults.NotificationListKey].ToString());

            messages.Add(new NotifyData
            {
                Message = message,
                Type = type,
                Encode = encode
            });
            tempData[MessageDefaults.NotificationListKey]
                = JsonConvert.SerializeObject(messages);
        }

        /// <summary>
        /// Ignores null; otherwise logs at Error level with the exception's message as the text.
        /// </summary>
        protected virtual void LogException(Exception exception)
        {
            if (exception == null)
            {
                return;
            }

            _logger.LogError(exception, exception.Message);
        }

        public virtual void Notification(
            NotifyType type, string message, bool encode = true)
            => PrepareTempData(type, message, encode);

        public virtual void SuccessNotification(string message, bool encode = true)
            => PrepareTempData(NotifyType.Success, message, encode);

        public virtual void WarningNotification(string message, bool encode = true)
            => PrepareTempData(NotifyType.Warning, message, encode);

        public virtual void ErrorNotification(string message, bool encode = true)
            => PrepareTempData(NotifyType.Error, message, encode);

        /// <summary>
        /// A null exception does nothing; otherwise it is logged when logException is true, and its
        /// Message is queued with Encode set to true.
        /// </summary>
        public virtual void ErrorNotification(
            Exception exception, bool logException = true)
        {
            if (exception == null)
            {
                return;
            }

            if (logException)
            {
                LogException(exception);
            }

            ErrorNotification(exception.Message);
        }
    }
}
