/*
 * Turns a label document into one TSPL command string. The public entry writes the page setup
 * (size, media sensing, finish, code page and direction), clears the buffer, hands each label
 * object to a per-call Context, and ends with a PRINT command. Context owns the growing command
 * text and a warning list: every drawing method appends to the text and reports anything it drops,
 * downgrades or reshapes to the list, and both go back in the result. Millimetre geometry becomes
 * printer dots through the document's DPI, and rotation is reduced to quarter turns. A turn is
 * applied either through a command's angle argument or by repositioning the box and swapping its
 * extents by hand. Barcodes use the printer's native commands where their content fits them, and
 * are otherwise drawn bar by bar.
 */
using System.Globalization;
using System.Text;
using Welvaria.Core.Barcodes;
using Welvaria.Core.Labels;

namespace Welvaria.Core.Printing;

/// <summary>Renders a <see cref="LabelDocument"/> as TSPL/TSPL2 for TSC, Argox and compatible printers.</summary>
public static class TsplRenderer
{
    /// <summary>
    /// Setup commands must come before CLS and the objects, and copies below 1 throw before
    /// anything is written. A media argument replaces the document's own media settings for this
    /// output only.
    /// </summary>
    public static PrinterCodeResult Render(
        LabelDocument doc, IReadOnlyDictionary<string, string>? data = null, int copies = 1,
        MediaSettings? media = null, ILabelRasterizer? rasterizer = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(copies, 1);
        var ctx = new Context(doc, data, rasterizer);
        var code = ctx.Code;
        code.Append(Inv($"SIZE {doc.Setup.WidthMm} mm,{doc.Setup.HeightMm} mm\r\n"));
        media ??= doc.Setup.Media;
        // Sensing values other than the three handled emit no sensing command, so the printer
        // keeps its current setting.
        code.Append(media.Sensing switch
        {
            MediaSensing.Gap => Inv($"GAP {media.GapMm} mm,0 mm\r\n"),
            MediaSensing.BlackMark => Inv($"BLINE {media.GapMm} mm,0 mm\r\n"),
            MediaSensing.Continuous => "GAP 0,0\r\n",
            _ => "",
        });
        // Cut sends SET CUTTER with a label count of at least 1, so a CutEvery of 0 still cuts
        // after every label. Warn returns its second argument, empty here, so a warning can stand
        // in a switch arm.
        code.Append(media.Finish switch
        {
            MediaFinish.TearOff => "SET CUTTER OFF\r\nSET PEEL OFF\r\nSET TEAR ON\r\n",
            MediaFinish.Peel => "SET CUTTER OFF\r\nSET PEEL ON\r\n",
            MediaFinish.Cut => Inv($"SET PEEL OFF\r\nSET CUTTER {Math.Max(1, media.CutEvery)}\r\n"),
            MediaFinish.Rewind => ctx.Warn("Rewind is not supported in TSPL output yet; the printer keeps its own setting."),
            _ => "",
        });
        code.Append("CODEPAGE UTF-8\r\n");
        // Rotated180 maps to DIRECTION 0 and Normal to DIRECTION 1, and any other orientation
        // warns and falls back to 1.
        code.Append(doc.Setup.Orientation switch
        {
            PrintOrientation.Normal => "DIRECTION 1\r\n",
            PrintOrientation.Rotated180 => "DIRECTION 0\r\n",
            _ => ctx.Warn($"Label orientation {doc.Setup.Orientation} is not supported in TSPL output yet; printed as Normal.", "DIRECTION 1\r\n"),
        });
        // CLS clears the image buffer after the setup commands and before any drawing command.
        code.Append("REFERENCE 0,0\r\nCLS\r\n");

        // Objects are drawn in list order, and types other than the five handled are skipped
        // without a warning.
        foreach (var obj in doc.Objects)
        {
            switch (obj)
            {
                case TextObject text: ctx.Text(text); break;
                case BarcodeObject bc: ctx.Barcode(bc); break;
                case ShapeObject shape: ctx.Shape(shape); break;
                case LineObject line: ctx.Line(line); break;
                case ImageObject image: ctx.Image(image); break;
            }
        }

        // Prints one set of copies labels, e.g. copies 3 gives "PRINT 1,3".
        code.Append(Inv($"PRINT 1,{copies}\r\n"));
        return new(code.ToString(), ctx.Warnings);
    }

