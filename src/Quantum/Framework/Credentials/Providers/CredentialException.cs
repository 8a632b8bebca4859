/*
 * Exception that AliyunKmsProvider throws when it cannot read a secret.
 */
namespace Quantum.Framework.Credentials.Providers;

public class CredentialException : Exception
{
    public CredentialException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
