namespace Quantum.Framework.Credentials;

/// <summary>
/// Only Database and AliyunKms have a provider case in the factory.
/// </summary>
public enum KmsProviderEnum
{
    /// <summary>
    /// 数据库KMS
    /// </summary>
    Database,

    /// <summary>
    /// 阿里云KMS
    /// </summary>
    AliyunKms,

    /// <summary>
    /// Vault from HashiCorp
    /// <see cref="https://developer.hashicorp.com/vault/docs"/>
    /// </summary>
    VaultKms
}
