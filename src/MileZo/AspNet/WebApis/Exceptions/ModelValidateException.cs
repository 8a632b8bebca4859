/*
 * Collects model-validation failures as key and error pairs on an ApiException with the
 * ModelValidateError code and a fixed hint; each constructor chains to the parameterless one, then
 * appends its errors, and Message joins them as "key: text" separated by commas.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace MileZo.AspNet.WebApis.Exceptions;

public class ModelErrorItem
{
    public Exception Exception { get; }
    public string ErrorMessage { get; }

    public ModelErrorItem()
    {
    }

    public ModelErrorItem(Exception exception, string errorMessage)
    {
        Exception = exception;
        ErrorMessage = errorMessage;
    }
}

/// <summary>
/// 验证错误
/// </summary>
public class ModelValidateException : ApiException
{
    public List<KeyValuePair<string, ModelErrorItem>> ValidateMessage { get; set; } = [];

    public ModelValidateException() : base(ApiStatusCode.ModelValidateError, "传入的参数错误", string.Empty)
    {
    }

    public ModelValidateException(string key, ModelErrorItem modelError) : this()
    {
        ValidateMessage.Add(new KeyValuePair<string, ModelErrorItem>(key, modelError));
    }

    public ModelValidateException(string key, string message) : this()
    {
        // With no exception attached, this text is the only detail Message can show.
        ValidateMessage.Add(new KeyValuePair<string, ModelErrorItem>(key, new ModelErrorItem(null, message)));
    }

    public ModelValidateException(ModelStateDictionary modelState) : this()
    {
        // Flattens the state into one pair per error, so key "Age" with two errors adds two pairs
        // that share the key.
        modelState.SelectMany(m => m.Value.Errors.Select(me =>
                new KeyValuePair<string, ModelErrorItem>(m.Key, new ModelErrorItem(me.Exception, me.ErrorMessage))))
            .ToList()
            .ForEach(x => { ValidateMessage.Add(x); });
    }

    /// <summary>
    /// Uses the exception's full message when ErrorMessage is null or empty, as it is for an error
    /// made from an exception.
    /// </summary>
    public override string Message =>
        "Model Validate Error, " +
        string.Join(",", ValidateMessage.Select(x => $"{x.Key}: {(x.Value.ErrorMessage.IsNullOrEmpty() ? x.Value.Exception.FullMessage() : x.Value.ErrorMessage)}"));
}
