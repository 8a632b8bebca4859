using System.Reflection;

namespace MileZo.TypeFinders
{
    /// <summary>
    /// Finds the application's assemblies and the classes in them.
    /// </summary>
    public interface ITypeFinder
    {
        /// <summary>
        /// The scanned assemblies; with loadBinFolderAssemblies, those in the application's folder
        /// are loaded first, so assemblies nothing has touched yet are found too.
        /// </summary>
        IList<Assembly> GetAssemblies(bool loadBinFolderAssemblies = true);

        /// <summary>
        /// Classes assignable to T, T itself left out; only the non-abstract ones unless told otherwise.
        /// </summary>
        IEnumerable<Type> FindClassesOfType<T>(bool onlyConcreteClasses = true);
    }
}
