/*
 * Builds the offline list of print formats. A unit is picked from the setting or from the current
 * region. Each size then comes from the inch table or from the metric default list, and each
 * becomes a portrait format with a reduced aspect ratio and a group name. Nearest matches a size's
 * short-to-long ratio against the Ratios table and supplies both the group and the ratio text for
 * fractional sizes.
 */
using System.Globalization;
using lorrira.Mosaic.UI.AvaloniaApp.ViewModels;
using lorrira.Utils.Localization;

namespace lorrira.Mosaic.UI.AvaloniaApp.Backend;

public static class BuiltInPrintFormats
{
    public static PrintFormatsData ForRegion(string setting)
    {
        // "inch" and "cm" force the unit; any other value, including empty, follows whether the
        // current region is metric.
        bool imperial = setting switch
        {
            "inch" => true,
            "cm" => false,
            _ => !RegionInfo.CurrentRegion.IsMetric
        };

        PrintFormatsData data = new() { Unit = imperial ? "inch" : "cm" };

        // Metric sizes are widened to double so both branches give the same tuple type.
        IEnumerable<(double w, double h)> sizes = imperial ? Imperial : PrintSizes.GetDefaultList().Select(p => ((double)p.Width, (double)p.Height));
        // Min/Max store every format as portrait, so (10, 8) becomes Width 8 and Height 10.
        foreach ((double w, double h) in sizes)
            data.Formats.Add(new PrintFormatDto
            {
                Width = Math.Min(w, h),
                Height = Math.Max(w, h),
                Unit = data.Unit,
                AspectRatio = ExactRatio(Math.Min(w, h), Math.Max(w, h)),
                Group = Nearest(w, h).group
            });

        return data;
    }

    /// <summary>Group name for a single size - used after the user typed their own values.</summary>
    public static string? GroupOf(double width, double height) => Nearest(width, height).group;

    // Common imperial print sizes in inches.
    private static readonly (double w, double h)[] Imperial =
    [
        (8, 10), (11, 14), (12, 16), (12, 18), (16, 20), (18, 24), (20, 30), (24, 36), (30, 40), (36, 48), (40, 60),
        (12, 12), (16, 16), (20, 20), (24, 24), (30, 30), (36, 36)
    ];

    /// <summary>
    /// Short/long side pairs; a size gets the group of the row whose ratio is closest to its own.
    /// </summary>
    private static readonly (int w, int h, string group)[] Ratios =
    [
        (1, 1, "quadratic"), (2, 3, "wide"), (3, 4, "normal"), (5, 7, "normal"), (1, 2, "extrawide"), (9, 16, "extrawide")
    ];

    // Fractional sizes (10.5) would produce an unwieldy ratio -
    // fall back to the closest named one there.
    private static string ExactRatio(double width, double height)
    {
        // For example, 10.5 x 15 has ratio 0.7, and the nearest row is 5:7 (0.714), so the result
        // is "5:7".
        if (width % 1 != 0 || height % 1 != 0)
        {
            (int w, int h, _) = Nearest(width, height);
            return $"{w}:{h}";
        }

        int iw = (int)width;
        int ih = (int)height;
        // For example, 8 x 10 has a Gcd of 2, which gives "4:5".
        int g = Gcd(iw, ih);
        return $"{iw / g}:{ih / g}";
    }

    /// <summary>
    /// Euclid: Gcd(8,10) → Gcd(10,8) → Gcd(8,2) → Gcd(2,0) = 2.
    /// </summary>
    private static int Gcd(int a, int b) => b == 0 ? a : Gcd(b, a % b);

    private static (int w, int h, string group) Nearest(double width, double height)
    {
        double ratio = Math.Min(width, height) / Math.Max(width, height);
        // When distances are equal, OrderBy keeps table order, so the earlier row wins; 8 x 10
        // (0.8) is closer to 3:4 than to 5:7, so its group is "normal".
        return Ratios.OrderBy(r => Math.Abs(r.w / (double)r.h - ratio)).First();
    }
}
