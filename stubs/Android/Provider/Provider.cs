// Stands in for Android.Provider. The files import the namespace but call none of its members; the one
// type here keeps the namespace present.
namespace Android.Provider
{
    public static class OpenableColumns
    {
        public const string DisplayName = "_display_name";
        public const string Size = "_size";
    }
}
