// Stands in for Android.Nfc. A file imports the namespace but calls none of its members; the one type
// here keeps the namespace present.
namespace Android.Nfc
{
    public sealed class NfcAdapter : Java.Lang.Object
    {
        private NfcAdapter()
        {
        }
    }
}
