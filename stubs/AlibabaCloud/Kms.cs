// Stand-in for the cloud KMS client (see OpenApiCall.cs): GetSecretValue only.
using AlibabaCloud.OpenApiClient;
using AlibabaCloud.OpenApiClient.Models;
using AlibabaCloud.SDK.Kms20160120.Models;

namespace AlibabaCloud.SDK.Kms20160120
{
    public class Client
    {
        private readonly Config _config;

        public Client(Config config)
        {
            _config = config;
        }

        public async Task<GetSecretValueResponse> GetSecretValueAsync(GetSecretValueRequest request)
        {
            var body = await OpenApiCall.CallAsync<GetSecretValueResponseBody>(_config, "GetSecretValue",
                new Dictionary<string, string> { ["SecretName"] = request.SecretName, ["VersionStage"] = request.VersionStage });
            return new GetSecretValueResponse { Body = body };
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
