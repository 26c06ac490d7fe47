/*
 * Internal kinds of data that a viewer bottom sheet can list.
 */
namespace Mobile4.Droid.Viewer
{
    enum BottomSheetData
    {
        Decisions,
        Stamps,
        StoreDialogs,
        Share
    }
}
