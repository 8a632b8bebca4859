/*
 * Content-type header values as constants; the plain JSON and form values carry no charset, while
 * the HTML, plain text and other JSON values specify UTF-8.
 */
namespace MileZo
{
    public static class ContentTypes
    {
        public const string JSON_CONTENT_TYPE = "application/json";
        public const string HTML_CONTENT_TYPE = "text/html; charset=utf-8";
        public const string JSON_WITH_UTF_8_CONTENT = "application/json; charset=utf-8";
        public const string FORM_WITH_UTF_8_CONTENT = "application/x-www-form-urlencoded";
        public const string PLAINTEXT_CONTENT_TYPE = "text/plain; charset=utf-8";
    }
}
