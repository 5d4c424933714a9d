// Replacement for part of the Hyena library (Hyena.Net.OAuth), written from its callers in src/
// (OAuthWebService.cs).

using System;

namespace Hyena.Net.OAuth
{
    public interface IOAuthCredentials
    {
        string ClientId { get; }
        string ClientSecret { get; }

        // The page where the user grants access (OAuth 1.0a, known after PrepareAuthorization)
        Uri CallbackUri { get; }
        string CallbackVerifier { get; set; }

        bool IsAuthorized { get; }

        // Adds the Authorization header; may be called more than once for one request
        void AuthorizeHttpRequestState (HttpRequestState requestState);

        // Reads the answer of the request-token request (OAuth 1.0a)
        void PrepareAuthorization (HttpRequestState response);

        // Reads the answer of the access-token request; IsAuthorized tells whether it succeeded
        void FinishAuthorization (HttpRequestState response);

        void ResetAuthorization ();
    }
}
