/*
 * Abstracts how login tokens are obtained, so callers need no concrete type.
 */
namespace SbaServiceCore.AdminSettings
{
    public interface ILoginTokenFactory
    {
        ILoginToken GetLoginToken();
    }
}
