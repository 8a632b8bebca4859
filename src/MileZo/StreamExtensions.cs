using System.Text;
using Newtonsoft.Json;

namespace MileZo
{
    public static class StreamExtensions
    {
        /// <summary>
        /// Writes the object to the stream as UTF-8 JSON.
        /// </summary>
        public static async Task WriteContent(this Stream stream, object content, JsonSerializerSettings settings)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(content, settings));
            await stream.WriteAsync(bytes, 0, bytes.Length);
        }
    }
}
