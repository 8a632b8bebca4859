// Stand-in for the cloud SDK's request layer: the action and its parameters go as a form POST to
// https://{Endpoint}/ with the credentials of the Config, and the JSON answer is read back. The
// cloud's request signing is not rebuilt.
using System.Net.Http.Json;
using System.Text.Json;
using AlibabaCloud.OpenApiClient.Models;

namespace AlibabaCloud.OpenApiClient
{
    internal static class OpenApiCall
    {
        private static readonly HttpClient HttpClient = new HttpClient();

        public static async Task<T> CallAsync<T>(Config config, string action, Dictionary<string, string> parameters)
        {
            var form = new Dictionary<string, string>(parameters)
            {
                ["Action"] = action,
                ["AccessKeyId"] = config.AccessKeyId ?? string.Empty,
                ["AccessKeySecret"] = config.AccessKeySecret ?? string.Empty,
                ["SecurityToken"] = config.SecurityToken ?? string.Empty
            };
            try
            {
                using var response = await HttpClient.PostAsync($"https://{config.Endpoint}/", new FormUrlEncodedContent(form));
                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadFromJsonAsync<Dictionary<string, JsonElement>>();
                    throw new Tea.TeaException(new Dictionary<string, object>
                    {
                        { "message", error != null && error.TryGetValue("Message", out var message) ? message.ToString() : response.ReasonPhrase },
                        { "Recommend", error != null && error.TryGetValue("Recommend", out var recommend) ? recommend.ToString() : null }
                    });
                }

                return await response.Content.ReadFromJsonAsync<T>();
            }
            catch (HttpRequestException e)
            {
                throw new Tea.TeaException(new Dictionary<string, object> { { "message", e.Message } });
            }
        }
    }
}
