using ZXing.OneD;

namespace Welvaria.Core.Barcodes;

/// <summary>
/// EAN-13, EAN-8, UPC-A and UPC-E. Each takes its digits without the check digit (which is added)
/// or with it (which is checked), and returns a symbol whose Data holds every digit, check digit
/// included. The bars come from ZXing; the guard bars and the digits under the bars are placed
/// here, in modules from the start guard (a digit outside the bars stands in the quiet zone).
/// </summary>
public static class EanUpc
{
    /// <summary>The width, in modules, of a digit printed outside the bars.</summary>
    private const int Outside = 6;

    /// <summary>Thirteen digits: the first is shown left of the bars, six under each half.</summary>
    public static LinearSymbol Ean13(string value)
    {
        var data = WithCheckDigit("EAN-13", value, 12, Gs1.CheckDigit);
        return new(new EAN13Writer().encode(data), data, data, [(0, 3), (45, 5), (92, 3)],
            [new(data[..1], -Outside - 1, -1), new(data[1..7], 3, 45), new(data[7..], 50, 92)]);
    }

    /// <summary>Eight digits, four under each half.</summary>
    public static LinearSymbol Ean8(string value)
    {
        var data = WithCheckDigit("EAN-8", value, 7, Gs1.CheckDigit);
        return new(new EAN8Writer().encode(data), data, data, [(0, 3), (31, 5), (64, 3)],
            [new(data[..4], 3, 31), new(data[4..], 36, 64)]);
    }

    /// <summary>
    /// Twelve digits: the bars of an EAN-13 that starts with 0. The first and last digits stand
    /// outside the bars, and their bars are drawn as long as the guards'.
    /// </summary>
    public static LinearSymbol UpcA(string value)
    {
        var data = WithCheckDigit("UPC-A", value, 11, Gs1.CheckDigit);
        return new(new EAN13Writer().encode("0" + data), data, data, [(0, 10), (45, 5), (85, 10)],
            [new(data[..1], -Outside - 1, -1), new(data[1..6], 10, 45), new(data[6..11], 50, 85), new(data[11..], 96, 96 + Outside)]);
    }

    /// <summary>
    /// Eight digits: number system 0 or 1, six digits under the bars and the check digit, which is
    /// that of the UPC-A number the six digits stand for.
    /// </summary>
    public static LinearSymbol UpcE(string value)
    {
        var data = WithCheckDigit("UPC-E", value, 7, digits => Gs1.CheckDigit(UPCEReader.convertUPCEtoUPCA(digits)));
        if (data[0] is not ('0' or '1'))
            throw new BarcodeDataException("UPC-E must start with number system 0 or 1.");
        return new(new UPCEWriter().encode(data), data, data, [(0, 3), (45, 6)],
            [new(data[..1], -Outside - 1, -1), new(data[1..7], 3, 45), new(data[7..], 52, 52 + Outside)]);
    }

    /// <summary>
    /// The digits with their check digit: added to <paramref name="length"/> digits, checked when
    /// one more is given.
    /// </summary>
    private static string WithCheckDigit(string name, string value, int length, Func<string, int> checkDigit)
    {
        var digits = value.Trim();
        if (!digits.All(char.IsAsciiDigit) || (digits.Length != length && digits.Length != length + 1))
            throw new BarcodeDataException($"{name} takes {length} digits, or {length + 1} with the check digit.");
        var check = checkDigit(digits[..length]);
        if (digits.Length > length && digits[length] - '0' != check)
            throw new BarcodeDataException($"{name} check digit is wrong; the last digit should be {check}.");
        return digits[..length] + check;
    }
}
