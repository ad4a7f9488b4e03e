using Welvaria.Core.Labels;

namespace Welvaria.Core.Barcodes;

/// <summary>A 2D symbol as a grid of black modules.</summary>
public sealed record MatrixSymbol(bool[,] Modules, string Data, string HumanReadable) : IEncodedSymbol
{
    /// <summary>Squares across, the same as every other <see cref="IEncodedSymbol"/>.</summary>
    public int Columns => Modules.GetLength(1);

    /// <summary>
    /// Implemented explicitly so the public surface shows RowCount as a plain int; through the
    /// interface a matrix always reports its row count, never null.
    /// </summary>
    int? IEncodedSymbol.Rows => Modules.GetLength(0);

    /// <summary>Squares down.</summary>
    public int RowCount => Modules.GetLength(0);
}

/// <summary>
/// Encodes element data into the bars or squares that represent it — offline, symbology by
/// symbology.
/// </summary>
public static class BarcodeEncoder
{
    /// <summary>Code 39 bars are this many modules wide, narrow is one (the fixed 3:1 ratio).</summary>
    public const int Code39WideRatio = 3;

    /// <summary>
    /// Symbologies that are neither linear nor matrix return false here, and both Encode overloads
    /// throw BarcodeDataException for them.
    /// </summary>
    public static bool IsSupported(Symbology symbology) => IsLinear(symbology) || IsMatrix(symbology);

    /// <summary>
    /// Keep this list in step with the cases of the linear Encode overload, which throws for
    /// anything it does not handle.
    /// </summary>
    public static bool IsLinear(Symbology symbology) => symbology
        is Symbology.Code128 or Symbology.Code39 or Symbology.Gs1_128 or Symbology.Ean13 or Symbology.Ean8 or Symbology.UpcA or Symbology.UpcE;

    /// <summary>
    /// Keep this list in step with the matrix cases of the BarcodeObject Encode overload.
    /// </summary>
    public static bool IsMatrix(Symbology symbology) => symbology
        is Symbology.QrCode or Symbology.DataMatrix or Symbology.Gs1DataMatrix;

    /// <summary>
    /// Encodes a barcode object's value: 2D symbologies go through <see cref="MatrixEncoder"/>,
    /// everything else is encoded as a linear symbol.
    /// </summary>
    public static IEncodedSymbol Encode(BarcodeObject barcode, string value) => barcode.Symbology switch
    {
        Symbology.QrCode => MatrixEncoder.QrCode(value, barcode.QrErrorCorrection),
        Symbology.DataMatrix => MatrixEncoder.DataMatrix(value),
        Symbology.Gs1DataMatrix => MatrixEncoder.Gs1DataMatrix(value),
        _ => Encode(barcode.Symbology, value),
    };

    /// <summary>
    /// Matrix symbologies passed straight to this overload fall to the default case and throw. For
    /// Code 128, the human-readable text and Data are both the raw value.
    /// </summary>
    public static LinearSymbol Encode(Symbology symbology, string value) => symbology switch
    {
        Symbology.Code128 => FromCode128(Code128.Encode(value), value, value),
        Symbology.Gs1_128 => EncodeGs1_128(value),
        Symbology.Code39 => Code39.Encode(value),
        Symbology.Ean13 => EanUpc.Ean13(value),
        Symbology.Ean8 => EanUpc.Ean8(value),
        Symbology.UpcA => EanUpc.UpcA(value),
        Symbology.UpcE => EanUpc.UpcE(value),
        _ => throw new BarcodeDataException($"{symbology} barcodes are not supported yet."),
    };

    private static LinearSymbol EncodeGs1_128(string value)
    {
        // Parse takes the bracketed form, e.g. (01)09501101530003(10)LOT1, and checks check digits
        // and lengths.
        IReadOnlyList<Gs1Element> elements = Gs1.Parse(value);
        // Only the bars come from the Code 128 data string; the human-readable text and Data are
        // both the bracketed element form.
        return FromCode128(Code128.Encode(Gs1.ToCode128Data(elements)), Gs1.HumanReadable(elements), Gs1.HumanReadable(elements));
    }

