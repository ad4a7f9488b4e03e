using System.Globalization;
using System.Text;
using Welvaria.Core.Barcodes;
using Welvaria.Core.Labels;

namespace Welvaria.Core.Printing;

/// <summary>Renders a label document as DPL (Datamax / Honeywell) printer code.</summary>
/// <remarks>
/// Same contract as <see cref="ZplRenderer"/> and covering the same set of
/// objects. Positions are given in 1/10 mm (metric mode, "m") with dot size D11.
/// </remarks>
public static class DplRenderer
{
    private const char Stx = '\x02';
    /// <summary>
    /// Also the largest value of a four-digit field, so positions are held to it too.
    /// </summary>
    private const int MaxCopies = 9999;
    private const string Cr = "\r";

    public static PrinterCodeResult Render(
        LabelDocument doc,
        IReadOnlyDictionary<string, string>? data = null,
        int copies = 1,
        MediaSettings? media = null,
        ILabelRasterizer? rasterizer = null)
    {
        // At least one copy; zero or negative throws.
        ArgumentOutOfRangeException.ThrowIfLessThan(copies, 1);

        // DPL's "QNNNN" field holds at most 9999 labels, so a bigger count (a batch printing
        // thousands of labels) is printed as several runs, each with its own job setup.
        if (copies > MaxCopies)
        {
            var first = Render(doc, data, MaxCopies, media, rasterizer);
            var rest = Render(doc, data, copies - MaxCopies, media, rasterizer);
            // Both runs render the same document, so their warnings are the same and only one set
            // is kept. 25000 copies run as 9999, 9999 and 5002, and each run stores and erases its
            // own pictures.
            return new PrinterCodeResult(first.Code + rest.Code, first.Warnings);
        }

        var ctx = new Context(doc, data, rasterizer);
        var code = ctx.Code;
        // The media given to Render overrides the document's own setting.
        media ??= doc.Setup.Media;

        code.Append(media.Sensing switch
        {
            MediaSensing.Gap => $"{Stx}e{Cr}",
            MediaSensing.BlackMark => $"{Stx}r{Cr}",
            // Continuous has no gap/mark to find.
            MediaSensing.Continuous => Inv($"{Stx}c{ctx.LabelLength:0000}{Cr}"),
            _ => ""
        });

        code.Append(media.Finish switch
        {
            MediaFinish.TearOff => $"{Stx}KcSLT{Cr}",
            MediaFinish.Peel => $"{Stx}KcSLP{Cr}",
            MediaFinish.Cut => $"{Stx}KcSLC{Cr}",
            // Datamax has no rewind command; the printer keeps its own setting.
            MediaFinish.Rewind => ctx.Warn("Rewind is not sent in DPL output; the printer keeps its own setting."),
            _ => ""
        });

        // DPL cuts at every label when it cuts at all.
        if (media.Finish == MediaFinish.Cut && media.CutEvery > 1)
            ctx.Warn($"DPL output cuts at every label; 'cut every {media.CutEvery}' is not supported yet.");

        // Picture data must be defined before the job that uses it, so all stored
        // objects go ahead of the label format.
        int format = code.Length;
        code.Append(Inv($"{Stx}L{Cr}m{Cr}D11{Cr}"));

        if (doc.Setup.Orientation != PrintOrientation.Normal)
            ctx.Warn($"Label orientation {doc.Setup.Orientation} is not supported in DPL output yet; printed as Normal.");

        foreach (var obj in doc.Objects)
        {
            switch (obj)
            {
                case TextObject text:
                    ctx.Text(text);
                    break;
                case BarcodeObject barcode:
                    ctx.Barcode(barcode);
                    break;
                case ShapeObject shape:
                    ctx.Shape(shape);
                    break;
                case LineObject line:
                    ctx.Line(line);
                    break;
                case ImageObject image:
                    ctx.Image(image);
                    break;
            }
        }

        code.Append(Inv($"Q{copies:0000}{Cr}E{Cr}"));

        // Pictures go ahead of the format after everything is known; a label with
        // text, barcodes and a logo prints them all.
        code.Insert(format, ctx.Images.ToString());

        // Pictures stay in printer memory after the jobs finish, so they are
        // erased afterwards to leave the printer clean.
        if (ctx.PictureCount > 0)
        {
            for (int id = 1; id <= ctx.PictureCount; id++)
                code.Append($"{Stx}xCG{PictureName(id)}{Cr}");
            code.Append($"{Stx}zC{Cr}");
        }

        return new PrinterCodeResult(code.ToString(), ctx.Warnings);
    }

