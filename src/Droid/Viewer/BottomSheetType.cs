/*
 * Internal choice of whether a bottom sheet shows a menu or data.
 */
namespace Mobile4.Droid.Viewer
{
    enum BottomSheetType
    {
        Menu,
        Data
    }
}
