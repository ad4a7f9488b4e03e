/*
 * Tests cover the printer-code layer. PrinterCode.Render turns a label and a record into ZPL,
 * TSPL, EZPL or DPL text plus warnings, placing each object in dots at the label's dpi. Objects a
 * language can't draw are skipped with a warning. When an ILabelRasterizer is supplied, text and
 * images go through it into PictureCode bitmaps. Further tests cover guessing the language from a
 * printer name, fitting and wrapping text, and RawBytes, which carries binary picture data inside
 * the code string and returns it byte for byte.
 */
using System.Text;
using Welvaria.Core.Barcodes;
using Welvaria.Core.Labels;
using Welvaria.Core.Printing;
using L = Welvaria.Core.Printing.PrinterOutputLanguage;

namespace Welvaria.Core.Tests;

public class PrinterOutputTests
{
    /// <summary>
    /// Values bound through FieldName: the text reads Name and both barcodes read Code.
    /// </summary>
    private static readonly Dictionary<string, string> Record = new() { ["Name"] = "Hello", ["Code"] = "ABC-XYZ" };

    private static LabelDocument Label(int dpi, params LabelObject[] objects) => new()
    {
        Setup = { WidthMm = 100m, HeightMm = 50m, Dpi = dpi },
        Objects = [.. objects],
    };

    /// <summary>
    /// Media defaults to gap sensing with a 3 mm gap and a tear-off finish. The 2.5 passed first
    /// shows up in the EZPL header in place of the gap when sensing is left to the printer.
    /// </summary>
    private static PrinterOptions Options(ILabelRasterizer? rasterizer = null, MediaSensing sensing = MediaSensing.Gap)
        => new(2.5m, new MediaSettings { Sensing = sensing, GapMm = 3m, Finish = MediaFinish.TearOff }, rasterizer);

