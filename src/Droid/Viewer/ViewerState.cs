/*
 * Three viewer motion states; Idle is first, so it is the default value.
 */
namespace Mobile4.Droid.Viewer
{
    public enum ViewerState
    {
        Idle,
        Drag,
        Fling
    }
}
