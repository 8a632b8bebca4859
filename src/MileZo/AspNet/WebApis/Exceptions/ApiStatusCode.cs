using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace MileZo.AspNet.WebApis.Exceptions;

/// <summary>
/// API error codes; each value is also the HTTP status of the reply. Description is the debug
/// text, Display.Name the hint shown to the user.
/// </summary>
public enum ApiStatusCode
{
    [Description("Model validate error")]
    [Display(Name = "传入的参数错误")]
    ModelValidateError = 400,

    [Description("General error")]
    [Display(Name = "系统繁忙，请稍后重试")]
    GeneralError = 500,
}

public static class ApiStatusCodeExtensions
{
    public static string GetDescription<TEnum>(this TEnum value) where TEnum : struct =>
        GetField(value)?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();

    /// <summary>
    /// Display.Name of the value, else its description.
    /// </summary>
    public static string GetSuggestionHint<TEnum>(this TEnum value) where TEnum : struct =>
        GetField(value)?.GetCustomAttribute<DisplayAttribute>()?.Name ?? value.GetDescription();

    private static FieldInfo GetField<TEnum>(TEnum value) where TEnum : struct =>
        typeof(TEnum).GetField(value.ToString(), BindingFlags.Public | BindingFlags.Static);
}
