// Replacement for part of the Hyena library (Hyena.Net.OAuth), written from its callers in src/
// (OAuthWebService.cs, SelbevioOAuth1Service.cs, SelbevioSecretService.cs).

namespace Hyena.Net.OAuth
{
    public enum AuthenticationMethod
    {
        None,
        OAuth1a_CallbackUrl,
        OAuth1a_OutOfBand,
        OAuth2_Password
    }
}
