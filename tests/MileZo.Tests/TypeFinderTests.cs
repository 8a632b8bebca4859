/*
 * Checks DefaultTypeFinder with no pattern and with a pattern. Without one, it scans the
 * referenced assemblies but leaves out System and Microsoft ones, and by default returns only
 * concrete implementations. Passing false also returns abstract classes, and a pattern narrows the
 * scan to the matching assemblies.
 */
using MileZo.AspNet;
using MileZo.TypeFinders;
using MileZo.WebApp.Hosting;

namespace MileZo.Tests;

public class TypeFinderTests
{
    /// <summary>
    /// Abstract on purpose: the default query must skip it, while FindClassesOfType(false) must
    /// include it.
    /// </summary>
    public abstract class AbstractServiceRegister : IServiceRegister
    {
        public abstract void ConfigureServices(IServiceCollection services, AppBuildContext buildContext);
    }

    [Fact]
    public void Finds_the_classes_of_every_scanned_assembly_and_a_pattern_narrows_the_scan()
    {
        var finder = new DefaultTypeFinder(null);
        var names = finder.FindClassesOfType<IServiceRegister>().Select(x => x.FullName).ToList();
        Assert.Contains(typeof(AspNetServiceRegister).FullName, names);
        Assert.Contains("Quantum.Framework.Credentials.CredentialServiceRegister", names);
        Assert.Contains(typeof(StartupTests.FirstServiceRegister).FullName, names);
        Assert.DoesNotContain(typeof(AbstractServiceRegister).FullName, names);
        Assert.Contains(typeof(AbstractServiceRegister), finder.FindClassesOfType<IServiceRegister>(false));

        var assemblies = finder.GetAssemblies().Select(x => x.GetName().Name).ToList();
        Assert.Contains("AlibabaCloud", assemblies);
        Assert.DoesNotContain(assemblies, x => x.StartsWith("System") || x.StartsWith("Microsoft"));

        // With the pattern, exactly one register remains, so registers from every other assembly,
        // this one included, are left out.
        Assert.Equal(["Quantum.Framework.Credentials.CredentialServiceRegister"],
            new DefaultTypeFinder("^Quantum").FindClassesOfType<IServiceRegister>().Select(x => x.FullName));
    }
}
