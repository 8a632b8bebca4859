/*
 * Streams a multipart request body one section at a time. File sections go through
 * FileHelpers.ProcessStreamedFile and are kept as UploadedFileInfo byte arrays. Plain form fields
 * are gathered in a KeyValueAccumulator and then bound onto a new TModel. Every failure is first
 * recorded in the controller's ModelState and then thrown as a ModelValidateException, so a caller
 * gets either the full result or an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace MileZo.FileUpload;

public static class FileUploadHelper
{
    /// <summary>
    /// Binds the form fields onto a plain object that is then dropped, and returns only the file
    /// list.
    /// </summary>
    public static async Task<List<UploadedFileInfo>> ReadUploadFiles(this ControllerBase controller,
        FormOptions defaultFormOptions,
        string[] permittedExtensions,
        Func<string, long> getSizeLimitBaseFileExt = null)
    {
        return (await controller.ReadUploadFiles<object>(defaultFormOptions, permittedExtensions, getSizeLimitBaseFileExt)).Item2;
    }

    public static async Task<(TModel, List<UploadedFileInfo>)> ReadUploadFiles<TModel>(this ControllerBase controller,
        FormOptions defaultFormOptions,
        string[] permittedExtensions,
        Func<string, long> getSizeLimitBaseFileExt = null) where TModel : class, new()
    {
        // Without a callback, every extension gets the same limit: 1073741824 bytes, which is 1024
        // × 1024 × 1024 (1 GiB).
        getSizeLimitBaseFileExt ??= _ => 1073741824;
        var request = controller.Request;
        var modelState = controller.ModelState;
        // A request that is not multipart is rejected before any of the body is read.
        if (!MultipartRequestHelper.IsMultipartContentType(request.ContentType))
        {
            modelState.AddModelError("File",
                $"The request couldn't be processed (Error 1).");
            throw new AspNet.WebApis.Exceptions.ModelValidateException(modelState);
        }

        var formAccumulator = new KeyValueAccumulator();
        var fileStreamStore = new List<UploadedFileInfo>();

        var boundary = MultipartRequestHelper.GetBoundary(
            MediaTypeHeaderValue.Parse(request.ContentType),
            defaultFormOptions.MultipartBoundaryLengthLimit);
        var reader = new MultipartReader(boundary, request.Body);
        var section = await reader.ReadNextSectionAsync();

        while (section != null)
        {
            // A section whose Content-Disposition does not parse is skipped without error, as is
            // one that is neither a file nor form data.
            if (ContentDispositionHeaderValue.TryParse(
                    section.ContentDisposition, out var contentDisposition))
            {
                if (MultipartRequestHelper
                    .HasFileContentDisposition(contentDisposition))
                {
                    var fileNameForDisplay = contentDisposition.FileName.Value;
                    // The name is HTML-encoded for display, so "a<b>.txt" becomes
                    // "a&lt;b&gt;.txt".
                    var trustedFileNameForDisplay =
                        WebUtility.HtmlEncode(fileNameForDisplay);

                    var streamedFileContent = await FileHelpers
                        .ProcessStreamedFile(
                            section, contentDisposition, modelState,
                            permittedExtensions, getSizeLimitBaseFileExt);
                    fileStreamStore.Add(new UploadedFileInfo(trustedFileNameForDisplay, streamedFileContent));
                    // ProcessStreamedFile reports problems through modelState, and this check runs
                    // after each file, so the first bad file stops the read and no later section
                    // is consumed.
                    if (!modelState.IsValid)
                    {
                        throw new AspNet.WebApis.Exceptions.ModelValidateException(modelState);
                    }
                }
                else if (MultipartRequestHelper
                    .HasFormDataContentDisposition(contentDisposition))
                {
                    // The field name has its quotes removed and is trimmed, so a name of "\" title
                    // \"" binds as "title".
                    var key = HeaderUtilities.RemoveQuotes(contentDisposition.Name).Value.Trim();
                    var encoding = GetEncoding(section);

                    // A Content-Type without a charset falls back to UTF-8, so this stays a guard.
                    if (encoding == null)
                    {
                        modelState.AddModelError("File",
                            $"The request couldn't be processed (Error 2).");
                        throw new AspNet.WebApis.Exceptions.ModelValidateException(modelState);
                    }

                    // leaveOpen keeps section.Body undisposed when the reader is disposed; the
                    // MultipartReader then moves on to the next section.
                    using (var streamReader = new StreamReader(
                        section.Body,
                        encoding,
                        detectEncodingFromByteOrderMarks: true,
                        bufferSize: 1024,
                        leaveOpen: true))
                    {
                        var value = await streamReader.ReadToEndAsync();

                        // A field sent as the text "undefined", in any letter case, is stored as
                        // an empty string.
                        if (string.Equals(value, "undefined", StringComparison.OrdinalIgnoreCase))
                        {
                            value = string.Empty;
                        }

                        formAccumulator.Append(key, value);

                        // Every appended value is counted, including repeats of the same key, and
                        // the check comes after appending. With a ValueCountLimit of 3, a fourth
                        // value throws.
                        if (formAccumulator.ValueCount >
                            defaultFormOptions.ValueCountLimit)
                        {
                            modelState.AddModelError("File",
                                $"The request couldn't be processed (Error 3).");
                            throw new AspNet.WebApis.Exceptions.ModelValidateException(modelState);
                        }
                    }
                }
            }

            section = await reader.ReadNextSectionAsync();
        }

        var formData = new TModel();
        var formValueProvider = new FormValueProvider(
            BindingSource.Form,
            new FormCollection(formAccumulator.GetResults()),
            System.Globalization.CultureInfo.CurrentCulture);


        // The empty prefix binds field names straight onto TModel's properties.
        var bindingSuccessful = await controller.TryUpdateModelAsync(formData, string.Empty, formValueProvider);

        if (!bindingSuccessful)
        {
            modelState.AddModelError("File",
                $"The request couldn't be processed (Error 5).");
            throw new AspNet.WebApis.Exceptions.ModelValidateException(modelState);
        }

        return (formData, fileStreamStore);
    }

    /// <summary>
    /// Picks the charset used to read a form field. It returns UTF-8 when the section has no
    /// parseable Content-Type or declares utf-7; otherwise it returns the declared charset, falling
    /// back to UTF-8 when none is given.
    /// </summary>
    private static Encoding GetEncoding(MultipartSection section)
    {
        var hasMediaTypeHeader =
            MediaTypeHeaderValue.TryParse(section.ContentType, out var mediaType);

        // UTF-7 is insecure and should not be honored. UTF-8 will succeed in 
        // most cases.
        if (!hasMediaTypeHeader || string.Equals(mediaType.Encoding?.WebName, "utf-7",
                StringComparison.OrdinalIgnoreCase))
        {
            return Encoding.UTF8;
        }

        // A Content-Type without a charset also falls back to UTF-8.
        return mediaType.Encoding ?? Encoding.UTF8;
    }
}

/// <summary>
/// Holds one uploaded file entirely in memory, together with its HTML-encoded name.
/// </summary>
public class UploadedFileInfo
{
    public UploadedFileInfo(string trustedFileNameForDisplay, byte[] streamedFileContent)
    {
        OriginalFileName = trustedFileNameForDisplay;
        FileContent = streamedFileContent;
    }

    public string OriginalFileName { get; set; }

    public byte[] FileContent { get; set; }
}
