using Android.Content;

namespace Mobile4.Droid.Util
{
    /// <summary>
    /// Puts a scanned QR code's values into the extras of the login screen's intent, marked as
    /// coming from a QR code.
    /// </summary>
    public static class QrCodeDataSerializer
    {
        public static void Serialize(QrCodeData qrCodeData, Intent intent)
        {
            intent.PutExtra(Constants.Server_Url_Key, qrCodeData.ServerWebAddress);
            intent.PutExtra(Constants.Organization_Name_Key, qrCodeData.OrganizationName);
            intent.PutExtra(Constants.Username_Key, qrCodeData.Username);
            intent.PutExtra(Constants.Is_Qr_Code_Used_Key, true);
        }
    }
}
