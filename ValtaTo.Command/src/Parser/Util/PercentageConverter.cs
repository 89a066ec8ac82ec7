/*
 * Scales an integer by a percentage and rounds to even, so 10 at 25 percent gives 2.
 */
namespace ValtaTo.Command.Parser.Util;

public static class PercentageConverter
{
    public static int From(int absoluteValue, float percentage)
    {
        return (int) Math.Round(absoluteValue * (percentage / 100));
    }
}
