// Stands in for Java.Security and Java.Security.Cert: X.509 certificates read from a stream.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Java.Security
{
    public class GeneralSecurityException : Java.Lang.Exception
    {
        public GeneralSecurityException()
        {
        }

        public GeneralSecurityException(string message) : base(message)
        {
        }
    }
}

namespace Java.Security.Cert
{
    public class CertificateException : Java.Security.GeneralSecurityException
    {
        public CertificateException(string message) : base(message)
        {
        }
    }

    public abstract class Certificate : Java.Lang.Object
    {
        public abstract byte[] GetEncoded();
    }

    public class X509Certificate : Certificate
    {
        public X509Certificate(X509Certificate2 certificate)
        {
            NetCertificate = certificate;
        }

        /// <summary>The same certificate as .NET holds it.</summary>
        public X509Certificate2 NetCertificate { get; }

        public override byte[] GetEncoded() => NetCertificate.RawData;
    }

    public class CertificateFactory : Java.Lang.Object
    {
        private CertificateFactory()
        {
        }

        public static CertificateFactory GetInstance(string type)
        {
            if (type != "X.509")
            {
                throw new CertificateException(type + " not found");
            }
            return new CertificateFactory();
        }

        public Certificate GenerateCertificate(Stream inStream)
        {
            var memory = new MemoryStream();
            // The whole stream is read to its end, whereas Java's generateCertificate reads one
            // certificate and can leave any following data in the stream.
            inStream.CopyTo(memory);
            try
            {
                return new X509Certificate(X509CertificateLoader.LoadCertificate(memory.ToArray()));
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                throw new CertificateException(e.Message);
            }
        }
    }
}
