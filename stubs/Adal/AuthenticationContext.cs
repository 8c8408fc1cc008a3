// Stand-in for the Azure AD sign-in (ADAL 2.x's synchronous AcquireToken), which no registry serves
// and which can't be reached from here. It has only the members that the plug-in uses: no window,
// no network. A client id that is not a GUID is refused, as the service refuses an unknown app.
using System;

namespace Microsoft.IdentityModel.Clients.ActiveDirectory
{
    public class AdalException : Exception
    {
        public AdalException(string message) : base(message) { }
    }

    public class AuthenticationResult
    {
        public string AccessToken { get; private set; }
        public DateTimeOffset ExpiresOn { get; private set; }

        internal AuthenticationResult(string accessToken, DateTimeOffset expiresOn)
        {
            AccessToken = accessToken;
            ExpiresOn = expiresOn;
        }
    }

    public class AuthenticationContext
    {
        public AuthenticationContext(string authority, bool validateAuthority) { }

        public AuthenticationResult AcquireToken(string resource, string clientId, Uri redirectUri)
        {
            if (!Guid.TryParse(clientId, out _))
            {
                throw new AdalException($"Application '{clientId}' is not known to the directory.");
            }
            return new AuthenticationResult(Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow.AddHours(1));
        }
    }
}
