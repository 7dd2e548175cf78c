/*
 * Wraps Android's HTTP client handler so that hostname checks go through a separate verifier
 * object. That verifier passes each check straight to the platform's default HttpsURLConnection
 * hostname verifier, and the socket factory hook returns the base result unchanged.
 */
using System;
using Javax.Net.Ssl;
using Xamarin.Android.Net;

namespace Brinovo.Droid
{
    #region "HTTP"

    class IgnoreSSLClientHandler : AndroidClientHandler
    {
        [Obsolete]
        protected override SSLSocketFactory ConfigureCustomSSLSocketFactory(HttpsURLConnection connection)
        {
            return base.ConfigureCustomSSLSocketFactory(connection);
        }

        protected override IHostnameVerifier GetSSLHostnameVerifier(HttpsURLConnection connection)
        {
            return new IgnoreSSLHostnameVerifier();
        }
    }

    class IgnoreSSLHostnameVerifier
        : Java.Lang.Object
        , IHostnameVerifier
    {
        public bool Verify(string hostname, ISSLSession session)
        {
            return HttpsURLConnection.DefaultHostnameVerifier.Verify(hostname, session);
        }
    }

    #endregion
}
