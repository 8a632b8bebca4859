namespace MileZo.Sessions
{
    /// <summary>
    /// Who sent the current request and how, as seen through any proxy in front.
    /// </summary>
    public interface IRequestSession
    {
        /// <summary>
        /// The first address of X-Forwarded-For, else the connection's remote address.
        /// </summary>
        string ClientIp { get; }

        /// <summary>
        /// The remote address of the connection, the last hop before this server.
        /// </summary>
        string UpstreamIp { get; }

        /// <summary>
        /// X-Forwarded-Proto, else the request's scheme.
        /// </summary>
        string Scheme { get; }

        string HostWithScheme { get; }
    }
}
