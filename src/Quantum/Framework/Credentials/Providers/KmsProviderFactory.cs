/*
 * Picks the credential back end for the current scope from the IKmsProviderSetting resolved out of
 * the work context.
 */
using MileZo;
using MileZo.WorkContexts.Extensions;

namespace Quantum.Framework.Credentials.Providers;

public class KmsProviderFactory
{
    private readonly IWorkContextCore _workContext;

    public KmsProviderFactory(IWorkContextCore workContext)
    {
        _workContext = workContext;
    }

    public IKmsProvider CreateKmsProvider(string ttid)
    {
        var kmsProviderSetting = _workContext.Resolve<IKmsProviderSetting>();
        // A missing setting registration is reported as a general Exception rather than a
        // resolution error.
        if (kmsProviderSetting == null)
        {
            throw new Exception("IKmsProviderSetting接口未注册, 请检查当前子系统是否有引用该接口对应的Contract");
        }

        IKmsProvider kmsProvider = null;
        // Database maps to DatabaseKmsProvider and AliyunKms maps to AliyunKmsProvider. VaultKms
        // and any other value reach the default branch and throw ArgumentOutOfRangeException.
        switch (kmsProviderSetting.KmsProviderType)
        {
            case KmsProviderEnum.Database:
                kmsProvider = _workContext.Resolve<DatabaseKmsProvider>();
                break;
            case KmsProviderEnum.AliyunKms:
                kmsProvider = _workContext.Resolve<AliyunKmsProvider>();
                break;
            default:
                throw new ArgumentOutOfRangeException(
                    $"KmsProviderType:[{kmsProviderSetting.KmsProviderType}]暂不支持");
        }

        // Covers the case where Resolve returns null instead of throwing.
        if (kmsProvider == null)
        {
            throw new NullReferenceException(
                $"Created KmsProvider is null, current settings is {kmsProviderSetting.KmsProviderType}");
        }

        return kmsProvider;
    }
}
