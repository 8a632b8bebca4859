/*
 * Reads secrets from Alibaba Cloud KMS. Each secret is named by joining tenant, kind, environment
 * and key with hyphens. A new KMS client is built on every read. When both access-key environment
 * variables are set, it uses them with the public endpoint. Otherwise it gets temporary STS
 * credentials through StsService and uses the VPC endpoint. Read failures are written to the
 * console and rethrown as CredentialException, naming the secret and version stage.
 */
using MileZo;
using AlibabaCloud.OpenApiClient.Models;
using AlibabaCloud.SDK.Kms20160120;
using AlibabaCloud.SDK.Kms20160120.Models;
using Quantum.Framework.Credentials.Providers.AliyunSDK;
using Config = AlibabaCloud.OpenApiClient.Models.Config;

namespace Quantum.Framework.Credentials.Providers;

public class AliyunKmsProvider : IKmsProvider
{
    public AliyunKmsProvider()
    {
    }

    public static Client CreateClient()
    {
        Config config = null;
        var aliyunAccessKeyId = Environment.GetEnvironmentVariable("ALIBABA_CLOUD_ACCESS_KEY_ID");
        var aliyunAccessKeySecret = Environment.GetEnvironmentVariable("ALIBABA_CLOUD_ACCESS_KEY_SECRET");
        // Both values must be non-empty; if either is missing, the STS path is taken instead.
        if (aliyunAccessKeyId.IsNotNullOrEmpty() && aliyunAccessKeySecret.IsNotNullOrEmpty())
        {
            config = new Config
            {
                // 您的AccessKey ID。
                AccessKeyId = aliyunAccessKeyId,
                // 您的AccessKey Secret。
                AccessKeySecret = aliyunAccessKeySecret,
                // 访问的域名。
                Endpoint = "kms.cn-hangzhou.aliyuncs.com"
            };
        }
        else
        {
            // This makes an STS call on every credential read, since the client is not cached.
            var stsTokenInfo = new StsService().GetStsTokenInfo();
            config = new Config
            {
                // 您的AccessKey ID。
                AccessKeyId = stsTokenInfo.AccessKeyId,
                // 您的AccessKey Secret。
                AccessKeySecret = stsTokenInfo.AccessKeySecret,
                SecurityToken = stsTokenInfo.SecurityToken,
                // 访问的域名。
                Endpoint = "kms-vpc.cn-hangzhou.aliyuncs.com"
            };
        }

        return new Client(config);
    }

    public async Task<string> GetCredentialAsync(string ttid, string kind, string env, string key,
        KmsVersionStage versionStage)
    {
        // For example, ttid "t1", kind "inside", env "production" and key "db" give
        // "t1-inside-production-db".
        var secretName = string.Join("-", ttid, kind, env, key);
        var client = CreateClient();
        // The stage is sent as the enum member name, such as "ACSCurrent" or "ACSPrevious".
        var getSecretValueRequest = new GetSecretValueRequest { SecretName = secretName, VersionStage = versionStage.ToString() };
        var runtime = new AlibabaCloud.TeaUtil.Models.RuntimeOptions();
        try
        {
            var getSecretValueResponse = await client.GetSecretValueAsync(getSecretValueRequest);
            return getSecretValueResponse.Body.SecretData;
        }
        catch (Tea.TeaException error)
        {
            // Logs the SDK message and its "Recommend" data entry before wrapping.
            Console.WriteLine(error.Message);
            Console.WriteLine(error.Data["Recommend"]);
            AlibabaCloud.TeaUtil.Common.AssertAsString(error.Message);
            throw new CredentialException(
                $"Credential {secretName} Version:{versionStage.ToString()} Get from {nameof(AliyunKmsProvider)} fail as {error.Message}",
                error);
        }
        catch (Exception e)
        {
            // Non-SDK exceptions are wrapped in a TeaException built from their message. Both
            // branches then report the same way, and this wrapper becomes the
            // CredentialException's inner exception.
            Tea.TeaException error = new Tea.TeaException(new Dictionary<string, object>
            {
                { "message", e.Message }
            });
            Console.WriteLine(error.Message);
            Console.WriteLine(error.Data["Recommend"]);
            AlibabaCloud.TeaUtil.Common.AssertAsString(error.Message);
            throw new CredentialException(
                $"Credential {secretName} Version:{versionStage.ToString()} Get from {nameof(AliyunKmsProvider)} fail as {error.Message}",
                error);
        }
    }

    public Task SetCredentialAsync(string ttid, string kind, string env, string key, string value)
    {
        throw new NotImplementedException();
    }
}
