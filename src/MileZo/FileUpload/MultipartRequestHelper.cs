using Microsoft.Net.Http.Headers;

namespace MileZo.FileUpload;

public static class MultipartRequestHelper
{
    /// <summary>
    /// The unquoted boundary of a multipart content type.
    /// </summary>
    /// <exception cref="InvalidDataException">The boundary is missing or longer than lengthLimit.</exception>
    public static string GetBoundary(MediaTypeHeaderValue contentType, int lengthLimit)
    {
        var boundary = HeaderUtilities.RemoveQuotes(contentType.Boundary).Value;
        if (string.IsNullOrWhiteSpace(boundary))
        {
            throw new InvalidDataException("Missing content-type boundary.");
        }

        if (boundary.Length > lengthLimit)
        {
            throw new InvalidDataException($"Multipart boundary length limit {lengthLimit} exceeded.");
        }

        return boundary;
    }

    public static bool IsMultipartContentType(string contentType)
    {
        return !string.IsNullOrEmpty(contentType)
               && contentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A form field: form-data with no file name.
    /// </summary>
    public static bool HasFormDataContentDisposition(ContentDispositionHeaderValue contentDisposition)
    {
        return IsFormData(contentDisposition) && !HasFileName(contentDisposition);
    }

    /// <summary>
    /// A file: form-data with a file name.
    /// </summary>
    public static bool HasFileContentDisposition(ContentDispositionHeaderValue contentDisposition)
    {
        return IsFormData(contentDisposition) && HasFileName(contentDisposition);
    }

    private static bool IsFormData(ContentDispositionHeaderValue contentDisposition) =>
        contentDisposition != null && contentDisposition.DispositionType.Equals("form-data", StringComparison.OrdinalIgnoreCase);

    private static bool HasFileName(ContentDispositionHeaderValue contentDisposition) =>
        !string.IsNullOrEmpty(contentDisposition.FileName.Value) || !string.IsNullOrEmpty(contentDisposition.FileNameStar.Value);
}
