namespace MileZo.Sessions
{
    /// <summary>
    /// Request-scoped session read from the current HttpContext.
    /// </summary>
    public class HttpRequestSession : IRequestSession
    {
        private readonly HttpContext _httpContext;

        public HttpRequestSession(IHttpContextAccessor httpContextAccessor)
        {
            _httpContext = httpContextAccessor.HttpContext;
        }

        public string ClientIp =>
            FirstHeaderValue("X-Forwarded-For") ?? UpstreamIp;

        public string UpstreamIp => _httpContext?.Connection.RemoteIpAddress?.ToString();

        public string Scheme =>
            FirstHeaderValue("X-Forwarded-Proto") ?? _httpContext?.Request.Scheme;

        public string HostWithScheme => $"{Scheme}://{_httpContext?.Request.Host}";

        private string FirstHeaderValue(string headerName)
        {
            var value = _httpContext?.Request.Headers[headerName].ToString();
            return value.IsNullOrWhitespace() ? null : value.Split(',')[0].Trim();
        }
    }
}
