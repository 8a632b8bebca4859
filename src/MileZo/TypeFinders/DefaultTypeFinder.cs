using System.Reflection;
using System.Text.RegularExpressions;

namespace MileZo.TypeFinders
{
    /// <summary>
    /// Scans the assemblies whose names match the pattern (all when it is null or empty); framework
    /// assemblies are never scanned.
    /// </summary>
    public class DefaultTypeFinder : ITypeFinder
    {
        private static readonly Regex FrameworkAssemblyPattern =
            new Regex(@"^(System|Microsoft|mscorlib|netstandard)(\.|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly string _assemblyScanPattern;

        public DefaultTypeFinder(string assemblyScanPattern)
        {
            _assemblyScanPattern = assemblyScanPattern;
        }

        public IList<Assembly> GetAssemblies(bool loadBinFolderAssemblies = true)
        {
            if (loadBinFolderAssemblies)
            {
                var loadedNames = AppDomain.CurrentDomain.GetAssemblies().Select(x => x.GetName().Name)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
                {
                    var name = Path.GetFileNameWithoutExtension(file);
                    if (loadedNames.Contains(name) || !IsScanned(name))
                    {
                        continue;
                    }

                    try
                    {
                        Assembly.Load(AssemblyName.GetAssemblyName(file));
                    }
                    catch (Exception)
                    {
                        // Not a loadable .NET assembly; it is left out of the scan.
                    }
                }
            }

            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(x => !x.IsDynamic && IsScanned(x.GetName().Name))
                .ToList();
        }

        public IEnumerable<Type> FindClassesOfType<T>(bool onlyConcreteClasses = true)
        {
            return GetAssemblies()
                .SelectMany(GetLoadableTypes)
                .Where(x => x.IsClass && x != typeof(T) && typeof(T).IsAssignableFrom(x) && !(onlyConcreteClasses && x.IsAbstract))
                .ToList();
        }

        private bool IsScanned(string assemblyName)
        {
            return !FrameworkAssemblyPattern.IsMatch(assemblyName)
                   && (string.IsNullOrEmpty(_assemblyScanPattern) || Regex.IsMatch(assemblyName, _assemblyScanPattern, RegexOptions.IgnoreCase));
        }

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(x => x != null);
            }
            catch (Exception)
            {
                return [];
            }
        }
    }
}
