/*
 * Default token factory that returns a new LoginToken on each request.
 */
namespace SbaServiceCore.AdminSettings
{
    public class LoginTokenFactory : ILoginTokenFactory
    {
        public ILoginToken GetLoginToken()
        {
            return new LoginToken();
        }
    }
}
