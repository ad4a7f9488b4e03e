/*
 * Checks the barcode encoders: how Code 128 chooses its character sets, GS1-128 with FNC1, Code
 * 39, EAN/UPC check digits with their text segments and guard bars, the sizes and finder patterns
 * of QR and Data Matrix, and the refusal of bad values. Linear symbols are decoded with ZXing's
 * one-dimensional readers, so the bars are checked by an independent decoder and not only by
 * comparing codewords.
 */
using Welvaria.Core.Barcodes;
using Welvaria.Core.Labels;
using ZXing;
using ZXing.OneD;

namespace Welvaria.Core.Tests;

public class BarcodeTests
{
    /// <summary>Reads the bars back with ZXing's reader, which checks patterns and check characters.</summary>
    private static string Read(OneDReader reader, IReadOnlyList<bool> modules, bool gs1 = false)
    {
        // The row is 40 modules wider than the symbol, and the bars start at module 20, leaving a
        // 20-module light quiet zone on each side so the reader can find the start pattern.
        var row = new ZXing.Common.BitArray(modules.Count + 40);
        for (var i = 0; i < modules.Count; i++)
            if (modules[i]) row[i + 20] = true;
        // With ASSUME_GS1 the reader puts ]C1 in front and turns separator FNC1s into GS. The
        // first argument is the row number.
        return reader.decodeRow(0, row, gs1 ? new Dictionary<DecodeHintType, object> { [DecodeHintType.ASSUME_GS1] = true } : null).Text;
    }

    /// <summary>
    /// Goes through BarcodeEncoder's dispatch by symbology, so the results can be compared with
    /// calling Code128.Encode directly.
    /// </summary>
    private static LinearSymbol Linear(Symbology symbology, string value) => BarcodeEncoder.Encode(symbology, value);

    /// <summary>
    /// Expected codewords without check and stop. 104, 103 and 105 start sets B, A and C. "AB1234"
    /// switches to C with 99 for the pairs 12 and 34. "A12345" keeps its odd digit '1' (17) in B
    /// before switching. "12345X" goes back to B with 100 for 5 (21) and X (56). In "a\tb", 101
    /// switches to A, where tab is 73, and 100 returns to B.
    /// </summary>
    [Theory]
    [InlineData("ABC", "104 33 34 35")]
    [InlineData("123456", "105 12 34 56")]
    [InlineData("AB1234", "104 33 34 99 12 34")]
    [InlineData("A12345", "104 33 17 99 23 45")]
    [InlineData("12345X", "105 12 34 100 21 56")]
    [InlineData("a\tb", "104 65 101 73 100 66")]
    [InlineData("\u0001A", "103 65 33")]
    public void Code128_picks_sets_and_its_bars_read_back(string value, string words)
    {
        var symbol = Code128.Encode(value);
        // Every symbol ends with a check character and the stop code 106; SkipLast(2) drops both.
        Assert.Equal(words, string.Join(' ', symbol.Codewords.SkipLast(2)));
        Assert.Equal(106, symbol.Codewords[^1]);
        Assert.Equal(symbol.Modules, Linear(Symbology.Code128, value).Modules);
        Assert.Equal(value, Read(new Code128Reader(), symbol.Modules));
    }

    [Fact]
    public void Gs1_128_carries_fnc1_and_shows_the_bracketed_form()
    {
        var symbol = Linear(Symbology.Gs1_128, "(01)09501101530003(10)LOT1(21)7");
        Assert.Equal("(01)09501101530003(10)LOT1(21)7", symbol.Data);
        var words = Code128.Encode(Gs1.ToCode128Data(Gs1.Parse(symbol.Data))).Codewords;
        // After start C (105) and FNC1 (102), the fixed AIs 01 and 10 go as digit pairs. 100
        // switches to B for LOT1 (44 47 52 17). Because AI 10 has variable length, an FNC1 (102)
        // ends it before 21 (18 17) and 7 (23).
        Assert.Equal("105 102 1 9 50 11 1 53 0 3 10 100 44 47 52 17 102 18 17 23", string.Join(' ', words.SkipLast(2)));
        // Read as GS1, a leading FNC1 gives "]C1" and a separator GS.
        Assert.Equal("]C1010950110153000310LOT1\u001D217", Read(new Code128Reader(), symbol.Modules, gs1: true));
    }

    [Fact]
    public void Code39_draws_start_stop_around_the_message()
    {
        var symbol = Linear(Symbology.Code39, "a1");
        // The lowercase value is upper-cased. Data leaves out the start/stop asterisks, while the
        // human-readable text shows them.
        Assert.Equal(("*A1*", "A1", 63), (symbol.HumanReadable, symbol.Data, symbol.ModuleCount));
        Assert.Equal("A1", Read(new Code39Reader(), symbol.Modules));
    }

