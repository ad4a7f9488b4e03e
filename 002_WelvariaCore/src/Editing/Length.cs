using System.Globalization;
using System.Text.RegularExpressions;

namespace Welvaria.Core.Editing;

/// <summary>
/// The unit-aware face of <see cref="Mm"/>: designs are stored in exact millimetres, and a
/// regional client displays and accepts them in inch. Conversion happens only here, at the
/// edit boundary.
///
/// Display decimals in inch are millimetre decimals plus one (2 mm → 3 inch decimals), since
/// an inch is the larger unit.
/// </summary>
public static partial class Length
{
    /// <summary>
    /// The inch is exactly 25.4 mm. As a decimal the conversions avoid binary round-off.
    /// </summary>
    public const decimal MmPerInch = 25.4m;

    /// <summary>The unit's symbol: mm or in.</summary>
    public static string Symbol(LengthUnit unit) =>
        unit == LengthUnit.Inch ? "in" : "mm";

    /// <summary>Format a millimetre value in the unit — no symbol, invariant culture.</summary>
    public static string Format(decimal mm, LengthUnit unit, int mmDecimals = 2)
    {
        decimal value;
        int decimals;
        if (unit == LengthUnit.Inch)
        {
            // With the default 2 mm decimals, 55 mm → 2.16535… in, shown as "2.165".
            value = mm / MmPerInch;
            decimals = mmDecimals + 1;
        }
        else
        {
            value = mm;
            decimals = mmDecimals;
        }
        // "#" placeholders drop trailing zeros: 50.8 mm in inch shows "2", not "2.000".
        return Math.Round(value, decimals).ToString(
            "0." + new string('#', decimals), CultureInfo.InvariantCulture);
    }

    /// <summary>Format with the unit's symbol appended.</summary>
    public static string FormatWithUnit(decimal mm, LengthUnit unit, int mmDecimals = 2) =>
        Format(mm, unit, mmDecimals) + " " + Symbol(unit);

    /// <summary>Format two edges as one size stat in the unit, symbol once at the end.</summary>
    public static string FormatSize(decimal widthMm, decimal heightMm, LengthUnit unit) =>
        $"{Format(widthMm, unit)} × {Format(heightMm, unit)} {Symbol(unit)}";

    /// <summary>
    /// Parse a typed length into millimetres. A unit suffix on the text wins (33 mm, 3 cm,
    /// 2 in, 2" = inch). Bare numbers are read in the <paramref name="unit"/>; an unknown
    /// suffix fails rather than guessing. Invariant culture; a comma decimal separator is
    /// read as a point.
    /// </summary>
    public static bool TryParse(string text, LengthUnit unit, out decimal mm)
    {
        mm = default;

        // Accepts one optional minus sign, forms like "12", "12." or ".5", and only the listed
        // suffixes. Anything else fails the match.
        var m = Typed().Match(text);
        if (!m.Success) return false;
        if (!decimal.TryParse(m.Groups["number"].Value.Replace(',', '.'),
                NumberStyles.Number, CultureInfo.InvariantCulture, out var number)) return false;

        // The suffix is lower-cased so "MM" or "In" work. No suffix gives an empty string and
        // falls to the last arm.
        mm = m.Groups["unit"].Value.ToLowerInvariant() switch
        {
            "mm" => number,
            "cm" => number * 10,
            "in" or "inch" or "inches" or "\"" => number * MmPerInch,
            _ => unit == LengthUnit.Inch ? number * MmPerInch : number, // bare number = the unit
        };
        // Four decimals keep inch input near exact: 1 in → 25.4, 0.0001 in → 0.0025.
        mm = Math.Round(mm, 4);
        return true;
    }

    /// <summary>
    /// The UI's length unit for a region: millimetres where the region is metric, inches
    /// otherwise.
    /// </summary>
    public static LengthUnit ForRegion(bool isMetric) =>
        isMetric ? LengthUnit.Millimetre : LengthUnit.Inch;

    [GeneratedRegex(@"^\s*(?<number>-?\d+(?:[.,]\d*)?|-?[.,]\d+)\s*(?<unit>mm|cm|inches|inch|in|"")?\s*$",
        RegexOptions.IgnoreCase)]
    private static partial Regex Typed();
}
