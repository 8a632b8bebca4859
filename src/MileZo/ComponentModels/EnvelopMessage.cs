using System.Diagnostics;
using System.Text.Json.Serialization;

namespace MileZo.ComponentModels
{
    /// <summary>
    /// The unified API reply: code, messages and the trace id of the current activity.
    /// </summary>
    public abstract class EnvelopMessage
    {
        protected EnvelopMessage(int code, string msg = null, string errMsg = null)
        {
            Code = code;
            Msg = msg;
            ErrMsg = errMsg;
            Tid = Activity.Current?.TraceId.ToString();
        }

        [JsonPropertyName("code")]
        public int Code { get; set; }

        [JsonPropertyName("msg")]
        public string Msg { get; set; }

        [JsonPropertyName("errMsg")]
        public string ErrMsg { get; set; }

        [JsonPropertyName("tid")]
        public string Tid { get; set; }
    }

    public class EnvelopMessage<T> : EnvelopMessage
    {
        public EnvelopMessage(T data) : base(StatusCodes.Status200OK)
        {
            Data = data;
        }

        public EnvelopMessage(int code) : base(code)
        {
        }

        public EnvelopMessage(int code, string msg, string errMsg) : base(code, msg, errMsg)
        {
        }

        public EnvelopMessage(int code, string msg, string errMsg, T data) : base(code, msg, errMsg)
        {
            Data = data;
        }

        [JsonPropertyName("data")]
        public T Data { get; set; }
    }
}
