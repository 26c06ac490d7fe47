/*
 * Five named colors; Black is first, so it is the default value.
 */
namespace Mobile4.PlatformWrappers
{
    public enum Colors
    {
        Black,
        Blue,
        Yellow,
        Green,
        Red
    }
}
