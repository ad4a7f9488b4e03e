using System.Globalization;

namespace Welvaria.Core.Labels;

/// <summary>
/// Text colour — how it is stored, and what a thermal printer can do with it.
///
/// Colour is kept as "#RRGGBB". Only black and white exist on a thermal printer — there is one
/// ink, or none — so any other colour prints as whichever of the two it is closer to.
/// </summary>
public static class TextColor
{
    public const string Black = "#000000";
    public const string White = "#FFFFFF";

    /// <summary>The colours offered to pick from.</summary>
    public static readonly IReadOnlyList<(string Name, string Hex)> Presets =
    [
        (Name: "Black", Hex: Black),
        (Name: "White", Hex: White),
        (Name: "Red", Hex: "#D32F2F"),
        (Name: "Blue", Hex: "#1565C0"),
        (Name: "Green", Hex: "#2E7D32"),
        (Name: "Orange", Hex: "#EF6C00"),
        (Name: "Purple", Hex: "#6A1B9A"),
        (Name: "Grey", Hex: "#757575")
    ];

    /// <summary>"#RRGGBB" as its three bytes, or null where the text isn't one.</summary>
    public static (byte R, byte G, byte B)? Parse(string? hex)
    {
        // Exactly seven characters are required, so a short "#RGB" must go through Normalize
        // first.
        if (hex is not { Length: 7 } ||
            hex[0] != '#' ||
            !int.TryParse(hex.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var packed))
            return null;

        // Each cast keeps the low eight bits, so 0xD32F2F gives 211, 47, 47.
        return ((byte)(packed >> 16), (byte)(packed >> 8), (byte)packed);
    }

    /// <summary>
    /// "#RRGGBB" for the text as written — a short "#RGB" accepted, the "#" added where it is
    /// missing — or null where it isn't one. Upper-cased.
    /// </summary>
    public static string? Normalize(string? text)
    {
        var hex = text?.Trim() ?? "";

        // The "#" is added before the length test, so "F00" and "#F00" both expand.
        if (!hex.StartsWith('#'))
            hex = "#" + hex;

        // For example, "#F00" becomes "#FF0000".
        if (hex.Length == 4)
            hex = $"#{hex[1]}{hex[1]}{hex[2]}{hex[2]}{hex[3]}{hex[3]}";

        // Upper-casing lets "#ffffff" match the ordinal comparisons with Black and White.
        return Parse(hex) is null ? null : hex.ToUpperInvariant();
    }

    /// <summary>
    /// Whether this colour prints as white on a thermal printer (true) or as black (false), by its
    /// perceived brightness. A text that isn't a colour prints as black.
    /// </summary>
    public static bool PrintsWhiteOnThermal(string hex) =>
        Parse(hex) is (var red, var green, var blue) &&
        (0.299 * red + 0.587 * green + 0.114 * blue) > 160;

    /// <summary>
    /// The warning owed where a text's colour isn't black or white — a thermal printer has one
    /// ink or none, so the colour prints as black or white — or null where there is nothing
    /// to say. <paramref name="language"/> names the printers in the warning.
    /// </summary>
    public static string? ThermalWarning(TextObject text, string language)
    {
        // A missing or unreadable colour counts as black and draws no warning.
        var hex = Normalize(text.Color) ?? Black;

        if (hex == Black || hex == White)
            return null;

        // A perceived brightness above 160 prints white. Orange #EF6C00 gives about 135, so it
        // prints black.
        var becomes = PrintsWhiteOnThermal(hex) ? "white" : "black";

        return $"Text '{text.Name ?? text.Id}' is coloured {hex}; {language} printers have one ink, so it prints {becomes}.";
    }
}
