namespace MileZo.WorkContexts
{
    /// <summary>
    /// How an inherited property reaches the child context.
    /// </summary>
    public enum PropertiesAssignMode
    {
        Reference,
        DeepClone,
        DeepCloneByJsonSerilize
    }
}
