namespace MileZo
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Milliseconds since the Unix epoch; a local or unspecified value is taken as local time.
        /// </summary>
        public static long GetEpochMilliseconds(this DateTime dateTime) => new DateTimeOffset(dateTime).ToUnixTimeMilliseconds();
    }
}
