// Stand-in for the cloud STS client (see OpenApiCall.cs): AssumeRoleWithOIDC only.
using AlibabaCloud.OpenApiClient;
using AlibabaCloud.OpenApiClient.Models;
using AlibabaCloud.SDK.Sts20150401.Models;
using AlibabaCloud.TeaUtil.Models;

namespace AlibabaCloud.SDK.Sts20150401
{
    public class Client
    {
        private readonly Config _config;

        public Client(Config config)
        {
            _config = config;
        }

        public AssumeRoleWithOIDCResponse AssumeRoleWithOIDCWithOptions(AssumeRoleWithOIDCRequest request, RuntimeOptions runtime)
        {
            var body = OpenApiCall.CallAsync<AssumeRoleWithOIDCResponseBody>(_config, "AssumeRoleWithOIDC", new Dictionary<string, string>
            {
                ["OIDCProviderArn"] = request.OIDCProviderArn,
                ["RoleArn"] = request.RoleArn,
                ["OIDCToken"] = request.OIDCToken,
                ["RoleSessionName"] = request.RoleSessionName
            }).GetAwaiter().GetResult();
            return new AssumeRoleWithOIDCResponse { Body = body };
        }
    }
}

namespace AlibabaCloud.SDK.Sts20150401.Models
{
    public class AssumeRoleWithOIDCRequest
    {
        public string OIDCProviderArn { get; set; }
        public string RoleArn { get; set; }
        public string OIDCToken { get; set; }
        public string RoleSessionName { get; set; }
    }

    public class AssumeRoleWithOIDCResponse
    {
        public AssumeRoleWithOIDCResponseBody Body { get; set; }
    }

    public class AssumeRoleWithOIDCResponseBody
    {
        public AssumeRoleWithOIDCResponseBodyCredentials Credentials { get; set; }
    }

    public class AssumeRoleWithOIDCResponseBodyCredentials
    {
        public string SecurityToken { get; set; }
        public string AccessKeyId { get; set; }
        public string AccessKeySecret { get; set; }
    }
}
