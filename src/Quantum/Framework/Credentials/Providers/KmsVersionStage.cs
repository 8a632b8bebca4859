/*
 * Secret version stages; AliyunKmsProvider sends the member name as the KMS version stage.
 */
namespace Quantum.Framework.Credentials.Providers;

public enum KmsVersionStage
{
    /// <summary>
    /// 默认情况下，如果获取密钥值时没有明确指定版本阶段，则表示获取PRIMARY对应的密钥值。
    /// 当密钥发生轮播后，PRIMARY阶段会切换为CURRENT阶段，因此您可以将PRIMARY视为CURRENT的别名。
    /// </summary>
    ACSCurrent,
    ACSPrevious
}
