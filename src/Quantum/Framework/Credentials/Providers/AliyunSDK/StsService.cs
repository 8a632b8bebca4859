/*
 * Exchanges an OIDC token for temporary Alibaba Cloud credentials through STS AssumeRoleWithOIDC.
 * The provider ARN, role ARN and token file path come from environment variables. The token file
 * is read again on each call. Each call builds a fresh STS client and a random session name. It
 * returns the three credential parts for AliyunKmsProvider to build its KMS client. Failures are
 * logged to the console and rethrown.
 */
using AlibabaCloud.OpenApiClient.Models;
using AlibabaCloud.SDK.Sts20150401;
using AlibabaCloud.SDK.Sts20150401.Models;
using System;
using System.Collections.Generic;
using System.IO;
using Config = AlibabaCloud.OpenApiClient.Models.Config;

namespace Quantum.Framework.Credentials.Providers.AliyunSDK;

class StsService
{
    /// <summary>
    /// The config sets only the endpoint; the request itself carries the OIDC token.
    /// </summary>
    public static AlibabaCloud.SDK.Sts20150401.Client CreateClient()
    {
        // 工程代码建议使用更安全的无AK方式，凭据配置方式请参见：https://help.aliyun.com/document_detail/378661.html。
        Config config = new AlibabaCloud.OpenApiClient.Models.Config
        {
            // 访问的域名
            Endpoint = "sts.cn-hangzhou.aliyuncs.com"
        };
        return new AlibabaCloud.SDK.Sts20150401.Client(config);
    }

    public StsTokenInfo GetStsTokenInfo()
    {
        var client = CreateClient();
        // Built before the try block, so a missing token-file variable or an unreadable file
        // throws without being logged here.
        var assumeRoleWithOIDCRequest = new AssumeRoleWithOIDCRequest
        {
            OIDCProviderArn = Environment.GetEnvironmentVariable("ALIBABA_CLOUD_OIDC_PROVIDER_ARN"),
            RoleArn = Environment.GetEnvironmentVariable("ALIBABA_CLOUD_ROLE_ARN"),
            OIDCToken = File.ReadAllText(Environment.GetEnvironmentVariable("ALIBABA_CLOUD_OIDC_TOKEN_FILE")),
            RoleSessionName = Guid.NewGuid().ToString()
        };
        var runtime = new AlibabaCloud.TeaUtil.Models.RuntimeOptions();
        try
        {
            var assumeRoleWithOIDCResponse =
                client.AssumeRoleWithOIDCWithOptions(assumeRoleWithOIDCRequest, runtime);
            return new StsTokenInfo
            {
                SecurityToken = assumeRoleWithOIDCResponse.Body.Credentials.SecurityToken,
                AccessKeyId = assumeRoleWithOIDCResponse.Body.Credentials.AccessKeyId,
                AccessKeySecret = assumeRoleWithOIDCResponse.Body.Credentials.AccessKeySecret
            };
        }
        catch (Tea.TeaException error)
        {
            Console.WriteLine(error.Message);
            Console.WriteLine(error.Data["Recommend"]);
            AlibabaCloud.TeaUtil.Common.AssertAsString(error.Message);
            // Rethrows the SDK exception with its original stack.
            throw;
        }
        catch (Exception e)
        {
            // The wrapper is used only for logging; the original exception e is what gets
            // rethrown.
            Tea.TeaException error = new Tea.TeaException(new Dictionary<string, object>
            {
                { "message", e.Message }
            });
            Console.WriteLine(error.Message);
            Console.WriteLine(error.Data["Recommend"]);
            AlibabaCloud.TeaUtil.Common.AssertAsString(error.Message);
            throw;
        }
    }
}

/// <summary>
/// Carries the temporary credential triple from STS to the KMS client config.
/// </summary>
public class StsTokenInfo
{
    public string? SecurityToken { get; set; }
    public string? AccessKeyId { get; set; }
    public string? AccessKeySecret { get; set; }
}
