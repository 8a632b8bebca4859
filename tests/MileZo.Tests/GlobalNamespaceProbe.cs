/// <summary>
/// A concrete class in the global namespace, so its Type.Namespace is null.
/// </summary>
public class GlobalNamespaceProbe
{
}
