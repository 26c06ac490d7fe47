// Stand-in for the native HTTP handler's certificate errors (ModernHttpClient): raised by
// NativeMessageHandler when the server's certificate is not trusted.
using System;

namespace ModernHttpClient
{
    /// <summary>
    /// The certificate was not issued by a trusted authority (e.g. self-signed); it is carried so the
    /// user can be asked to trust it.
    /// </summary>
    public class CertificateAuthorityException : Exception
    {
        public CertificateAuthorityException(Java.Security.Cert.Certificate certificate, Exception innerException = null)
            : base("The server's certificate was not issued by a trusted authority.", innerException)
        {
            Certificate = certificate;
        }

        public Java.Security.Cert.Certificate Certificate { get; }
    }

    /// <summary>
    /// The certificate is not valid for this server for another reason (wrong name, missing).
    /// </summary>
    public class InvalidCertificateException : Exception
    {
        public InvalidCertificateException(Exception innerException = null)
            : base("The server's certificate is not valid.", innerException)
        {
        }
    }
}
