using System;
using System.Text.RegularExpressions;

namespace Welvaria.Core.Import;

/// <summary>Detection + dispatch for printer languages.</summary>
public static partial class PrinterLanguage
{
    /// <summary>
    /// The fallback is worded to read inside a sentence, as in the FormatException message in
    /// Import.
    /// </summary>
    public static string DisplayName(PrinterLanguageKind kind) => kind switch
    {
        PrinterLanguageKind.Zpl => "ZPL (Zebra)",
        PrinterLanguageKind.Epl => "EPL2 (Zebra/Eltron)",
        PrinterLanguageKind.Tspl => "TSPL (TSC)",
        PrinterLanguageKind.Ezpl => "EZPL (Godex)",
        PrinterLanguageKind.Dpl => "DPL (Honeywell/Datamax)",
        PrinterLanguageKind.Mpcl => "MPCL (Monarch/Paxar)",
        _ => "an unknown printer language"
    };

    /// <summary>
    /// Keep this list in step with the switch in Import. A kind listed here without an importer arm
    /// would still throw there.
    /// </summary>
    public static bool CanImport(PrinterLanguageKind kind) => kind
        is PrinterLanguageKind.Zpl or PrinterLanguageKind.Epl or PrinterLanguageKind.Tspl
        or PrinterLanguageKind.Ezpl or PrinterLanguageKind.Dpl or PrinterLanguageKind.Mpcl;

    /// <summary>
    /// Import printer-language source into an editor document, routing to the right
    /// importer for the detected language. Throws FormatException when the language
    /// is not recognized.
    /// </summary>
    public static ImportResult Import(string code, int dpi, string name)
    {
        var kind = Detect(code);
        // Of the kinds shown, only Unknown reaches the throw.
        return kind switch
        {
            PrinterLanguageKind.Zpl => ZplImporter.Import(code, dpi, name),
            PrinterLanguageKind.Ezpl => EzplImporter.Import(code, dpi, name),
            PrinterLanguageKind.Epl => EplImporter.Import(code, dpi, name),
            PrinterLanguageKind.Mpcl => MpclImporter.Import(code, dpi, name),
            PrinterLanguageKind.Tspl => TsplImporter.Import(code, dpi, name),
            PrinterLanguageKind.Dpl => DplImporter.Import(code, dpi, name),
            _ => throw new FormatException(
                $"Importing {DisplayName(kind)} is not supported yet.")
        };
    }

    /// <summary>Guess the printer language of the given source text.</summary>
    public static PrinterLanguageKind Detect(string text)
    {
        // The checks run in this order and the first match wins, so a text containing ^XA anywhere
        // is treated as ZPL even if another pattern would also match.
        if (text.Contains("^XA", StringComparison.Ordinal))
            return PrinterLanguageKind.Zpl;
        if (MpclPattern().IsMatch(text))
            return PrinterLanguageKind.Mpcl;
        if (TsplPattern().IsMatch(text))
            return PrinterLanguageKind.Tspl;
        if (EzplPattern().IsMatch(text))
            return PrinterLanguageKind.Ezpl;
        if (DplPattern().IsMatch(text))
            return PrinterLanguageKind.Dpl;
        // EPL is tried last. Its pattern only needs an N line followed later by a field command,
        // so any earlier language that also matches takes precedence.
        if (EplPattern().IsMatch(text))
            return PrinterLanguageKind.Epl;
        // An empty string also ends here, because no pattern matches it.
        return PrinterLanguageKind.Unknown;
    }

    // TSPL/TSC opens with a SIZE command (mm) at line start.
    [GeneratedRegex(@"^\s*SIZE\s+[\d.]+", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex TsplPattern();

    // Godex EZPL label: a ^Q header line, then a ^W width, then a line that is exactly ^L.
    [GeneratedRegex(@"^\^Q\d+.*\r?\n(?s:.*)^\^W\d+(?s:.*)^\^L\s*$", RegexOptions.Multiline)]
    private static partial Regex EzplPattern();

    // DPL label block opens with STX L (\x02L) — Datamax/Honeywell's start-of-label.
    [GeneratedRegex(@"(?:\x02|<STX>)L\r?\n", RegexOptions.IgnoreCase)]
    private static partial Regex DplPattern();

    // EPL2 line-mode label: an N line followed by a text, barcode, box or line command.
    [GeneratedRegex(@"^N\s*$(?s:.*)^(?:[ABXb]|L[OES])\d+,\d+,", RegexOptions.Multiline)]
    private static partial Regex EplPattern();

    // MPCL field command of the form "{F,number,A,".
    [GeneratedRegex(@"\{\s*F\s*,\s*\d+\s*,\s*A\s*,")]
    private static partial Regex MpclPattern();
}