    [Theory]
    [InlineData(L.Zpl, 203)] [InlineData(L.Zpl, 300)]
    [InlineData(L.Tspl, 203)] [InlineData(L.Tspl, 300)]
    [InlineData(L.Ezpl, 203)] [InlineData(L.Ezpl, 300)]
    [InlineData(L.Dpl, 203)] [InlineData(L.Dpl, 300)]
    public void Render_places_each_object_with_the_records_values(L language, int dpi)
    {
        var doc = Label(dpi,
            new TextObject { X = 10, Y = 5, WidthMm = 40, HeightMm = 8, FieldName = "Name" },
            new BarcodeObject { Symbology = Symbology.Code128, X = 10, Y = 15, WidthMm = 60, HeightMm = 12, FieldName = "Code" },
            new BarcodeObject { Symbology = Symbology.QrCode, X = 75, Y = 15, WidthMm = 20, HeightMm = 20, ModuleWidthMm = 0.5m, FieldName = "Code" },
            new ShapeObject { X = 5, Y = 35, WidthMm = 30, HeightMm = 10 },
            new ShapeObject { Kind = ShapeKind.Ellipse, X = 40, Y = 35, WidthMm = 10, HeightMm = 10 },
            new LineObject { X = 55, Y = 40, WidthMm = 30 });
        // The job asks for two copies. Every expected fragment below must appear, and the job must
        // end with the last one.
        var result = PrinterCode.Render(language, doc, Record, 2, Options());

        // Converts millimetres to dots, rounding half away from zero; at 203 dpi, 10 mm is 79.92,
        // so 80 dots.
        int D(decimal mm) => (int)Math.Round(mm * dpi / 25.4m, MidpointRounding.AwayFromZero);
        // DPL rows and columns are tenths of a millimetre, rows counted up from the label's bottom.
        string U(decimal dots) => ((int)Math.Round(dots * 254m / dpi, MidpointRounding.AwayFromZero)).ToString("0000");
        // Flips a top-down position, because the 50 mm label is 500 tenths tall. At 203 dpi, 5 mm
        // is 40 dots, which U turns into 50 tenths, so the row is 0450.
        string Row(decimal dots) => (500 - int.Parse(U(dots))).ToString("0000");
        // m is 0.25 mm in dots, and q and s are 0.5 mm in dots. m goes where each language takes
        // the narrow bar, q the QR cell, and s the line thickness. The bars fill four fifths of
        // the barcode height. cell is 10 points in dots, 10 × 203 / 72 ≈ 28 at 203 dpi.
        int m = D(0.25m), q = D(0.5m), s = D(0.5m), bars = D(12) * 4 / 5, cell = (int)Math.Round(10m * dpi / 72m);
        // DPL places the QR code by its lower edge, so the row count times the cell size gives the
        // height below its top.
        int qrRows = MatrixEncoder.QrCode("ABC-XYZ", QrErrorCorrection.M).RowCount;
        // Each language's list holds the header, one command per object, and the trailer.
        // Positions and sizes are built from D; DPL positions go through U and Row instead.
        string[] expected = language switch
        {
            L.Zpl => ["^XA\n^CI28\n", $"^PW{D(100)}\n^LL{D(50)}\n", "^MNY\n^MMT\n",
                $"^FO{D(10)},{D(5)}^A0N,{cell}^FB{D(40)},2,0,L^FH^FDHello^FS",
                $"^FO{D(10)},{D(15)}^BY{m},3,{bars}^BCN,{bars},Y,N,N,N^FH^FD>:ABC-XYZ^FS",
                $"^FO{D(75)},{D(15) - 10}^BQN,2,{q}^FH^FDMA,ABC-XYZ^FS",
                $"^FO{D(5)},{D(35)}^GB{D(30)},{D(10)},{s},B,0^FS", $"^FO{D(40)},{D(35)}^GE{D(10)},{D(10)},{s},B^FS",
                $"^FO{D(55)},{D(40)}^GB{D(85) - D(55)},{s},{s},B,0^FS", "^PQ2\n^XZ\n"],
            L.Tspl => ["SIZE 100 mm,50 mm\r\n", "GAP 3 mm,0 mm\r\n", "SET TEAR ON\r\n", "CODEPAGE UTF-8\r\n", "CLS\r\n",
                $"BLOCK {D(10)},{D(5)},{D(40)},{D(8)},\"0\",0,10,10,0,1,\"Hello\"\r\n",
                $"BARCODE {D(10)},{D(15)},\"128M\",{bars},2,0,{m},{m},\"!104ABC-XYZ\"\r\n",
                $"QRCODE {D(75)},{D(15)},M,{q},A,0,M2,\"ABC-XYZ\"\r\n",
                $"BOX {D(5)},{D(35)},{D(5) + D(30)},{D(35) + D(10)},{s}\r\n", $"ELLIPSE {D(40)},{D(35)},{D(10)},{D(10)},{s}\r\n",
                $"BAR {D(55)},{D(40)},{D(85) - D(55)},{s}\r\n", "PRINT 1,2\r\n"],
            L.Ezpl => ["^Q50,3\r\n", "^W100\r\n", "^O0\r\n^D0\r\n^P2\r\n^L\r\n",
                $"AT,{D(10)},{D(5)},{cell},{cell},0,0,0,0,Hello\r\n",
                $"BQ2,{D(10)},{D(15)},{m},{3 * m},{bars},0,3,BABC-XYZ\r\n",
                $"W{D(75)},{D(15)},3,2,M,8,{q},11,0\r\n0007ABC-XYZ\r\n",
                $"R{D(5)},{D(35)},{D(5) + D(30)},{D(35) + D(10)},{s},{s}\r\n",
                $"Lo,{D(55)},{D(40)},{D(85)},{D(40) + s}\r\n", "E\r\n"],
            _ => ["\u0002e\r", "\u0002L\rm\rD11\r",
                $"1911S01{Row(D(5) + cell)}{U(D(10))}00100010Hello\r",
                $"1E{m}{m}{U(bars)[1..]}{Row(D(15) + D(12))}{U(D(10))}BABC-XYZ\r",
                $"1W1D{q}{q}000{Row(D(15) + qrRows * q)}{U(D(75))}2,MA,ABC-XYZ\r",
                $"1X11000{Row(D(35) + D(10))}{U(D(5))}b{U(D(30))}{U(D(10))}{U(s)}{U(s)}\r",
                $"1X11000{Row(D(35) + D(10) / 2m)}{U(D(40) + D(10) / 2m)}C0010001{U(D(10) / 2m)}\r",
                $"1X11000{Row(D(40) + s)}{U(D(55))}l{U(D(85) - D(55))}{U(s)}\r", "Q0002\rE\r"],
        };
        Assert.All(expected, e => Assert.Contains(e, result.Code));
        Assert.EndsWith(expected[^1], result.Code);
        // Only EZPL warns, for the ellipse it can't draw; every other language must render all
        // objects without a warning.
        Assert.Equal(language == L.Ezpl ? ["Ellipse '" + doc.Objects[4].Id + "' skipped: EZPL has no ellipse command."] : [], result.Warnings);
    }

