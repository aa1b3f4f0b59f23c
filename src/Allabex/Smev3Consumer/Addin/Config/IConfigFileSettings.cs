/*
 * Read-only configuration flags for debugging and authentication, plus administrator credentials.
 */
namespace Allabex.Smev3Consumer.Addin.Config
{
    public interface IConfigFileSettings
    {
        bool DebugEnabled { get; }

        bool AuthenticationRequired { get; }

        Allabex.RemoteMessaging.CredentialInfo Administrator { get; }
    }
}
