namespace MileZo.WebApp.Activities
{
    /// <summary>
    /// The point in an activity's life at which it was queued.
    /// </summary>
    public enum ActivityStage
    {
        Started,
        Stopped
    }
}
