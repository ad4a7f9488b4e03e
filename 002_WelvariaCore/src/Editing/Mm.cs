using System.Globalization;

namespace Welvaria.Core.Editing;

/// <summary>
/// Millimetre parsing and formatting for the designer's dialogs (new label, etc.).
/// Invariant culture everywhere: "55.00" means millimetres, whatever the OS locale,
/// and "5.5,5" is rejected rather than misread.
/// </summary>
public static class Mm
{
    /// <summary>Parse decimal millimetres; false on anything that is not a number (a comma typed as the decimal separator is read as a point).</summary>
    public static bool TryParse(string text, out decimal value) =>
        decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Number,
            CultureInfo.InvariantCulture, out value);

    /// <summary>Format without trailing zeros ("55", not "55.00"), at most three decimals.</summary>
    public static string Format(decimal value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