    [Theory]
    [InlineData(L.Zpl, "^GFA,")] [InlineData(L.Tspl, "BITMAP ")] [InlineData(L.Ezpl, "\r\nQ")] [InlineData(L.Dpl, "\u0002ICPLW1\r")]
    public void Render_warns_of_colour_and_unsupported_barcodes_and_hands_on_the_rasterizer(L language, string picture)
    {
        // The label holds red text, a PDF417 barcode, and an image with no asset. The image can
        // only come out through a rasterizer.
        var doc = Label(203,
            new TextObject { Name = "Red", WidthMm = 30, HeightMm = 8, Value = "Red", Color = "#D32F2F" },
            new BarcodeObject { Name = "Stack", Symbology = Symbology.Pdf417, WidthMm = 30, HeightMm = 10, Value = "1" },
            new ImageObject { Name = "Logo", X = 50, WidthMm = 10, HeightMm = 10 });

        // The same document is rendered with and without a rasterizer. With one, the image becomes
        // a picture command; without, it is skipped with a warning.
        var drawn = PrinterCode.Render(language, doc, Record, 1, Options(new Rasterizer(), MediaSensing.PrintersSetting));
        var bare = PrinterCode.Render(language, doc, Record, 1, Options(null, MediaSensing.PrintersSetting));

        Assert.Contains(drawn.Warnings, w => w.StartsWith("Text 'Red' is coloured #D32F2F") && w.EndsWith("prints black."));
        Assert.Contains(drawn.Warnings, w => w.StartsWith("Barcode 'Stack' skipped: PDF417 is not supported"));
        Assert.Contains(picture, drawn.Code);
        Assert.DoesNotContain(picture, bare.Code);
        Assert.Contains(bare.Warnings, w => w.StartsWith("Image 'Logo' skipped"));
        // With sensing left to the printer, the EZPL header carries 2.5 from the options, where
        // the gap-sensing run wrote 3.
        if (language == L.Ezpl) Assert.Contains("^Q50,2.5\r\n", bare.Code);
    }

    [Theory]
    [InlineData(L.Tspl, "\"128M\"", "BAR ")] [InlineData(L.Ezpl, "BQ2,", "Lo,")]
    public void Gs1_128_data_that_reads_as_a_printer_code_is_drawn_as_bars(L language, string command, string bar)
    {
        // The data holds characters that the TSPL and EZPL barcode commands would take as their
        // own codes. The barcode command must therefore be absent, and the bars drawn as lines.
        var doc = Label(203, new BarcodeObject { Symbology = Symbology.Gs1_128, WidthMm = 90, HeightMm = 12, Value = "(10)A&B!1" });
        var code = PrinterCode.Render(language, doc, Record, 1, Options()).Code;
        Assert.DoesNotContain(command, code);
        Assert.Contains(bar, code);
    }

    [Theory]
    [InlineData("ZDesigner GK420d", L.Zpl)] [InlineData("Godex G500 (EZPL)", L.Ezpl)] [InlineData("TSC TE210", L.Tspl)]
    [InlineData("Honeywell PC42t", L.Dpl)] [InlineData(null, L.Zpl)]
    public void Guess_reads_the_printers_name(string? name, L expected) => Assert.Equal(expected, PrinterCode.Guess(name));