    /// <summary>
    /// Quiet zone around each symbology, in modules — left, right, top, bottom.
    /// </summary>
    public static (int Left, int Right, int Top, int Bottom) QuietZoneModules(Symbology symbology) => symbology switch
    {
        Symbology.Ean13 => (11, 7, 0, 0),
        Symbology.Ean8 => (7, 7, 0, 0),
        Symbology.UpcA => (9, 9, 0, 0),
        Symbology.UpcE => (9, 7, 0, 0),
        // 2D: four modules all round on QR Code, one on Data Matrix.
        Symbology.QrCode => (4, 4, 4, 4),
        Symbology.Gs1DataMatrix or Symbology.DataMatrix => (1, 1, 1, 1),
        _ => (10, 10, 0, 0),
    };

    /// <summary>
    /// True only for the EAN/UPC family and GS1-128; Gs1DataMatrix and the other 2D symbologies
    /// return false.
    /// </summary>
    public static bool Gs1RequiresText(Symbology symbology)
        => symbology is Symbology.Ean13 or Symbology.Ean8 or Symbology.UpcA or Symbology.UpcE or Symbology.Gs1_128;

    /// <summary>A value that can be encoded offline, for previews when no field data is loaded.</summary>
    public static string ExampleValue(Symbology symbology) => symbology switch
    {
        Symbology.Code39 => "CODE39",
        Symbology.Ean13 => "590123412345",
        Symbology.Ean8 => "9638507",
        Symbology.UpcA => "03600029145",
        Symbology.UpcE => "0425261",
        Symbology.Gs1_128 => "(01)09501101530003(10)LOT1",
        Symbology.QrCode => "https://labels.example",
        Symbology.DataMatrix => "WELVARIA-0001",
        Symbology.Gs1DataMatrix => "(01)09501101530003(17)271231(10)LOT1(21)SN0001",
        _ => "123456",
    };

    /// <summary>What the Symbol Data line should contain for the selected symbology.</summary>
    public static string ValueHint(Symbology symbology) => symbology switch
    {
        Symbology.Code128 => "Any ASCII text.",
        Symbology.Code39 => "A–Z, 0–9, space and - . $ / + % (lowercase is upper-cased).",
        Symbology.Ean13 => "12 digits; the check digit is added (or checked if you give 13).",
        Symbology.Ean8 => "7 digits; the check digit is added (or checked if you give 8).",
        Symbology.UpcA => "11 digits; the check digit is added (or checked if you give 12).",
        Symbology.UpcE => "Number system 0/1 + 6 digits; the check digit is added (or checked if you give 8).",
        Symbology.Gs1_128 => "AIs in brackets, e.g. (01)09501101530003(17)271231(10)LOT1. Check digits and lengths are validated.",
        Symbology.QrCode => "Any text or a web address (UTF-8). Higher error correction survives more damage but makes the code larger.",
        Symbology.DataMatrix => "Any text (Latin-1).",
        Symbology.Gs1DataMatrix => "AIs in brackets, e.g. (01)GTIN(17)expiry(10)lot(21)serial — the UDI format. Validated like GS1-128.",
        _ => "Not printable yet.",
    };

    /// <summary>
    /// The human-readable text comes before data, in the same order LinearSymbol receives them. No
    /// (int, int) entries are added, and the last argument is null.
    /// </summary>
    private static LinearSymbol FromCode128(Code128Symbol symbol, string humanReadable, string data)
        => new(symbol.Modules, humanReadable, data, Array.Empty<(int, int)>(), null);
}

/// <summary>What every encoded symbol, linear or 2D, tells the renderers.</summary>
public interface IEncodedSymbol
{
    /// <summary>The data the symbol carries.</summary>
    string Data { get; }

    /// <summary>Modules across the body.</summary>
    int Columns { get; }

    /// <summary>Modules down, or <c>null</c> for a one-row body whose height comes from elsewhere.</summary>
    int? Rows { get; }
}

/// <summary>One stretch of barcode text and where it starts and ends, in module lengths.</summary>
public sealed record TextSegment(string Text, double StartModule, double EndModule);
