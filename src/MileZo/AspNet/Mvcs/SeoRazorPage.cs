using Microsoft.AspNetCore.Mvc.Razor;

namespace MileZo.AspNet.Mvcs;

/// <summary>
/// Fixes the model type to object for pages with no typed model.
/// </summary>
public abstract class SeoRazorPage : SeoRazorPage<object>
{
}
