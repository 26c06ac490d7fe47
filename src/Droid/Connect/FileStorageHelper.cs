/*
 * Keeps server certificates as files in the app's private storage, named by a string such as a
 * host name: SaveCertificate writes a certificate's encoded bytes, replacing any file of that
 * name, and LoadCertificate reads one back as an X.509 certificate. Both throw ArgumentException
 * on a null name; loading returns null when the file is missing or cannot be read.
 */
using System;
using System.IO;
using Android.Content;
using Java.Security;
using Java.Security.Cert;

namespace Mobile4.Droid.Connect
{
    public static class FileStorageHelper
    {
        public static Certificate LoadCertificate(this string filename)
        {
            if (filename == null) throw new ArgumentException();

            try
            {
                using (Stream stream = BaseActivity.CurrentActivity.OpenFileInput(filename))
                {
                    CertificateFactory cf = CertificateFactory.GetInstance("X.509");
                    Certificate cert = cf.GenerateCertificate(stream);
                    return cert;
                }
            }
            catch
            {
                return null;
            }
        }

        public static void SaveCertificate(this Certificate certificate, string filename)
        {
            if (filename == null || certificate == null) throw new ArgumentException();

            byte[] buffer = certificate.GetEncoded();
            using (Stream stream = BaseActivity.CurrentActivity.OpenFileOutput(filename, FileCreationMode.Private))
            {
                stream.Write(buffer, 0, buffer.Length);
            }
        }
    }
}
