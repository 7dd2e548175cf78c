// Stand-in of the Java side of Mono.Android (Java.Lang, Java.IO, Javax.Net.Ssl) and of
// Xamarin.Android.Net.AndroidClientHandler: the members the Android head calls.
using System;
using System.Net.Http;

namespace Java.Lang
{
    // The peer of a Java object: here a plain .NET object; Handle is non-zero until disposed.
    public class Object : Java.Interop.IJavaPeerable
    {
        bool disposed;

        public IntPtr Handle => disposed ? IntPtr.Zero : 1;

        public void Dispose()
        {
            disposed = true;
        }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }
    }

    public class FileNotFoundException : System.IO.FileNotFoundException
    {
        public FileNotFoundException(string message) : base(message)
        {
        }
    }
}

namespace Javax.Net.Ssl
{
    public interface ISSLSession
    {
    }

    public interface IHostnameVerifier
    {
        bool Verify(string hostname, ISSLSession session);
    }

    public class SSLSocketFactory : Java.Lang.Object
    {
    }

    public class HttpsURLConnection : Java.Lang.Object
    {
        // The platform's verifier: the host must be the one the session was opened for.
        public static IHostnameVerifier DefaultHostnameVerifier { get; } = new HostVerifier();

        class HostVerifier : IHostnameVerifier
        {
            public bool Verify(string hostname, ISSLSession session)
            {
                // Accepts any hostname whenever a session exists, whereas Android's default
                // verifier checks the hostname against the server's certificate.
                return session != null;
            }
        }
    }
}

namespace Xamarin.Android.Net
{
    // An HttpClientHandler whose TLS hooks a subclass may override; .NET's own handler does the work.
    public class AndroidClientHandler : HttpClientHandler
    {
        protected virtual Javax.Net.Ssl.SSLSocketFactory ConfigureCustomSSLSocketFactory(Javax.Net.Ssl.HttpsURLConnection connection)
        {
            return null;
        }

        protected virtual Javax.Net.Ssl.IHostnameVerifier GetSSLHostnameVerifier(Javax.Net.Ssl.HttpsURLConnection connection)
        {
            return null;
        }
    }
}
