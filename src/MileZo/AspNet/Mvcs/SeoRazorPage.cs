using Microsoft.AspNetCore.Mvc.Razor;

namespace MileZo.AspNet.Mvcs;

/// <summary>
/// Fixes the model type to object for pages with no typed model.
/// </summary>
public abstract class SeoRazorPage : SeoRazorPage<object>
{
}

/// <summary>
/// Base of the application's Razor pages with a typed model.
/// </summary>
public abstract class SeoRazorPage<TModel> : RazorPage<TModel>
{
}
