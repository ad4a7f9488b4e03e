using Welvaria.Core.Labels;

namespace Welvaria.Core.Printing;

/// <summary>Printer code for one label, and what could not be printed as designed.</summary>
public sealed record PrinterCodeResult(string Code, IReadOnlyList<string> Warnings);

/// <summary>
/// A print run's choices for every label: the gap between labels (EZPL), the media and the
/// rasterizer for fonts the printer lacks and for pictures.
/// </summary>
public sealed record PrinterOptions(decimal Gap, MediaSettings Media, ILabelRasterizer? Rasterizer);

/// <summary>A label in a printer's own language, through the renderer of that language.</summary>
public static class PrinterCode
{
    public static string DisplayName(PrinterOutputLanguage language) => language switch
    {
        PrinterOutputLanguage.Zpl => "ZPL (Zebra)",
        PrinterOutputLanguage.Tspl => "TSPL (TSC)",
        PrinterOutputLanguage.Ezpl => "EZPL (Godex)",
        PrinterOutputLanguage.Dpl => "DPL (Honeywell/Datamax)",
        _ => language.ToString(),
    };

    /// <summary>
    /// The language an installed printer most likely speaks, from the words in its name; ZPL when
    /// the name tells nothing. EZPL is looked for before ZPL, whose name it contains.
    /// </summary>
    public static PrinterOutputLanguage Guess(string? printerName)
    {
        bool Has(params string[] words)
            => words.Any(w => printerName?.Contains(w, StringComparison.OrdinalIgnoreCase) == true);

        if (Has("Godex", "EZPL")) return PrinterOutputLanguage.Ezpl;
        if (Has("Datamax", "Honeywell", "DPL")) return PrinterOutputLanguage.Dpl;
        if (Has("TSC", "TSPL", "Argox")) return PrinterOutputLanguage.Tspl;
        return PrinterOutputLanguage.Zpl;
    }

    /// <summary>One label with the record's values, <paramref name="copies"/> times.</summary>
    public static PrinterCodeResult Render(PrinterOutputLanguage language, LabelDocument doc,
        IReadOnlyDictionary<string, string>? values, int copies, PrinterOptions options) => language switch
    {
        PrinterOutputLanguage.Zpl => FromZpl(ZplRenderer.Render(doc, values, copies, options.Media, options.Rasterizer)),
        PrinterOutputLanguage.Tspl => TsplRenderer.Render(doc, values, copies, options.Media, options.Rasterizer),
        PrinterOutputLanguage.Ezpl => EzplRenderer.Render(doc, values, copies, options.Gap, options.Media, options.Rasterizer),
        PrinterOutputLanguage.Dpl => DplRenderer.Render(doc, values, copies, options.Media, options.Rasterizer),
        _ => throw new ArgumentOutOfRangeException(nameof(language)),
    };

    private static PrinterCodeResult FromZpl(ZplResult result) => new(result.Zpl, result.Warnings);
}