    /// <summary>Formats DPL command fields with the invariant culture.</summary>
    private static string Inv(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>DPL graphic names are 1 to 8 characters.</summary>
    private static string PictureName(int n) => Inv($"LW{n}");

    private sealed class Context(LabelDocument doc, IReadOnlyDictionary<string, string>? data, ILabelRasterizer? rasterizer)
    {
        public StringBuilder Code { get; } = new();
        public StringBuilder Images { get; } = new();
        public List<string> Warnings { get; } = [];

        private int Dpi => doc.Setup.Dpi;
        /// <summary>
        /// Millimetres to printer dots; 10 mm at 203 dpi is 79.92, giving 80.
        /// </summary>
        private int Dots(decimal mm) => (int)Math.Round(mm * Dpi / 25.4m, MidpointRounding.AwayFromZero);
        private int AtLeastOneDot(decimal mm) => Math.Max(1, Dots(mm));
        /// <summary>
        /// Dots back to 1/10 mm; 80 dots at 203 dpi is 100.09, giving 100.
        /// </summary>
        private int Units(decimal dots) => (int)Math.Round(dots * 254m / Dpi, MidpointRounding.AwayFromZero);

        /// <summary>Label height in DPL's 1/10 mm units.</summary>
        public int LabelLength => LabelUnits;

        /// <summary>
        /// For example 50.25 mm becomes 502.5 and rounds away from zero to 503.
        /// </summary>
        private int LabelUnits => (int)Math.Round(doc.Setup.HeightMm * 10, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Returns the given result so a warning can stand as a switch value that adds nothing to
        /// the code.
        /// </summary>
        public string Warn(string message, string result = "")
        {
            Warnings.Add(message);
            return result;
        }

        /// <summary>
        /// Converts a box rotated by whole quarters to the Datamax row and column of
        /// the corner the printer starts from: DPL measures rows from the bottom of the label.
        /// </summary>
        private (string Y, string X) Position(int turns, decimal left, decimal top, decimal width, decimal height)
        {
            // With no turn the printer starts from the bottom-left corner, so the box bottom (top
            // + height) gives the row.
            var (cx, cy) = turns switch
            {
                1 => (left, top),
                2 => (left + width, top),
                3 => (left + width, top + height),
                _ => (left, top + height)
            };

            // Rows and columns are four-digit fields, so both are held to 0 to 9999; a point below
            // the label bottom is pulled up to row 0.
            var labelY = Math.Clamp(LabelUnits - Units(cy), 0, MaxCopies);
            var x = Math.Clamp(Units(cx), 0, MaxCopies);
            return (Inv($"{labelY:0000}"), Inv($"{x:0000}"));
        }

        /// <summary>
        /// Stores a picture in printer memory as uncompressed PCX under the next
        /// picture name and places it on the label.
        /// </summary>
        private void Picture(PlacedPicture picture)
        {
            // Numbering starts at LW1, which matches the erase loop running from 1 to
            // PictureCount.
            int id = ++PictureCount;
            string name = PictureName(id);

            Images.Append($"{Stx}ICP{name}{Cr}")
                  .Append(RawBytes.Encode(PictureCode.Pcx(picture.Bitmap, Dpi)))
                  .Append("\r\n");

            var (y, x) = Position(0, picture.X, picture.Y, picture.Bitmap.Width, picture.Bitmap.Height);
            // The picture is always placed unrotated; any rotation has already been given to
            // PictureCode when the bitmap was made.
            Code.Append($"1Y11000{y}{x}{name}{Cr}");
        }

        public int PictureCount { get; private set; }

        public void Text(TextObject text)
        {
            if (TextColor.ThermalWarning(text, "DPL") is string warning)
                Warn(warning);

            // White text is written between a mode switch and its reset; when no line
            // was written, the switch is dropped again.
            if (!TextColor.PrintsWhiteOnThermal(text.Color)) { Lines(text); return; }
            // If Lines wrote nothing, the builder is cut back to this mark so no empty A1/A2 pair
            // is left.
            int mark = Code.Length;
            Code.Append("A1\r");
            int begun = Code.Length;
            Lines(text);
            if (Code.Length == begun)
                Code.Length = mark;
            else
                Code.Append("A2\r");
        }

        private void Lines(TextObject text)
        {
            string? value = Resolve(text);
            if (value is null) return;

            var (size, clipped) = TextFit.Fit(text, value);
            value = clipped;

            // Any font other than a printer's built-in one is drawn as a picture.
            if (text.Font.Source != FontSource.PrinterResident && rasterizer is not null)
            {
                var picture = PictureCode.Text(rasterizer, doc, text, value, size, QuarterTurns(text));
                if (picture is not null) Picture(picture);
                return;
            }

            // Anything above '~' counts, including all non-ASCII characters.
            if (value.Any(c => c > '~'))
                Warn($"Text '{Label(text)}' has characters outside ASCII; they depend on the printer's symbol set.");

            int turns = QuarterTurns(text);
            // The point size field has four digits; 999 is the top size here.
            int charPoints = Math.Clamp((int)Math.Round(size), 4, 999);
            // Points to dots at 72 points per inch; 12 pt at 203 dpi gives 34 dots, also used as
            // the line height.
            int cellDots = (int)Math.Round(charPoints * Dpi / 72.0);
            int boxWidth = Dots(text.WidthMm);
            // A 10 mm box at 203 dpi is 80 dots, so 12 pt text gets 2 lines; a box smaller than
            // one line still gets 1.
            int rows = Math.Max(1, Dots(text.HeightMm) / Math.Max(1, cellDots));

            var lines = TextLayout.Wrap(value, cellDots, boxWidth);
            if (lines.Count > rows)
            {
                Warn($"Text '{Label(text)}' needs {lines.Count} lines but its box holds {rows}; the rest is not printed.");
                lines = lines.Take(rows).ToList();
            }

            // Bold text uses S00, other text S01.
            string style = text.Font.Bold ? "S00" : "S01";

            for (int i = 0; i < lines.Count; i++)
            {
                int lineDots = (int)Math.Ceiling(TextLayout.Width(lines[i], cellDots));
                // A line wider than the box gives a negative offset, which is clipped to 0 below,
                // so it starts at the left edge.
                int lineOffset = text.Alignment switch
                {
                    TextAlignment.Center => (boxWidth - lineDots) / 2,
                    TextAlignment.Right => boxWidth - lineDots,
                    _ => 0
                };

                // Lines are aligned inside the box at its unrotated position, then the
                // whole box is rotated about its center like every other object.
                var (left, top, width, height) = RotatedPiece(text, turns, Math.Max(0, lineOffset), i * cellDots, lineDots, cellDots);
                var (y, x) = Position(turns, left, top, width, height);

                // Rotation, scalable font 9, the style, the position, then the point
                // size for width and height and the text.
                Code.Append(Inv($"{turns + 1}911{style}{y}{x}{charPoints:0000}{charPoints:0000}{Clean(lines[i])}{Cr}"));
            }
        }

        public void Image(ImageObject image)
        {
            var picture = PictureCode.Image(rasterizer, doc, image, QuarterTurns(image),
                w => { Warn(w); return; });
            if (picture is not null) Picture(picture);
        }

        /// <summary>
        /// Linear barcode record: rotation + type letter + wide bar + narrow bar +
        /// bar height (3 digits, printer units) + row + column + data + CR. 2D codes
        /// go through <see cref="Matrix"/>.
        /// </summary>
        public void Barcode(BarcodeObject barcode)
        {
            if (!BarcodeEncoder.IsSupported(barcode.Symbology))
            {
                Warn($"Barcode '{Label(barcode)}' skipped: {SymbologyNames.DisplayName(barcode.Symbology)} is not supported in DPL output yet.");
                return;
            }

            // Human-readable off: the small-letter type code leaves the text out.
            char Id(char upper) => barcode.ShowHumanReadable ? upper : char.ToLowerInvariant(upper);

            string? value = Resolve(barcode);
            if (value is null) return;

            IEncodedSymbol encoded;
            // Data the symbology can't hold makes the encoder throw; the barcode is then skipped
            // with its message.
            try { encoded = BarcodeEncoder.Encode(barcode, value); }
            catch (BarcodeDataException ex)
            {
                Warn($"Barcode '{Label(barcode)}' skipped: {ex.Message}");
                return;
            }

            // Multiplier of 1 is the finest module; DPL allows 1 to 61.
            int module = Math.Min(AtLeastOneDot(barcode.ModuleWidthMm), 61);
            int turns = QuarterTurns(barcode);

            // 2D codes branch off before the linear width check and bar height.
            if (encoded is MatrixSymbol matrix)
            {
                Matrix(barcode, matrix, value, module, turns);
                return;
            }

            var symbol = (LinearSymbol)encoded;

            // Too wide only warns; the code is still written.
            if (symbol.ModuleCount * module > Dots(barcode.WidthMm))
                Warn($"Barcode '{Label(barcode)}' is wider than its box ({symbol.ModuleCount * module} dots needed, {Dots(barcode.WidthMm)} available).");

            int height = AtLeastOneDot(barcode.HeightMm);
            // With human-readable text on, the bars take four fifths of the height; 100 dots gives
            // 80.
            int barHeight = barcode.ShowHumanReadable
                ? height * 4 / 5
                : height;
            // The bar height field has three digits, so it is held to 1 to 999.
            int barHeightUnits = Math.Clamp(Units(barHeight), 1, 999);

            // The box uses the full height, text band included.
            var (left, top, width, boxHeight) = Box(barcode, turns, symbol.ModuleCount * module, height);
            var (y, x) = Position(turns, left, top, width, boxHeight);
            int rotation = turns + 1;

            char mul = Multiplier(module);

            // DPL uses "&" as the escape in Code 128 data, so data holding it can't be sent.
            if (barcode.Symbology is Symbology.Code128 or Symbology.Gs1_128 && value.Contains('&'))
            {
                Warn($"Barcode '{Label(barcode)}' skipped: DPL has no way to send \"&\" in Code 128 data.");
                return;
            }

            switch (barcode.Symbology)
            {
                case Symbology.Code128:
                {
                    Code.Append(Inv($"{rotation}{Id('E')}{mul}{mul}{barHeightUnits:000}{y}{x}{ManualCode128(Code128.Encode(value))}{Cr}"));
                    break;
                }
                case Symbology.UpcA:
                    Code.Append(Inv($"{rotation}{Id('B')}{mul}{mul}{barHeightUnits:000}{y}{x}{symbol.Data[..11]}{Cr}"));
                    break;
                // This guarded case must stay ahead of the plain UpcE case, which would otherwise
                // catch every UPC-E value.
                case Symbology.UpcE when symbol.Data[0] == '0':
                    // DPL's UPC-E takes number system 0.
                    Code.Append(Inv($"{rotation}{Id('C')}{mul}{mul}{barHeightUnits:000}{y}{x}{symbol.Data[1..7]}{Cr}"));
                    break;
                case Symbology.UpcE:
                    Warn($"Barcode '{Label(barcode)}' skipped: DPL's UPC-E takes number system 0 only.");
                    break;
                case Symbology.Ean13:
                    Code.Append(Inv($"{rotation}{Id('F')}{mul}{mul}{barHeightUnits:000}{y}{x}{symbol.Data[..12]}{Cr}"));
                    break;
                case Symbology.Ean8:
                    Code.Append(Inv($"{rotation}{Id('G')}{mul}{mul}{barHeightUnits:000}{y}{x}{symbol.Data[..7]}{Cr}"));
                    break;
                case Symbology.Code39:
                    // Code 39 is sent with the wide bar three times the narrow one.
                    Code.Append(Inv($"{rotation}{Id('A')}{Multiplier(module * 3)}{mul}{barHeightUnits:000}{y}{x}{symbol.Data}{Cr}"));
                    break;
                case Symbology.Gs1_128:
                {
                    var code128 = Code128.Encode(Gs1.ToCode128Data(Gs1.Parse(value)));
                    // The small 'e' always turns the printer's own text off; when a text line is
                    // wanted, Caption writes it from the symbol's human-readable form.
                    Code.Append(Inv($"{rotation}e{mul}{mul}{barHeightUnits:000}{y}{x}{ManualCode128(code128)}{Cr}"));

                    // The human-readable line is printed as separate text below an
                    // unrotated code, in the space left under the bars.
                    if (!barcode.ShowHumanReadable) break;
                    // The caption starts 4 dots under the bars and takes the rest of the height;
                    // with 100 dots and 80 for bars it gets 16.
                    if (turns == 0)
                        Caption(left, top + barHeight + 4, symbol.ModuleCount * module, height - barHeight - 4, symbol.HumanReadable);
                    else
                        Warn($"Barcode '{Label(barcode)}': the GS1 text line is not printed for rotated barcodes yet.");
                    break;
                }
                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// DPL Code 128 data: the start set letter, then "&amp;G" for FNC1 and
        /// "&amp;D", "&amp;E", "&amp;F" to switch to sets C, B and A.
        /// </summary>
        private static string ManualCode128(Code128Symbol symbol)
        {
            var codes = symbol.Codewords;
            // Start codes 103, 104 and 105 stand for sets A, B and C; anything else is taken as C.
            char set = codes[0] switch { 103 => 'A', 104 => 'B', _ => 'C' };
            var text = new StringBuilder(set.ToString());

            // The loop skips the start code at index 0 and the last two codewords, the check value
            // and the stop code; for [104, 33, 34, check, 106] only 33 and 34 are written.
            for (int i = 1; i < codes.Count - 2; i++)
            {
                int code = codes[i];

                switch (code)
                {
                    case 102:
                        text.Append("&G");  // FNC1
                        continue;
                    // Already in the target set, the value is not a switch (99 in set C is the
                    // digits "99", 100 in B and 101 in A are other functions), so it falls through
                    // and is written as a character.
                    case 99:
                        if (set != 'C') { text.Append("&D"); set = 'C'; continue; }
                        break;
                    case 100:
                        if (set != 'B') { text.Append("&E"); set = 'B'; continue; }
                        break;
                    case 101:
                        if (set != 'A') { text.Append("&F"); set = 'A'; continue; }
                        break;
                }

                // Set C writes each value as two digits (5 gives "05"); sets A and B write value +
                // 32 as ASCII (33 gives 'A').
                if (set == 'C')
                    text.Append(code.ToString("00", CultureInfo.InvariantCulture));
                else if (set == 'A' && code >= 64)
                {
                    // Set A control characters are sent shifted up by 96.
                    int value = code - 64;
                    // Values 64 to 95 are control characters 0 to 31; for example 77 is 13 and
                    // goes out as 'm'.
                    text.Append(value switch
                    {
                        0 => '`',
                        <= 26 => (char)('a' + value - 1),
                        27 => '{',
                        28 => '|',
                        29 => '}',
                        30 => '~',
                        _ => '\x7f'
                    });
                }
                else
                    text.Append((char)(code + 32));
            }

            return text.ToString();
        }

        /// <summary>Writes a QR Code or Data Matrix record.</summary>
        private void Matrix(BarcodeObject barcode, MatrixSymbol symbol, string value, int module, int turns)
        {
            // Too wide only warns; the record is still written unless skipped below.
            if (symbol.Columns * module > Dots(barcode.WidthMm))
                Warn($"Barcode '{Label(barcode)}' is wider than its box ({symbol.Columns * module} dots needed, {Dots(barcode.WidthMm)} available).");

            if (barcode.Symbology == Symbology.Gs1DataMatrix)
            {
                Warn($"Barcode '{Label(barcode)}' skipped: GS1 Data Matrix (FNC1) is not documented for DPL printers.");
                return;
            }

            // The data is the record's last field and ends at the CR, so it may
            // hold no line breaks.
            if (value.Contains('\r') || value.Contains('\n'))
            {
                Warn($"Barcode '{Label(barcode)}' skipped: line breaks in 2D barcode data can't be sent in DPL.");
                return;
            }

            var (left, top, width, height) = Box(barcode, turns, symbol.Columns * module, symbol.RowCount * module);
            var (y, x) = Position(turns, left, top, width, height);

            char mul = Multiplier(module);

            if (barcode.Symbology == Symbology.QrCode)
            {
                // Model 2, the error correction level and automatic data mode "A",
                // then the data; the record ends with a second CR.
                Code.Append(Inv($"{turns + 1}W1D{mul}{mul}000{y}{x}2,{barcode.QrErrorCorrection}A,{value}{Cr}{Cr}"));
                return;
            }

            // Data Matrix record: fixed parameter fields, then the data.
            Code.Append(Inv($"{turns + 1}W1c{mul}{mul}000{y}{x}2000000000{value}{Cr}"));
        }

        /// <summary>
        /// The GS1 text line under an unrotated code, centered in the band
        /// reserved below the bars.
        /// </summary>
        private void Caption(decimal left, decimal top, int width, int height, string text)
        {
            // Point size from the band's height, at least 4.
            int points = Math.Max(4, (int)Math.Round((double)Math.Max(8, height) * 72 / Dpi));
            // Back from points to dots to measure the line; 6 pt at 203 dpi is 17 dots.
            int cellDots = (int)Math.Round(points * Dpi / 72.0);
            int lineDots = (int)Math.Ceiling(TextLayout.Width(text, cellDots));
            // Centered in the band; text wider than the band starts at its left edge.
            var (y, x) = Position(0, left + Math.Max(0, (width - lineDots) / 2), top, lineDots, cellDots);

            // Plain font, same point size for width and height.
            Code.Append(Inv($"1911S01{y}{x}{points:0000}{points:0000}{Clean(text)}{Cr}"));
        }

        /// <summary>Filled box drawn with the "l" line graphic.</summary>
        private void Fill(decimal left, decimal top, decimal w, decimal h)
        {
            var (y, x) = Position(0, left, top, w, h);

            // Width and height are at least one unit, so a thin line still prints.
            Code.Append(Inv($"1X11000{y}{x}l{Math.Max(1, Units(w)):0000}{Math.Max(1, Units(h)):0000}{Cr}"));
        }

        public void Shape(ShapeObject shape)
        {
            int turns = QuarterTurns(shape);
            var (outerLeft, outerTop) = TopLeft(shape, turns);
            int unrotatedWidth = AtLeastOneDot(shape.WidthMm);
            int unrotatedHeight = AtLeastOneDot(shape.HeightMm);
            // At 90 or 270 degrees the box lies across, so width and height swap.
            int outerWidth = turns % 2 == 0 ? unrotatedWidth : unrotatedHeight;
            int outerHeight = turns % 2 == 0 ? unrotatedHeight : unrotatedWidth;
            int w = outerWidth;
            int h = outerHeight;

            if (shape.Kind == ShapeKind.Ellipse)
            {
                // One dot of difference is allowed, as rounding width and height to dots can part
                // them.
                if (Math.Abs(w - h) > 1 || shape.Filled)
                {
                    Warn($"Ellipse '{Label(shape)}' skipped: DPL draws only outlined circles.");
                    return;
                }

                // Circle graphic "C" placed at the center of the box, with its size
                // given from half the box width.
                int diameter = Units(w / 2m);
                // The circle is placed by its center, in 1/10 mm; an 80 dot box at 203 dpi gives a
                // size of 40 dots, that is 50.
                int labelY = Math.Clamp(LabelUnits - Units(outerTop + outerHeight / 2m), 0, MaxCopies);
                int x = Math.Clamp(Units(outerLeft + outerWidth / 2m), 0, MaxCopies);
                Code.Append(Inv($"1X11000{labelY:0000}{x:0000}C0010001{diameter:0000}{Cr}"));
                return;
            }

            if (shape.CornerRadiusMm > 0)
                Warn($"Rectangle '{Label(shape)}': DPL has no rounded corners; printed square.");

            if (shape.Filled)
            {
                Fill(outerLeft, outerTop, outerWidth, outerHeight);
            }
            else
            {
                // Outlined box "b": width, height, then the two line thicknesses.
                int thickness = Math.Max(1, Units(Math.Min(AtLeastOneDot(shape.StrokeMm), Math.Min(outerWidth, outerHeight))));
                // The stroke is at least one dot and never thicker than the box's shorter side.
                var (y, x) = Position(0, outerLeft, outerTop, outerWidth, outerHeight);
                Code.Append(Inv($"1X11000{y}{x}b{Units(outerWidth):0000}{Units(outerHeight):0000}{thickness:0000}{thickness:0000}{Cr}"));
            }
        }

        public void Line(LineObject line)
        {
            if (line.Style != LineStyle.Solid)
                Warn($"Line '{Label(line)}': {line.Style} lines are not supported in DPL output yet; printed solid.");

            // A turned line reaches from the middle one way and back the other.
            int turns = QuarterTurns(line);
            decimal centerX = line.X + line.WidthMm / 2, centerY = line.Y + line.HeightMm / 2;
            decimal halfX = line.WidthMm / 2, halfY = line.HeightMm / 2;
            // Each turn maps (x, y) to (-y, x), a quarter turn; a 20 mm wide flat line with one
            // turn gives halfX 0 and halfY 10, a vertical line.
            for (int i = 0; i < turns; i++) { (halfX, halfY) = (-halfY, halfX); }
            int x1 = Dots(centerX - halfX), y1 = Dots(centerY - halfY);
            int x2 = Dots(centerX + halfX), y2 = Dots(centerY + halfY);

            // DPL has no diagonal lines: only horizontal and vertical segments are
            // drawn, as filled boxes of that size.
            int thickness = AtLeastOneDot(line.StrokeMm);
            int width = Math.Abs(x2 - x1), height = Math.Abs(y2 - y1);

            // The slant is judged after rounding to dots, so a slope under half a dot at each end
            // counts as straight.
            if (height != 0 && width != 0)
            {
                Warn($"Line '{Label(line)}' skipped: DPL has no diagonal lines.");
                return;
            }

            // The zero side takes the stroke thickness so the line still has width; coordinates
            // are in dots, as Fill expects.
            Fill(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(width, thickness), Math.Max(height, thickness));
        }

        private string? Resolve(IBindable obj)
        {
            string? value = BindingResolver.Resolve(doc, obj, data);

            // Every object without a value is reported and then left off the label.
            if (value is null)
                _ = Warn($"'{Label((LabelObject)obj)}' skipped: no value{(obj.FieldName is { } f ? $" for field '{f}'" : "")}.");

            return value;
        }

        /// <summary>
        /// Top-left corner in dots of the box as it lies on the label: a box turned
        /// by 90 or 270 degrees swaps width and height about its center.
        /// </summary>
        private (int X, int Y) TopLeft(LabelObject obj, int turns)
        {
            // At 0 or 180 degrees the box keeps its place and size.
            if (turns % 2 == 0)
                return (Dots(obj.X), Dots(obj.Y));

            decimal centerX = obj.X + obj.WidthMm / 2m;
            decimal centerY = obj.Y + obj.HeightMm / 2m;

            return (Dots(centerX - obj.HeightMm / 2m), Dots(centerY - obj.WidthMm / 2m));
        }

        /// <summary>A symbol of the given size at the object's corner, rotated like the object.</summary>
        private (decimal Left, decimal Top, decimal Width, decimal Height) Box(LabelObject obj, int turns, int w, int h)
            => RotatedPiece(obj, turns, 0, 0, w, h);

        /// <summary>A piece of the box at (<paramref name="dx"/>, <paramref name="dy"/>) inside it, rotated like the box.</summary>
        private (decimal Left, decimal Top, decimal Width, decimal Height) RotatedPiece(
            LabelObject obj, int turns, decimal dx, decimal dy, decimal w, decimal h)
        {
            // Rotate the piece's center around the box center, then take the
            // rotated piece's top-left corner.
            int left = Dots(obj.X), top = Dots(obj.Y);
            // The center comes from the box already rounded to dots, so pieces rotate about the
            // same point as the box.
            decimal centerX = left + Dots(obj.WidthMm) / 2m, centerY = top + Dots(obj.HeightMm) / 2m;
            decimal relX = left + dx + w / 2m - centerX, relY = top + dy + h / 2m - centerY;

            for (int i = 0; i < turns; i++)
                (relX, relY) = (-relY, relX);

            decimal pieceWidth = turns % 2 == 0 ? w : h;
            decimal pieceHeight = turns % 2 == 0 ? h : w;

            // Decimal Math.Round defaults to rounding halves to even, not away from zero like
            // Dots.
            return (Math.Round(centerX + relX - pieceWidth / 2m),
                    Math.Round(centerY + relY - pieceHeight / 2m),
                    pieceWidth, pieceHeight);
        }

        private int QuarterTurns(LabelObject obj)
        {
            // Negative angles wrap around: -90 becomes 270, that is 3 turns.
            decimal degrees = ((obj.Rotation % 360) + 360) % 360;

            // A turn that is not a whole quarter, such as 45, is printed unrotated with a warning.
            if (degrees % 90 != 0)
            {
                _ = Warn($"'{Label(obj)}' rotated {obj.Rotation}°: only 0/90/180/270 are supported; printed unrotated.");
                return 0;
            }

            return (int)(degrees / 90);
        }

        /// <summary>DPL bar multiplier digit: 1-9 first, then A-Z (10-35), then a-z (36-61).</summary>
        private static char Multiplier(int value) => value switch
        {
            <= 1 => '1',
            <= 9 => (char)('0' + value),
            <= 35 => (char)('A' + value - 10),
            _ => (char)('a' + Math.Min(value, 61) - 36)
        };

        /// <summary>
        /// The name is used when set, otherwise the id.
        /// </summary>
        private static string Label(LabelObject obj) => obj.Name ?? obj.Id;

        private static string Clean(string value)
        {
            // A record ends at CR, so line breaks become spaces; 255 characters at most are kept.
            string s = value.Replace(Cr, " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal);
            return s.Length <= 255 ? s : s[..255];
        }
    }
}
