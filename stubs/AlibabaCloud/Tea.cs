// Stand-in for the cloud SDK's Tea runtime and TeaUtil helpers, which no registry here serves:
// only the members that AliyunKmsProvider and StsService call.
namespace Tea
{
    /// <summary>
    /// An error of a cloud call; every entry of the map lands in Data, "message" is the message.
    /// </summary>
    public class TeaException : Exception
    {
        public TeaException(Dictionary<string, object> map)
            : base(map.TryGetValue("message", out var message) ? message?.ToString() : null)
        {
            foreach (var entry in map)
            {
                Data[entry.Key] = entry.Value;
            }
        }
    }
}

namespace AlibabaCloud.TeaUtil
{
    public static class Common
    {
        public static string AssertAsString(object value)
        {
            return value as string ?? throw new ArgumentException("The value is not a string");
        }
    }
}

namespace AlibabaCloud.TeaUtil.Models
{
    public class RuntimeOptions
    {
    }
}

namespace AlibabaCloud.OpenApiClient.Models
{
    public class Config
    {
        public string AccessKeyId { get; set; }
        public string AccessKeySecret { get; set; }
        public string SecurityToken { get; set; }
        public string Endpoint { get; set; }
    }
}
