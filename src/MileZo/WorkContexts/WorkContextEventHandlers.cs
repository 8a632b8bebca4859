/*
 * Signatures for callbacks that receive a work context when it is created or disposed.
 */
namespace MileZo.WorkContexts
{
    public delegate void WorkContextCreatedEventHandler(IWorkContextCore workContext);

    public delegate void WorkContextDisposeEventHandler(IWorkContextCore workContext);
}
