using Welvaria.Core.Labels;

namespace Welvaria.Core.Printing;

/// <summary>
/// The size and text a text object prints at, by its <see cref="TextOverflow"/>. The printouts and
/// the designer's canvas use the same fit, so both show the same.
/// </summary>
public static class TextFit
{
    /// <summary>Text is never shrunk below this size, nor past its own size when that is smaller.</summary>
    public const decimal SmallestPoints = 4m;

    /// <summary>ShrinkToFit lowers the size by this much at a time.</summary>
    private const decimal Step = 0.5m;

    /// <summary>
    /// Lines are laid out in hundredths of a millimetre, fine enough that the fit does not hang on
    /// the printer's resolution.
    /// </summary>
    private const decimal UnitsPerMm = 100m;

    /// <summary>
    /// Wrap keeps the size and the text, to be wrapped in the box. ShrinkToFit lowers the size until
    /// the wrapped text fits the box. Clip keeps the size and drops the lines below the box and the
    /// end of a line wider than it; at least one line is kept.
    /// </summary>
    public static (decimal Points, string Value) Fit(TextObject text, string value)
    {
        var points = text.Font.SizePt;
        if (text.Overflow == TextOverflow.Wrap || Fits(text, value, points))
            return (points, value);

        if (text.Overflow == TextOverflow.ShrinkToFit)
        {
            var smallest = Math.Min(points, SmallestPoints);
            while (points > smallest && !Fits(text, value, points))
                points = Math.Max(smallest, points - Step);
            return (points, value);
        }

        var (cell, width, height) = Box(text, points);
        var kept = TextLayout.Wrap(value, cell, width).Take(Math.Max(1, height / cell))
            .Select(line => Cut(line, cell, width));
        return (points, string.Join(" ", kept));
    }

    private static bool Fits(TextObject text, string value, decimal points)
    {
        var (cell, width, height) = Box(text, points);
        var lines = TextLayout.Wrap(value, cell, width);
        return lines.Count * cell <= height && lines.All(line => TextLayout.Width(line, cell) <= width);
    }

    /// <summary>The line's cell height and the box's width and height, in layout units.</summary>
    private static (int Cell, int Width, int Height) Box(TextObject text, decimal points)
        => (Math.Max(1, Units(points * 25.4m / 72m)), Units(text.WidthMm), Units(text.HeightMm));

    private static int Units(decimal mm) => (int)Math.Round(mm * UnitsPerMm, MidpointRounding.AwayFromZero);

    /// <summary>The line with characters taken off its end until it fits the width.</summary>
    private static string Cut(string line, int cell, int width)
    {
        while (line.Length > 0 && TextLayout.Width(line, cell) > width)
            line = line[..^1];
        return line;
    }
}
