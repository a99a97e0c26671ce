/*
 * Helpers the online sources share for splitting CSV text into cells and summarising date-ordered
 * series.
 */
using System.Globalization;
using System.Linq;

namespace QuaneTo.Core.Online;

internal static class Series
{
    public static T? Last<T>(IReadOnlyList<T> s) where T : struct => s.Count > 0 ? s[^1] : null;

    public static double? Mean(IReadOnlyList<(DateTime At, double Value)> s, DateTime from, DateTime to)
    {
        var sum = 0.0; var n = 0;
        // Walks back from the newest entry and stops at the first at or before from, so the window
        // is (from, to] and the list must be in ascending date order.
        for (var i = s.Count - 1; i >= 0 && s[i].At > from; i--) if (s[i].At <= to) { sum += s[i].Value; n++; }
        return n > 0 ? sum / n : null;
    }

    public static string[]? Cells(string line)
    {
        line = line.Trim();
        return line.Length > 0 && char.IsDigit(line[0]) ? line.Split(',').Select(x => x.Trim()).ToArray() : null;
    }

    public static bool Num(string s, out double v) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    public static IEnumerable<string> Lines(string text) => text.Split('\n');

    public static string Day(DateTime d) => d.ToString("d MMM", CultureInfo.InvariantCulture);
}
