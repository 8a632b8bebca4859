using System.Diagnostics;

namespace MileZo.WebApp.Activities
{
    /// <summary>
    /// Where queued activities are posted; the application registers its implementation.
    /// </summary>
    public interface IActivityEventStore
    {
        Task PostActivity(Activity activity);
    }
}
