/*
 * A marker attribute with no members, allowed once per class or method.
 */
namespace MileZo.AspNet.WebApis.Filters;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public class IgnoreEnvelopAttribute : Attribute
{
}
