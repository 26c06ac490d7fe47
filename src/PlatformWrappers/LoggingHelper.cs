/*
 * Sorts an integer into coarse bands of five for log output.
 */
namespace Mobile4.PlatformWrappers
{
    public static class LoggingHelper
    {
		public static string Range5(this int value)
		{
			// Upper bounds are inclusive: 5 gives "0-5" and 6 gives "5-10"; negatives also give
			// "0-5".
			if (value <= 5)
			{
				return "0-5";
			}
			else if (value > 5 && value <= 10)
			{
				return "5-10";
			}
			else if (value > 10 && value <= 15)
			{
				return "10-15";
			}
			else
			{
				return ">15";
			}
		}
    }
}
