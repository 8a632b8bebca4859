using System;

namespace MileZo.WorkContexts
{
    /// <summary>
    /// Creates work contexts; a child takes the parent's properties that inheritFlag selects, shared
    /// or copied as assignMode says.
    /// </summary>
    public interface IWorkContextFactory
    {
        IWorkContextCore CreateWorkContext(
            IServiceProvider serviceProvider,
            string contextName,
            IWorkContextCore parentWorkContext = null,
            uint inheritFlag = uint.MaxValue,
            PropertiesAssignMode assignMode = PropertiesAssignMode.Reference);
    }
}