    /// <summary>
    /// Formats every interpolated number with the invariant culture, so decimal millimetres keep a
    /// dot separator whatever the machine's culture.
    /// </summary>
    private static string Inv(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Per-render state: the command text being built and the warnings gathered, with the
    /// constructor parameters read by the drawing methods.
    /// </summary>
    private sealed class Context(LabelDocument doc, IReadOnlyDictionary<string, string>? data, ILabelRasterizer? rasterizer)
    {
        public StringBuilder Code { get; } = new();
        public List<string> Warnings { get; } = [];
        /// <summary>
        /// Millimetres to dots at the document's DPI, with midpoints rounded away from zero: 10 mm
        /// at 300 dpi is 118.11, giving 118, and 25.4 mm at 203 dpi is exactly 203.
        /// </summary>
        private int Dots(decimal mm) => (int)Math.Round(mm * doc.Setup.Dpi / 25.4m, MidpointRounding.AwayFromZero);
        /// <summary>
        /// Floors a size at one dot, so a very thin or zero-sized dimension still produces a mark.
        /// </summary>
        private int AtLeastOneDot(decimal mm) => Math.Max(1, Dots(mm));
        /// <summary>
        /// Records the message and hands back result, which lets a warning sit inside a switch
        /// expression that must yield command text.
        /// </summary>
        public string Warn(string message, string result = "") { Warnings.Add(message); return result; }

        public void Text(TextObject text)
        {
            // A value that can't be resolved yields null, already warned by Resolve, and the
            // object is dropped.
            if (Resolve(text) is not { } resolved)
                return;
            var (size, value) = TextFit.Fit(text, resolved);
            if (TextColor.ThermalWarning(text, "TSPL") is { } colorNote) Warn(colorNote);
            // White text is noted here and handled differently by the two paths below.
            var white = TextColor.PrintsWhiteOnThermal(text.Color);

            // Fonts the printer does not hold are drawn as a picture when a rasterizer is at hand.
            if (text.Font.Source != FontSource.PrinterResident && rasterizer is not null)
            {
                // A null from PictureCode.Text draws nothing, but the method still returns, so
                // this path does not fall back to a printer font.
                if (PictureCode.Text(rasterizer, doc, text, value, size, QuarterTurns(text)) is { } placed)
                    Code.Append(PictureCode.Tspl(placed, white));
                return;
            }

            if (white) Warn($"Text '{Label(text)}': white text in a printer font is not supported in TSPL output yet; printed black. Use a Windows font for white text.");
            if (text.Font.Source != FontSource.PrinterResident)
                // BLOCK only draws the printer's scalable fonts.
                Warn($"Text '{Label(text)}': {text.Font.Source} fonts are not supported in TSPL output yet; printed with the printer's scalable font.");
            var width = AtLeastOneDot(text.WidthMm);
            var height = AtLeastOneDot(text.HeightMm);
            // BLOCK rotates about its top-left corner; the object's own rotation pivots about its center.
            var turns = QuarterTurns(text);
            var (x, y) = Origin(text, turns, width, height);
            // The fitted size, rounded to a whole number and at least 1, is both the horizontal
            // and the vertical multiplier of the scalable font "0".
            var cell = Math.Max(1, (int)Math.Round(size));
            // BLOCK justification is 2 for centre and 3 for right, and 1 (left) for any other
            // alignment.
            var justification = text.Alignment switch { TextAlignment.Center => 2, TextAlignment.Right => 3, _ => 1 };
            // The arguments are the box origin and size in dots, the font, the angle in degrees,
            // the x and y scale, line spacing 0, the justification and the escaped text.
            Code.Append(Inv($"BLOCK {x},{y},{width},{height},\"0\",{turns * 90},{cell},{cell},0,{justification},\"{Escape(value)}\"\r\n"));
        }

        public void Image(ImageObject image)
        {
            // Rasterizing, placement and warnings are left to PictureCode, and a null result means
            // nothing is drawn.
            if (PictureCode.Image(rasterizer, doc, image, QuarterTurns(image), w => Warn(w)) is { } placed)
                Code.Append(PictureCode.Tspl(placed));
        }

        public void Barcode(BarcodeObject barcode)
        {
            // Unsupported symbologies are rejected before the field is resolved, so they produce
            // one warning and no extra "no value" warning.
            if (!BarcodeEncoder.IsSupported(barcode.Symbology))
            {
                Warn($"Barcode '{Label(barcode)}' skipped: {SymbologyNames.DisplayName(barcode.Symbology)} is not supported in TSPL output yet.");
                return;
            }
            if (Resolve(barcode) is not { } value)
                return;
            IEncodedSymbol symbol;
            // Data the encoder refuses ends in a skip warning rather than an exception out of
            // Render.
            try { symbol = BarcodeEncoder.Encode(barcode, value); }
            catch (BarcodeDataException ex) { Warn($"Barcode '{Label(barcode)}' skipped: {ex.Message}"); return; }
            // Two-dimensional symbols branch off here, and every other symbol is cast to
            // LinearSymbol below.
            if (symbol is MatrixSymbol matrix) { Matrix(barcode, matrix, value); return; }

            var linear = (LinearSymbol)symbol;
            var module = AtLeastOneDot(barcode.ModuleWidthMm);
            // The width check only warns; the barcode is still printed and may run past its box.
            if (linear.ModuleCount * module > Dots(barcode.WidthMm))
                Warn($"Barcode '{Label(barcode)}' is wider than its box ({linear.ModuleCount * module} dots needed, {Dots(barcode.WidthMm)} available).");
            var height = AtLeastOneDot(barcode.HeightMm);
            // With the human-readable line shown, the bars take four fifths of the height.
            var barHeight = barcode.ShowHumanReadable ? height * 4 / 5 : height;
            var turns = QuarterTurns(barcode);
            // The rotated position uses the symbol's own width, module count times module dots,
            // rather than the object's box width.
            var (x, y) = Origin(barcode, turns, linear.ModuleCount * module, height);
            // TSPL's text mode 2 prints the human-readable line centred, and 0 leaves it off.
            var textMode = barcode.ShowHumanReadable ? 2 : 0;
            var angle = turns * 90;
            switch (barcode.Symbology)
            {
                // Values with control characters or '!' can't go through manual mode's "!nnn"
                // notation, so they are drawn as bars.
                case Symbology.Code128 when value.Any(char.IsControl) || value.Contains('!'):
                    BarsAsGraphics(barcode, linear, x, y, turns, module, barHeight, height);
                    break;
                case Symbology.Code128:
                    // The value is encoded again with Code128 to get the start code and set
                    // switches, which ManualCode128 writes out.
                    Code.Append(Inv($"BARCODE {x},{y},\"128M\",{barHeight},{textMode},{angle},{module},{module},\"{ManualCode128(Code128.Encode(value))}\"\r\n"));
                    break;
                case Symbology.Code39:
                    // The Code 39 narrow bar is one module wide and the wide bar three, a 3:1
                    // ratio.
                    Code.Append(Inv($"BARCODE {x},{y},\"39\",{barHeight},{textMode},{angle},{module},{module * 3},\"{Escape(linear.Data)}\"\r\n"));
                    break;
                case Symbology.Ean13:
                    // Only the first 12 characters of the encoded data are sent; EAN-8 and UPC-A
                    // below send 7 and 11 in the same way.
                    Code.Append(Inv($"BARCODE {x},{y},\"EAN13\",{barHeight},{textMode},{angle},{module},{module},\"{Escape(linear.Data[..12])}\"\r\n"));
                    break;
                case Symbology.Ean8:
                    Code.Append(Inv($"BARCODE {x},{y},\"EAN8\",{barHeight},{textMode},{angle},{module},{module},\"{Escape(linear.Data[..7])}\"\r\n"));
                    break;
                case Symbology.UpcA:
                    Code.Append(Inv($"BARCODE {x},{y},\"UPCA\",{barHeight},{textMode},{angle},{module},{module},\"{Escape(linear.Data[..11])}\"\r\n"));
                    break;
                case Symbology.UpcE when linear.Data[0] == '0':
                    // Sends the six digits after the leading number system digit, leaving out
                    // everything from the eighth character on.
                    Code.Append(Inv($"BARCODE {x},{y},\"UPCE\",{barHeight},{textMode},{angle},{module},{module},\"{Escape(linear.Data[1..7])}\"\r\n"));
                    break;
                case Symbology.UpcE:
                    // TSPL's UPC-E only takes number system 0; the others are drawn as bars.
                    BarsAsGraphics(barcode, linear, x, y, turns, module, barHeight, height);
                    break;
                // A '!' in the element data would read as the escape too, so such values are drawn
                // as bars.
                case Symbology.Gs1_128 when value.Contains('!'):
                    BarsAsGraphics(barcode, linear, x, y, turns, module, barHeight, height);
                    break;
                case Symbology.Gs1_128:
                    // GS1-128 is Code 128 whose first codeword is FNC1.
                    var gs1 = Code128.Encode(Gs1.ToCode128Data(Gs1.Parse(value)));
                    // The printer's text is off (mode 0) here, and the caption comes from the
                    // encoder's HumanReadable text through CaptionUnder.
                    Code.Append(Inv($"BARCODE {x},{y},\"128M\",{barHeight},0,{angle},{module},{module},\"{ManualCode128(gs1)}\"\r\n"));
                    // With 80 of 100 dots used by bars, the caption starts 4 dots below them in a
                    // 16-dot strip as wide as the symbol.
                    if (barcode.ShowHumanReadable && turns == 0) CaptionUnder(x, y + barHeight + 4, linear.ModuleCount * module, height - barHeight - 4, linear.HumanReadable);
                    else if (barcode.ShowHumanReadable) Warn($"Barcode '{Label(barcode)}': the GS1 text line is not printed for rotated barcodes yet.");
                    break;
                default:
                    // A symbology that IsSupported accepts but no case above matches reaches this
                    // throw.
                    throw new InvalidOperationException();
            }
        }

        /// <summary>A QR Code or Data Matrix, each through the printer's native command where one exists.</summary>
        private void Matrix(BarcodeObject barcode, MatrixSymbol symbol, string value)
        {
            // Module size and the width warning follow the linear path, counted in symbol columns.
            var module = AtLeastOneDot(barcode.ModuleWidthMm);
            if (symbol.Columns * module > Dots(barcode.WidthMm))
                Warn($"Barcode '{Label(barcode)}' is wider than its box ({symbol.Columns * module} dots needed, {Dots(barcode.WidthMm)} available).");
            var turns = QuarterTurns(barcode);
            // Rotated symbols, and QR Codes with modules wider than 10 dots, are drawn as graphics.
            if (turns != 0 || barcode.Symbology == Symbology.QrCode && module > 10) { MatrixAsGraphics(barcode, symbol, turns, module); return; }
            // Native commands here are never rotated, so the object's own top-left corner is used.
            var x = Dots(barcode.X);
            var y = Dots(barcode.Y);
            switch (barcode.Symbology)
            {
                case Symbology.Gs1DataMatrix:
                    // DMATRIX takes the position, the area width and height in dots, the module
                    // size as "x" plus dots, the row and column counts, and the content. GS1 data
                    // is converted by Gs1PrinterData first.
                    Code.Append(Inv($"DMATRIX {x},{y},{symbol.Columns * module},{symbol.RowCount * module},x{module},{symbol.RowCount},{symbol.Columns},\"{DataMatrixContent(MatrixEncoder.Gs1PrinterData(value))}\"\r\n"));
                    break;
                case Symbology.QrCode:
                    // Model 2 with automatic mode.
                    Code.Append(Inv($"QRCODE {x},{y},{barcode.QrErrorCorrection},{module},A,0,M2,\"{Escape(value)}\"\r\n"));
                    break;
                default:
                    // Plain Data Matrix sends the raw value through DataMatrixContent.
                    Code.Append(Inv($"DMATRIX {x},{y},{symbol.Columns * module},{symbol.RowCount * module},x{module},{symbol.RowCount},{symbol.Columns},\"{DataMatrixContent(value)}\"\r\n"));
                    break;
            }
        }

        /// <summary>DMATRIX content in quotes: FNC1, the tilde, control bytes, quotes and non-ASCII characters are escaped.</summary>
        private static string DataMatrixContent(string data)
        {
            // Worked cases: FNC1 (char 241) becomes "~1", "~" becomes "~~", '"' becomes "~d034",
            // 'é' (233) becomes "~d233", and 'A' stays 'A'.
            var content = new StringBuilder();
            foreach (var c in data)
            {
                if (c == (char)241) content.Append("~1");                  // FNC1
                else if (c == '~') content.Append("~~");                    // tilde is the escape character itself
                else if (c < 0x20 || c == '"' || c > '~') content.Append(Inv($"~d{(int)c:000}")); // any other byte
                else content.Append(c);
            }
            return content.ToString();
        }

        /// <summary>Draws a matrix symbol through BAR commands, one per module run.</summary>
        private void MatrixAsGraphics(BarcodeObject barcode, MatrixSymbol symbol, int turns, int module)
        {
            var rows = symbol.RowCount;
            var cols = symbol.Columns;
            var x = Dots(barcode.X);
            var y = Dots(barcode.Y);
            // Odd turns recentre the symbol on the object's box centre, and the drawn grid has cols
            // rows and rows columns. A 180° turn keeps the top-left corner, since the extent is
            // unchanged.
            if (turns % 2 == 1)
            {
                (rows, cols) = (cols, rows);
                // The centre of the object's box minus half the swapped grid: a 21-module grid of
                // 4-dot modules centred at dot 200 starts at 200 − 42 = 158.
                x = Dots(barcode.X + barcode.WidthMm / 2) - cols * module / 2;
                y = Dots(barcode.Y + barcode.HeightMm / 2) - rows * module / 2;
            }
            // Each row is scanned left to right, and every unbroken run of dark modules becomes
            // one BAR one module tall, so a row 0110111 gives two BARs of 2 and 3 modules.
            for (var row = 0; row < rows; row++)
                for (var col = 0; col < cols;)
                {
                    if (!Dark(row, col, turns, symbol)) { col++; continue; }
                    var start = col;
                    while (col < cols && Dark(row, col, turns, symbol)) col++;
                    Code.Append(Inv($"BAR {x + start * module},{y + row * module},{(col - start) * module},{module}\r\n"));
                }
        }

        /// <summary>The dark modules with a quarter-turn clockwise applied.</summary>
        internal static bool Dark(int row, int col, int turns, MatrixSymbol symbol) =>
            (turns switch
            {
                1 => (symbol.RowCount - 1 - col, row),
                2 => (symbol.RowCount - 1 - row, symbol.Columns - 1 - col),
                3 => (col, symbol.Columns - 1 - row),
                _ => (row, col),
            }) is var (r, c) && symbol.Modules[r, c];

        /// <summary>Draws a linear symbol through BAR commands, one per run of dark modules; rotated ones are skipped.</summary>
        private void BarsAsGraphics(BarcodeObject barcode, LinearSymbol symbol, int x, int y, int turns, int module, int barHeight, int total)
        {
            // Rotated linear symbols have no BAR drawing here, so the barcode is dropped with a
            // warning.
            if (turns != 0) { Warn($"Barcode '{Label(barcode)}' skipped: this rotated barcode can't be sent to a TSPL printer yet."); return; }
            var modules = symbol.Modules;
            // Uses the same run scheme as MatrixAsGraphics, with each run of dark modules becoming
            // one BAR of barHeight.
            for (var i = 0; i < modules.Count;)
            {
                if (!modules[i]) { i++; continue; }
                var start = i;
                while (i < modules.Count && modules[i]) i++;
                Code.Append(Inv($"BAR {x + start * module},{y},{(i - start) * module},{barHeight}\r\n"));
            }
            if (barcode.ShowHumanReadable)
            {
                // Control characters in the human-readable text become spaces before printing.
                var caption = new string(symbol.HumanReadable.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
                CaptionUnder(x, y + barHeight + 4, modules.Count * module, total - barHeight - 4, caption);
            }
        }

        /// <summary>The human-readable line under a manually drawn barcode, where TSPL's own text option won't go.</summary>
        private void CaptionUnder(int x, int y, int width, int height, string text)
        {
            // The caption box is at least 10 dots tall. Its font size converts that height to
            // points at 72 per inch, at least 4: a 30-dot box at 300 dpi gives 7.2, rounded to 7.
            var box = Math.Max(10, height);
            var cell = Math.Max(4, (int)Math.Round(box * 72m / doc.Setup.Dpi));
            // The caption is centred (justification 2) and unrotated.
            Code.Append(Inv($"BLOCK {x},{y},{width},{box},\"0\",0,{cell},{cell},0,2,\"{Escape(text)}\"\r\n"));
        }

        /// <summary>Code 128 in the printer's manual mode: start code, code set switches and FNC1 are written as !nnn.</summary>
        private static string ManualCode128(Code128Symbol symbol)
        {
            // The first codeword is the start code, written as !103, !104 or !105. It also fixes
            // the starting set: 103 is A, 104 is B, and anything else is C.
            var words = symbol.Codewords;
            var builder = new StringBuilder(Inv($"!{words[0]:000}"));
            var set = words[0] switch { 103 => 'A', 104 => 'B', _ => 'C' };
            // The loop stops before the last two codewords, so they are never written.
            for (var i = 1; i < words.Count - 2; i++)
            {
                var word = words[i];
                switch (word)
                {
                    // FNC1
                    case 102: builder.Append("!102"); continue;
                    // A switch codeword is written only when it changes the set. When already in
                    // that set, e.g. 99 in set C, it falls through and is written as the data
                    // "99".
                    case 99: if (set != 'C') { builder.Append("!099"); set = 'C'; continue; } break;
                    case 100: if (set != 'B') { builder.Append("!100"); set = 'B'; continue; } break;
                    case 101: if (set != 'A') { builder.Append("!101"); set = 'A'; continue; } break;
                }
                // In set C each codeword becomes two digits, so 5 gives "05". In the other sets it
                // becomes the character codeword + 32, so 33 gives 'A', escaped for quotes.
                if (set == 'C') builder.Append(word.ToString("00", CultureInfo.InvariantCulture));
                else builder.Append(Escape(((char)(word + 32)).ToString()));
            }
            return builder.ToString();
        }

        public void Shape(ShapeObject shape)
        {
            var turns = QuarterTurns(shape);
            var (x, y) = TopLeft(shape, turns);
            // BOX, ELLIPSE and BAR have no angle argument, so rotation is the width and height swapping places.
            var (width, height) = turns % 2 == 1
                ? (AtLeastOneDot(shape.HeightMm), AtLeastOneDot(shape.WidthMm))
                : (AtLeastOneDot(shape.WidthMm), AtLeastOneDot(shape.HeightMm));
            // A filled shape's stroke is its smaller side, and an outline's stroke is capped at
            // that smaller side.
            var stroke = shape.Filled ? Math.Min(width, height) : Math.Min(AtLeastOneDot(shape.StrokeMm), Math.Min(width, height));
            if (shape.Kind == ShapeKind.Ellipse)
            {
                // A filled ellipse is an outline whose thickness is half its smaller side, e.g. a
                // 40×20-dot ellipse gets thickness 10.
                Code.Append(Inv($"ELLIPSE {x},{y},{width},{height},{Math.Max(1, shape.Filled ? Math.Min(width, height) / 2 : stroke)}\r\n"));
                return;
            }
            if (shape.Filled)
            {
                // Filled rectangles go as a plain BAR, so the corner radius is read only for
                // outlines.
                Code.Append(Inv($"BAR {x},{y},{width},{height}\r\n"));
                return;
            }
            // A radius that rounds to 0 dots leaves out the argument, giving square corners.
            var radius = Dots(shape.CornerRadiusMm);
            // Rounded corners go as BOX's radius argument.
            Code.Append(radius > 0
                ? Inv($"BOX {x},{y},{x + width},{y + height},{stroke},{radius}\r\n")
                : Inv($"BOX {x},{y},{x + width},{y + height},{stroke}\r\n"));
        }

        public void Line(LineObject line)
        {
            if (line.Style != LineStyle.Solid)
                Warn($"Line '{Label(line)}': {line.Style} lines are not supported in TSPL output yet; printed solid.");
            var turns = QuarterTurns(line);
            // The line runs from its box's top-left to its bottom-right and is held as a centre
            // plus a half-extent.
            var cx = line.X + line.WidthMm / 2;
            var cy = line.Y + line.HeightMm / 2;
            var dx = line.WidthMm / 2;
            var dy = line.HeightMm / 2;
            // Each turn rotates the half-extent (dx, dy) to (−dy, dx): a 20 mm wide, 0 mm high
            // line has (10, 0), and one turn makes it (0, 10), which is vertical.
            for (var i = 0; i < turns; i++) (dx, dy) = (-dy, dx);
            int x1 = Dots(cx - dx), y1 = Dots(cy - dy), x2 = Dots(cx + dx), y2 = Dots(cy + dy);
            var width = AtLeastOneDot(line.StrokeMm);
            // Axis-aligned results go as BAR, with a zero extent widened to the stroke: a
            // 0-dot-tall horizontal line with a 2-dot stroke becomes a 2-dot-tall bar.
            if (x1 == x2 || y1 == y2)
            {
                var w = Math.Abs(x2 - x1);
                var h = Math.Abs(y2 - y1);
                Code.Append(Inv($"BAR {Math.Min(x1, x2)},{Math.Min(y1, y2)},{Math.Max(w, width)},{Math.Max(h, width)}\r\n"));
                return;
            }
            // Any slanted line is drawn end to end, with the stroke as its thickness.
            Code.Append(Inv($"DIAGONAL {x1},{y1},{x2},{y2},{width}\r\n"));
        }

        private string? Resolve(IBindable obj)
        {
            // Null from BindingResolver becomes a skip warning that names the field when there is
            // one. The object must also be a LabelObject for the cast in the message.
            if (BindingResolver.Resolve(doc, obj, data) is { } value) return value;
            Warn($"'{Label((LabelObject)obj)}' skipped: no value{(obj.FieldName is { } f ? $" for field '{f}'" : "")}.");
            return null;
        }

        /// <summary>The rendered box's top-left dot: BOX/BAR/ELLIPSE have no angle argument,
        /// so a rotated object gets the pivot-centred box swapped and positioned by hand.</summary>
        private (int, int) TopLeft(LabelObject obj, int turns)
        {
            // Even turns keep the box as is, since a 180° turn covers the same extent.
            if (turns % 2 == 0) return (Dots(obj.X), Dots(obj.Y));
            var cx = obj.X + obj.WidthMm / 2;
            var cy = obj.Y + obj.HeightMm / 2;
            // Odd turns keep the centre and swap the extent: a 30×10 mm object at (10, 20) has its
            // centre at (25, 25), so its turned box starts at (20, 10) mm.
            return (Dots(cx - obj.HeightMm / 2), Dots(cy - obj.WidthMm / 2));
        }

        /// <summary>BLOCK and BARCODE position their box by its top-left corner and rotate in place, so a rotated
        /// object is moved to where its pivot-centred box now starts.</summary>
        private (int, int) Origin(LabelObject obj, int turns, int w, int h)
        {
            var (x, y) = TopLeft(obj, turns);
            // Each anchor is where the object's top-left corner lands after turning: top-right for
            // 90°, bottom-right for 180° and bottom-left for 270°. A 100×40-dot block turned 90°
            // anchors at x + 40.
            return turns switch
            {
                1 => (x + h, y),
                2 => (x + w, y + h),
                3 => (x, y + w),
                _ => (x, y),
            };
        }

        private int QuarterTurns(LabelObject obj)
        {
            // Normalises to 0–359, so −90 becomes 270 (3 turns) and 450 becomes 90 (1 turn).
            var angle = ((obj.Rotation % 360) + 360) % 360;
            // Any other angle warns and is drawn unrotated.
            if (angle % 90 != 0) { Warn($"'{Label(obj)}' rotated {obj.Rotation}°: only 0/90/180/270 are supported; printed unrotated."); return 0; }
            return (int)(angle / 90);
        }

        /// <summary>
        /// Uses the Name when set, otherwise the Id.
        /// </summary>
        private static string Label(LabelObject obj) => obj.Name ?? obj.Id;

        /// <summary>Double quotes inside TSPL text arguments must be escaped.</summary>
        private static string Escape(string value) => value.Replace("\"", "\\[\"]");
    }
}
