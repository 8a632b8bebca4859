/*
 * A marker on a controller or action that makes ExceptionHandlerFilter skip its model-state check.
 */
namespace MileZo.AspNet.WebApis.Filters;

public class IgnoreModelValidateAttribute : Attribute
{
}
