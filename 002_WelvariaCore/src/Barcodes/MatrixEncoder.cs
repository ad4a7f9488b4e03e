using Welvaria.Core.Labels;
using ZXing;
using ZXing.Common;
using ZXing.Datamatrix;
using ZXing.Datamatrix.Encoder;
using ZXing.QrCode;

namespace Welvaria.Core.Barcodes;

/// <summary>
/// Two-dimensional symbologies, encoded offline through ZXing so the preview shows the same
/// modules as the print.
/// </summary>
public static class MatrixEncoder
{
    /// <summary>The character that stands for FNC1 in printer data.</summary>
    public const char PrinterFnc1 = 'ñ';

    /// <summary>The ASCII group separator.</summary>
    const char GroupSeparator = (char)0x1D;

    /// <summary>
    /// UTF-8, no margin, at the chosen error correction level.
    /// </summary>
    public static MatrixSymbol QrCode(string value, QrErrorCorrection errorCorrection)
    {
        // Null or empty input is rejected here, so the user gets this message rather than a ZXing
        // error.
        if (string.IsNullOrEmpty(value)) throw new BarcodeDataException("QR Code needs some data.");
        // The grid has no margin, because QuietZoneModules supplies the four-module quiet zone
        // separately. Any level other than L, Q or H encodes at M.
        var hints = new Dictionary<EncodeHintType, object>
        {
            [EncodeHintType.MARGIN] = 0,
            [EncodeHintType.CHARACTER_SET] = "UTF-8",
            [EncodeHintType.ERROR_CORRECTION] = errorCorrection switch
            {
                QrErrorCorrection.L => ZXing.QrCode.Internal.ErrorCorrectionLevel.L,
                QrErrorCorrection.Q => ZXing.QrCode.Internal.ErrorCorrectionLevel.Q,
                QrErrorCorrection.H => ZXing.QrCode.Internal.ErrorCorrectionLevel.H,
                _ => ZXing.QrCode.Internal.ErrorCorrectionLevel.M,
            },
        };
        try
        {
            return new(ToArray(new QRCodeWriter().encode(value, BarcodeFormat.QR_CODE, 0, 0, hints)), value, value);
        }
        catch (WriterException)
        {
            // ZXing's WriterException is reported as the data being too long for the chosen level,
            // since a higher level holds less.
            throw new BarcodeDataException($"Too much data for a QR Code at error correction {errorCorrection}.");
        }
    }

    public static MatrixSymbol DataMatrix(string value)
    {
        if (string.IsNullOrEmpty(value)) throw new BarcodeDataException("Data Matrix needs some data.");
        // Only code points 0–255 are accepted; a single character at 256 or above fails the whole
        // value.
        if (value.Any(c => c >= 256))
            throw new BarcodeDataException("Data Matrix here supports Latin-1 characters only.");
        return new(Encode(value, false), value, value);
    }

    /// <summary>
    /// GS1 Data Matrix: the parsed elements, led by a group separator and separated where an AI
    /// needs it, encoded in GS1 format.
    /// </summary>
    public static MatrixSymbol Gs1DataMatrix(string elementString)
    {
        IReadOnlyList<Gs1Element> elements = Gs1.Parse(elementString);
        // The data always starts with a group separator.
        var build = new System.Text.StringBuilder().Append(GroupSeparator);
        for (int i = 0; i < elements.Count; i++)
        {
            build.Append(elements[i].Ai).Append(elements[i].Value);
            // A separator follows an element only if Gs1.NeedsSeparator flags its AI and another
            // element comes after it. None is ever appended after the last element.
            if (i < elements.Count - 1 && Gs1.NeedsSeparator(elements[i].Ai)) build.Append(GroupSeparator);
        }
        // Data holds the bracketed human-readable form, not the separator-joined string that is
        // encoded.
        string humanReadable = Gs1.HumanReadable(elements);
        return new(Encode(build.ToString(), true), humanReadable, humanReadable);
    }

    /// <summary>The element string converted to printer data.</summary>
    public static string Gs1PrinterData(string elementString) => Gs1.ToCode128Data(Gs1.Parse(elementString));

    /// <summary>
    /// A square Data Matrix with no margin, in GS1 format when asked.
    /// </summary>
    private static bool[,] Encode(string data, bool gs1)
    {
        var hints = new Dictionary<EncodeHintType, object>
        {
            [EncodeHintType.DATA_MATRIX_SHAPE] = SymbolShapeHint.FORCE_SQUARE,
            [EncodeHintType.MARGIN] = 0,
        };
        // The GS1_FORMAT hint is set only for GS1 Data Matrix; plain Data Matrix leaves it unset.
        if (gs1) hints[EncodeHintType.GS1_FORMAT] = true;
        try
        {
            BitMatrix matrix = new DataMatrixWriter().encode(
                data, BarcodeFormat.DATA_MATRIX, 0, 0, hints);
            return ToArray(matrix);
        }
        catch (ArgumentException)
        {
            // ZXing's ArgumentException is reported as the data exceeding the largest square
            // symbol.
            throw new BarcodeDataException("Too much data for a Data Matrix.");
        }
    }

    /// <summary>Row by row, indexed [row, column].</summary>
    private static bool[,] ToArray(BitMatrix matrix)
    {
        // Indexed [row, column] while the BitMatrix indexer is [x, y], so the indices swap on
        // copy.
        var modules = new bool[matrix.Height, matrix.Width];
        for (int y = 0; y < matrix.Height; y++)
            for (int x = 0; x < matrix.Width; x++)
                modules[y, x] = matrix[x, y];
        return modules;
    }
}