    [Theory]
    [InlineData(TextOverflow.Wrap)] [InlineData(TextOverflow.ShrinkToFit)] [InlineData(TextOverflow.Clip)]
    public void TextFit_follows_the_overflow(TextOverflow overflow)
    {
        const string tooLong = "one two three four five six seven eight";
        // A 20 × 8 mm box in the printer-resident font at the given size.
        TextObject Text(decimal points, TextOverflow o) => new() { WidthMm = 20, HeightMm = 8, Overflow = o, Font = new(FontSource.PrinterResident, "0", points) };

        var (points, value) = TextFit.Fit(Text(10, overflow), tooLong);

        // Text that already fits comes back at 10 points, unchanged in every mode.
        Assert.Equal((10m, "one two"), TextFit.Fit(Text(10, overflow), "one two"));
        switch (overflow)
        {
            case TextOverflow.Wrap:
                Assert.Equal((10m, tooLong), (points, value));
                break;
            case TextOverflow.ShrinkToFit:
                // Shrinking lowers the size by at least half a point, but never below
                // SmallestPoints.
                Assert.InRange(points, TextFit.SmallestPoints, 9.5m);
                Assert.Equal(tooLong, value);
                // It fits at the lowered size, so clipping there keeps it whole, and not half a point larger.
                Assert.Equal(tooLong, TextFit.Fit(Text(points, TextOverflow.Clip), tooLong).Value);
                Assert.NotEqual(tooLong, TextFit.Fit(Text(points + 0.5m, TextOverflow.Clip), tooLong).Value);
                break;
            default:
                Assert.Equal(10m, points);
                // Clipping keeps 10 points and cuts the text to a shorter prefix that still starts
                // with the first two words.
                Assert.StartsWith("one two", value);
                Assert.True(value.Length < tooLong.Length && tooLong.StartsWith(value));
                // Fitting the clipped result again leaves it unchanged.
                Assert.Equal(value, TextFit.Fit(Text(10, overflow), value).Value);
                break;
        }
    }

    [Fact]
    public void TextLayout_wraps_at_spaces_and_line_breaks()
    {
        // The wrap width is the measured width of aaa bbb at 20 points, so those two words share a
        // line and ccc moves to the next.
        int width = (int)Math.Ceiling(TextLayout.Width("aaa bbb", 20));
        // The CRLF and the lone LF each end a line, leaving an empty one between. The long word
        // has no space to break at, so it stays whole past the width.
        Assert.Equal(["aaa bbb", "ccc", "", "dddddddddddd"], TextLayout.Wrap("aaa bbb ccc\r\n\ndddddddddddd", 20, width));
        // Widths follow the glyphs, not the character count.
        Assert.True(TextLayout.Width("WWW", 20) > TextLayout.Width("iii", 20));
    }

    [Theory]
    [InlineData(L.Zpl, "^FO5,7^GFA,6,6,3,800000000010^FS\n", "")]
    [InlineData(L.Tspl, "BITMAP 5,7,3,2,1,", "7FFFFFFFFFEF")]
    [InlineData(L.Ezpl, "Q5,7,3,2\r", "800000000010")]
    public void PictureCode_writes_a_graphic_of_the_bitmaps_size(L language, string header, string data)
    {
        // 20 × 2 dots: three bytes a row; the first dot and the last one black.
        var bitmap = new MonoBitmap(20, 2) { [0, 0] = true, [19, 1] = true };
        // The picture is placed at dot (5, 7), which every header repeats.
        var placed = new PlacedPicture(bitmap, 5, 7);
        // ZPL's ^GFA carries the rows as hex inside the header. 800000 sets the first dot, and
        // 000010 sets dot 19, the fourth bit of the second row's third byte.
        var code = language switch { L.Zpl => PictureCode.Zpl(placed, false), L.Tspl => PictureCode.Tspl(placed), _ => PictureCode.Ezpl(placed) };

        var bytes = RawBytes.ToBytes(code);
        Assert.StartsWith(header, code);
        // TSPL and EZPL follow the header with raw bytes and a CRLF. TSPL's bits are inverted
        // (7F…EF), so a black dot is a 0 bit. Latin1 maps each byte to one char, so the bytes can
        // be compared as text.
        Assert.Equal(header + Encoding.Latin1.GetString(Convert.FromHexString(data)) + (data == "" ? "" : "\r\n"), Encoding.Latin1.GetString(bytes));
    }