    [Theory]
    [InlineData(Symbology.Ean13, "590123412345", "5901234123457", 95, "101 01010 101")]
    [InlineData(Symbology.Ean8, "9638507", "96385074", 67, "101 01010 101")]
    [InlineData(Symbology.UpcA, "03600029145", "036000291452", 95, "1010001101 01010 1101100101")]
    [InlineData(Symbology.UpcE, "0425261", "04252614", 51, "101 010101")]
    [InlineData(Symbology.UpcE, "1234565", "12345656", 51, "101 010101")]
    public void EanUpc_adds_or_checks_the_check_digit(Symbology symbology, string value, string data, int modules, string guards)
    {
        var symbol = Linear(symbology, value);
        Assert.Equal((data, modules), (symbol.Data, symbol.ModuleCount));
        // Encoding the value with its check digit must draw the same bars as encoding it without.
        Assert.Equal(symbol.Modules, Linear(symbology, data).Modules);
        // EndsWith allows for the reader putting an extra leading digit in front of the expected
        // data.
        Assert.EndsWith(data, Read(new MultiFormatUPCEANReader(null), symbol.Modules));
        Assert.Equal(data, string.Concat(symbol.Segments.Select(s => s.Text)));
        // The first digit stands left of the bars, except on EAN-8.
        Assert.Equal(symbology != Symbology.Ean8, symbol.Segments[0] is { Text.Length: 1, EndModule: <= 0 });
        // Each guard's modules are written as 1s and 0s, and the guards are joined with spaces in
        // order.
        Assert.Equal(guards, string.Join(' ', symbol.GuardModules.Select(g =>
            string.Concat(symbol.Modules.Skip(g.Start).Take(g.Length).Select(m => m ? '1' : '0')))));
    }

    [Theory]
    [InlineData(Symbology.QrCode, "https://labels.example", 25)]
    [InlineData(Symbology.DataMatrix, "WELVARIA-0001", 16)]
    [InlineData(Symbology.Gs1DataMatrix, "(01)09501101530003(17)271231(10)LOT1(21)SN0001", 22)]
    public void Matrix_symbols_have_their_size_and_finder(Symbology symbology, string value, int size)
    {
        // Matrix codes go through the BarcodeObject overload, and the result is cast to
        // MatrixSymbol to reach its grid.
        var symbol = (MatrixSymbol)BarcodeEncoder.Encode(new BarcodeObject { Symbology = symbology }, value);
        Assert.Equal((size, size), (symbol.Columns, symbol.RowCount));
        if (symbology == Symbology.QrCode)
            // The finder's dark ring, light ring and dark centre along the top row.
            Assert.Equal("11111110", string.Concat(Enumerable.Range(0, 8).Select(x => symbol.Modules[0, x] ? '1' : '0')));
        else
            // Data Matrix's L: the left column and the bottom row are all dark.
            Assert.True(Enumerable.Range(0, size).All(i => symbol.Modules[i, 0] && symbol.Modules[size - 1, i]));
    }

    /// <summary>
    /// Each case must throw BarcodeDataException: a wrong check digit, a letter or too few digits
    /// in EAN, a UPC-E starting with 2, é in Code 128, empty input, an underscore in Code 39, a
    /// wrong GTIN check digit, a repeated AI 10, month 13 in AI 17, an empty QR value and the
    /// listed PDF417 value.
    /// </summary>
    [Theory]
    [InlineData(Symbology.Ean13, "5901234123458")]
    [InlineData(Symbology.Ean13, "59012341234A")]
    [InlineData(Symbology.Ean8, "123")]
    [InlineData(Symbology.UpcE, "2425261")]
    [InlineData(Symbology.Code128, "caf\u00e9")]
    [InlineData(Symbology.Code128, "")]
    [InlineData(Symbology.Code39, "A_B")]
    [InlineData(Symbology.Gs1_128, "(01)09501101530004")]
    [InlineData(Symbology.Gs1_128, "(10)LOT1(10)LOT2")]
    [InlineData(Symbology.Gs1DataMatrix, "(17)271331")]
    [InlineData(Symbology.QrCode, "")]
    [InlineData(Symbology.Pdf417, "123")]
    public void Bad_values_are_refused(Symbology symbology, string value) =>
        Assert.Throws<BarcodeDataException>(() => BarcodeEncoder.Encode(new BarcodeObject { Symbology = symbology }, value));
}
