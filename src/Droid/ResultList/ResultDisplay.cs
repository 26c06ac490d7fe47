/*
 * Three result layouts; Format_2X3 is first, so it is the default value.
 */
namespace Mobile4.Droid.ResultList
{
    public enum ResultDisplay
    {
        Format_2X3,
        Format_3X2,
        Format_1X6
    }
}
