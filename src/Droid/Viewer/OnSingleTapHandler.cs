/*
 * Viewer tap callbacks: a single tap passes no arguments, while a double tap passes an index.
 */
namespace Mobile4.Droid.Viewer
{
    public delegate void OnSingleTap();
    public delegate void OnDoubleTabHandler(int index);
}
