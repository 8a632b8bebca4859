// Stand-in for the cloud STS client, which no registry here serves: AssumeRoleWithOIDC only. It
// issues temporary credentials on this machine once the provider ARN, role ARN and token are given.
using System.Security.Cryptography;
using AlibabaCloud.OpenApiClient.Models;
using AlibabaCloud.SDK.Sts20150401.Models;
using AlibabaCloud.TeaUtil.Models;
using Tea;

namespace AlibabaCloud.SDK.Sts20150401
{
    public class Client
    {
        /// <summary>
        /// The config is ignored here, unlike the SDK client, which takes its endpoint and
        /// credentials from it.
        /// </summary>
        public Client(Config config)
        {
        }

        public AssumeRoleWithOIDCResponse AssumeRoleWithOIDCWithOptions(AssumeRoleWithOIDCRequest request, RuntimeOptions runtime)
        {
            if (string.IsNullOrEmpty(request.OIDCProviderArn) || string.IsNullOrEmpty(request.RoleArn) || string.IsNullOrEmpty(request.OIDCToken))
            {
                throw new TeaException(new Dictionary<string, object>
                {
                    { "message", "The OIDC provider ARN, role ARN and OIDC token are required" },
                    { "Recommend", "Give the OIDC provider ARN, the role ARN and the OIDC token" }
                });
            }

            // The OIDC token is never verified and the credentials are random bytes with no
            // expiration, whereas the STS service checks the token against the provider and
            // returns expiring credentials.
            var body = new AssumeRoleWithOIDCResponseBody
            {
                Credentials = new AssumeRoleWithOIDCResponseBodyCredentials
                {
                    AccessKeyId = "STS." + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)),
                    AccessKeySecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)),
                    SecurityToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48))
                }
            };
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