    [Fact]
    public void Pcx_bytes_survive_ToBytes_next_to_text()
    {
        var bitmap = new MonoBitmap(20, 2) { [0, 0] = true };
        var pcx = PictureCode.Pcx(bitmap, 203);
        // The PCX is a 128-byte header plus two rows of 4 bytes each: the 3 bytes of 20 dots
        // rounded up to an even count, as PCX lines are.
        Assert.Equal(128 + 2 * 4, pcx.Length);
        // The header starts with manufacturer 0x0A, version 5, no run-length encoding, and 1 bit
        // per pixel.
        Assert.Equal([0x0A, 5, 0, 1], pcx[..4]);
        // Little-endian Xmax 19 and Ymax 1, which are the last dot indices, then 203 dpi
        // horizontally.
        Assert.Equal([19, 0, 1, 0, 203, 0], pcx[8..14]);
        // The row data is inverted and padded with ones, so the black first dot is the only 0 bit.
        Assert.Equal([0x7F, 0xFF, 0xFF, 0xFF], pcx[128..132]);

        var all = Enumerable.Range(0, 256).Select(b => (byte)b).ToArray();
        // The text, including characters outside ASCII, is written as UTF-8. Every byte value
        // wrapped by Encode comes back as itself, so binary pictures can share one string with
        // text.
        var code = "Ré🐀" + RawBytes.Encode(pcx) + RawBytes.Encode(all) + "\r\n";
        var expected = Encoding.UTF8.GetBytes("Ré🐀").Concat(pcx).Concat(all).Concat("\r\n"u8.ToArray());
        Assert.Equal(expected, RawBytes.ToBytes(code));
    }

    [Fact]
    public void PictureCode_turns_and_places_a_picture_like_its_object()
    {
        // 254 dpi is 10 dots a millimetre: a 20 × 10 mm text at (10, 10) is 200 × 100 dots.
        var doc = Label(254);
        var text = new TextObject { X = 10, Y = 10, WidthMm = 20, HeightMm = 10 };

        // The rasterizer returns a 200 × 100 box with its top-left dot black, and the result is
        // not null here.
        var placed = PictureCode.Text(new Rasterizer(), doc, text, "x", 10, 1)!;

        // A quarter turn about the centre (200, 150): 100 × 200 dots from (150, 50), the first dot now top-right.
        Assert.Equal((150, 50, 100, 200), (placed.X, placed.Y, placed.Bitmap.Width, placed.Bitmap.Height));
        Assert.True(placed.Bitmap[99, 0]);
    }

    /// <summary>Draws every object as its box at the printer's dpi, with the top-left dot black.</summary>
    private sealed class Rasterizer : ILabelRasterizer
    {
        /// <summary>
        /// Both calls ignore the content and size and return the object's box, so tests can check
        /// only placement and turning.
        /// </summary>
        public MonoBitmap Text(TextObject text, string value, decimal sizePt, int dpi) => Box(text, dpi);
        public MonoBitmap Image(LabelDocument doc, ImageObject image, int dpi) => Box(image, dpi);

        /// <summary>
        /// The cast truncates: 20 mm at 203 dpi is 159.8 dots, so 159. Only dot (0, 0) is set.
        /// </summary>
        private static MonoBitmap Box(LabelObject obj, int dpi)
            => new((int)(obj.WidthMm * dpi / 25.4m), (int)(obj.HeightMm * dpi / 25.4m)) { [0, 0] = true };
    }
}
