// Stand-in for the FastCloner package, which no registry here serves: the one member the
// framework calls (DeepCloneExtensions), handing the work on to the DeepCloner package.
using Force.DeepCloner;

namespace FastCloner
{
    public static class FastCloner
    {
        public static T DeepClone<T>(T source)
        {
            return source.DeepClone();
        }
    }
}
