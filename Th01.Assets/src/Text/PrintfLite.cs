using System.Globalization;
using System.Text.RegularExpressions;

namespace Th01.Assets.Text;

/// <summary>
/// The printf subset the game's strings need: <c>%s</c>, <c>%c</c>, and <c>%u</c>/<c>%lu</c>
/// with an optional width, padded on the left with spaces.
/// Culture-invariant by construction: nothing here uses the ambient culture.
/// </summary>
public static partial class PrintfLite
{
    /// <summary>
    /// Width is optional digits only; a spec with a precision or any other conversion does not
    /// match and stays in the output unchanged.
    /// </summary>
    [GeneratedRegex(@"%(\d*)(l?u|s|c)")]
    private static partial Regex Spec();

    /// <summary>Formats <paramref name="format"/>; slots without a matching argument are left verbatim.</summary>
    public static string Format(string format, params object[] args)
    {
        ArgumentNullException.ThrowIfNull(format);
        int next = 0;
        return Spec().Replace(format, m =>
        {
            // Surplus slots are returned as written, so "%u/%u" with one argument 5 gives "5/%u".
            if (next >= args.Length) return m.Value;
            // IFormattable values such as numbers are formatted invariantly, so no group or digit
            // separators depend on the system culture.
            string value = args[next++] is IFormattable f
                ? f.ToString(null, CultureInfo.InvariantCulture)
                : args[next - 1].ToString() ?? "";
            int width = m.Groups[1].Length > 0 ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
            // Width only pads %u and %lu: "%3u" with 7 gives "  7". A longer value is never cut,
            // and %s or %c ignore the width.
            return m.Groups[2].Value.EndsWith('u') ? value.PadLeft(width) : value;
        });
    }
}
