// Stand-in for the cloud KMS client, which no registry here serves: GetSecretValue only. It answers
// from a secrets file on this machine instead of the cloud; ALIBABA_CLOUD_KMS_SECRETS_FILE names
// the file, JSON of secret name → version stage → value.
using System.Text.Json;
using AlibabaCloud.OpenApiClient.Models;
using AlibabaCloud.SDK.Kms20160120.Models;
using Tea;

namespace AlibabaCloud.SDK.Kms20160120
{
    public class Client
    {
        public const string SecretsFileVariable = "ALIBABA_CLOUD_KMS_SECRETS_FILE";

        private readonly Config _config;

        public Client(Config config)
        {
            // Only the access key pair of the config is read. Endpoint and SecurityToken are kept
            // but unused, whereas the SDK client sends its request to the configured endpoint.
            _config = config;
        }

        public async Task<GetSecretValueResponse> GetSecretValueAsync(GetSecretValueRequest request)
        {
            if (string.IsNullOrEmpty(_config.AccessKeyId) || string.IsNullOrEmpty(_config.AccessKeySecret))
            {
                throw new TeaException(new Dictionary<string, object>
                {
                    { "message", "The config carries no access key" },
                    { "Recommend", "Give the access key id and secret, or temporary credentials" }
                });
            }

            var path = Environment.GetEnvironmentVariable(SecretsFileVariable);
            Dictionary<string, Dictionary<string, string>> secrets = null;
            if (File.Exists(path))
            {
                await using var stream = File.OpenRead(path);
                secrets = await JsonSerializer.DeserializeAsync<Dictionary<string, Dictionary<string, string>>>(stream);
            }

            if (secrets == null || !secrets.TryGetValue(request.SecretName, out var stages) || !stages.TryGetValue(request.VersionStage, out var value))
            {
                throw new TeaException(new Dictionary<string, object>
                {
                    { "message", $"Secret {request.SecretName} has no value at stage {request.VersionStage}" },
                    { "Recommend", $"Store the secret in the file that {SecretsFileVariable} names" }
                });
            }

            // Only SecretData is filled in. The SDK's response also carries headers, a status code
            // and further body fields such as the version id.
            return new GetSecretValueResponse { Body = new GetSecretValueResponseBody { SecretData = value } };
        }
    }
}

namespace AlibabaCloud.SDK.Kms20160120.Models
{
    public class GetSecretValueRequest
    {
        public string SecretName { get; set; }
        public string VersionStage { get; set; }
    }

    public class GetSecretValueResponse
    {
        public GetSecretValueResponseBody Body { get; set; }
    }

    public class GetSecretValueResponseBody
    {
        public string SecretData { get; set; }
    }
}
