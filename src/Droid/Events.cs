/*
 * Event names kept as static read-only strings, so senders and receivers share one spelling.
 */
namespace Mobile4.Droid
{
    public static class Events
    {
        public static readonly string LoginSuccessEvent = "Login";
        public static readonly string LoginAddCertificateEvent = "LoginAddCertificate";
        public static readonly string ConnectManually = "ConnectManually";
        public static readonly string ConnectWithQR = "ConnectWithQR";
    }
}
