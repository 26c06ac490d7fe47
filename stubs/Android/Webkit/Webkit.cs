// Stands in for Android.Webkit. The files import the namespace but call none of its members; the one
// type here keeps the namespace present.
namespace Android.Webkit
{
    public sealed class MimeTypeMap : Java.Lang.Object
    {
        private MimeTypeMap()
        {
        }
    }
}
