using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace MileZo.FileUpload;

public static class FileHelpers
{
    /// <summary>
    /// The bytes of one file section; an empty array, with a model error under "File", when the
    /// extension is missing or not permitted, the file is empty or it exceeds the size limit of its
    /// extension.
    /// </summary>
    public static async Task<byte[]> ProcessStreamedFile(MultipartSection section, ContentDispositionHeaderValue contentDisposition,
        ModelStateDictionary modelState, string[] permittedExtensions, Func<string, long> getSizeLimitBaseFileExt)
    {
        var fileName = contentDisposition.FileName.Value ?? contentDisposition.FileNameStar.Value;
        var extension = Path.GetExtension(HeaderUtilities.RemoveQuotes(fileName).Value ?? string.Empty).ToLowerInvariant();
        if (string.IsNullOrEmpty(extension) || !permittedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
        {
            modelState.AddModelError("File", "The file type isn't permitted or the file's extension is missing.");
            return [];
        }

        var sizeLimit = getSizeLimitBaseFileExt(extension);
        using var memoryStream = new MemoryStream();
        await section.Body.CopyToAsync(memoryStream);

        if (memoryStream.Length == 0)
        {
            modelState.AddModelError("File", "The file is empty.");
            return [];
        }

        if (memoryStream.Length > sizeLimit)
        {
            modelState.AddModelError("File", $"The file exceeds the size limit of {sizeLimit} bytes.");
            return [];
        }

        return memoryStream.ToArray();
    }
}
