namespace MileZo
{
    /// <summary>
    /// Marks a type that lives for one service scope.
    /// </summary>
    public interface IScoped
    {
    }
}
