/*
 * Three stamp kinds: text, bitmap and stroke.
 */
namespace Mobile4.PlatformWrappers
{
    public enum StampTypes
    {
        TextStamp,
        BitmapStamp,
        StrokeStamp
    }
}
