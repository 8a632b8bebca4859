using System;

namespace MileZo.WorkContexts
{
    /// <summary>
    /// One bit for each property a child context can inherit from its parent.
    /// </summary>
    [Flags]
    public enum PropertiesInheritFlag : uint
    {
        Items = 1,
        Identity = 2,
        LogTransId = 4,
        CultureInfo = 8,
        TimeZone = 16
    }
}
