/*
 * Supplies the provider type that KmsProviderFactory switches on.
 */
namespace Quantum.Framework.Credentials;

public interface IKmsProviderSetting
{
    bool IsUseLegacySetting { get; }
    KmsProviderEnum KmsProviderType { get; }
}
