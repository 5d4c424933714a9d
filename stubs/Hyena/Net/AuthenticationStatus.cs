// Replacement for part of the Hyena library (Hyena.Net), written from its callers in src/
// (OAuthWebService.cs, AuthenticationStatusChangedArgs.cs, SessionImplementationBase.cs).

namespace Hyena.Net
{
    public enum AuthenticationStatus
    {
        NotAuthenticated,
        Authenticating,
        Authenticated
    }
}
