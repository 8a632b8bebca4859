using System;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace MileZo.FileUpload;

/// <summary>
/// Filter that removes the form value providers on a resource to allows streaming of request bodies.
/// Apply this filter `[DisableFormValueModelBinding]` to controllers or actions for which you want to be able to stream
/// request bodies.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class DisableFormValueModelBindingAttribute : Attribute, IResourceFilter
{
    /// <summary>
    /// 开始执行资源
    /// </summary>
    /// <param name="context"></param>
    public void OnResourceExecuting(ResourceExecutingContext context)
    {
        // Resource filters run before model binding. Removing these factories stops MVC from
        // reading the form, which leaves the body for the action to stream.
        var formValueProviderFactory = context.ValueProviderFactories;

        formValueProviderFactory.RemoveType<FormValueProviderFactory>();
        formValueProviderFactory.RemoveType<FormFileValueProviderFactory>();
        formValueProviderFactory.RemoveType<JQueryFormValueProviderFactory>();
    }

    /// <summary>
    /// 已经完成资源执行
    /// </summary>
    /// <param name="context"></param>
    public void OnResourceExecuted(ResourceExecutedContext context)
    {
    }
}
