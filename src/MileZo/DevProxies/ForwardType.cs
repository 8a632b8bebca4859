namespace MileZo.DevProxies
{
    public enum ForwardType
    {
        /// <summary>
        /// Sent on to the rule's host.
        /// </summary>
        Forward,

        /// <summary>
        /// Handled by the local pipeline.
        /// </summary>
        Internal
    }
}
