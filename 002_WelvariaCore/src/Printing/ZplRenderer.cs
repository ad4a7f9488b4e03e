/*
 * Turns a label document into one ZPL format string, from ^XA to ^XZ, plus a list of warnings for
 * anything printed differently or skipped. Render writes the page size, orientation and media
 * commands. It then passes each label object, by type, to a per-call Context and ends with an
 * optional ^PQ copy count. Context owns the StringBuilder that every object method appends to, and
 * the warnings list, so fields appear in the order of doc.Objects. Millimetre positions and sizes
 * go through Dots at the document's dpi. Rotations are reduced to quarter turns, which decide
 * between native printer commands and drawn graphics.
 */
using System.Globalization;
using System.Text;
using Welvaria.Core.Barcodes;
using Welvaria.Core.Labels;

namespace Welvaria.Core.Printing;

/// <summary>
/// Renders a label document to ZPL for thermal printers, collecting a warning for
/// anything that cannot be printed exactly as designed.
/// </summary>
public static class ZplRenderer
{
    /// <summary>
    /// Builds the whole format in one pass. A null media falls back to the document's own media
    /// settings, and a null rasterizer sends non-printer fonts down the printer-font path with a
    /// warning.
    /// </summary>
    public static ZplResult Render(LabelDocument doc, IReadOnlyDictionary<string, string>? data = null,
        int copies = 1, MediaSettings? media = null, ILabelRasterizer? rasterizer = null)
    {
        // Zero or negative copy counts throw ArgumentOutOfRangeException before any output is
        // built.
        ArgumentOutOfRangeException.ThrowIfLessThan(copies, 1);

        var context = new Context(doc, data, rasterizer);
        var zpl = context.Zpl;
        // ^XA opens the format and ^CI28 selects UTF-8, so field data can carry non-ASCII text as
        // it is.
        zpl.Append("^XA\n^CI28\n");
        // Print width and label length are the setup size in dots, so a 50 mm width at 203 dpi
        // gives round(399.6) = 400 dots. ^LH0,0 puts the label home at the top-left corner, so
        // every ^FO below is absolute.
        zpl.Append(Inv($"^PW{context.Dots(doc.Setup.WidthMm)}\n^LL{context.Dots(doc.Setup.HeightMm)}\n^LH0,0\n"));
        // Only Normal and Rotated180 map to ^PON and ^POI. Any other orientation is recorded as a
        // warning, and Warn hands back ^PON as the text to append.
        zpl.Append(doc.Setup.Orientation switch
        {
            PrintOrientation.Normal => "^PON\n",
            PrintOrientation.Rotated180 => "^POI\n",
            _ => context.Warn($"Label orientation {doc.Setup.Orientation} is not supported in ZPL output yet; printed as Normal.", "^PON\n"),
        });

        // A caller's media replaces the document's media as a whole object, not field by field.
        media ??= doc.Setup.Media;
        // Sensing and finish values outside these cases append nothing, so no ^MN or ^MM command
        // is sent for them.
        zpl.Append(media.Sensing switch
        {
            MediaSensing.Gap => "^MNY\n",
            MediaSensing.BlackMark => "^MNM\n",
            MediaSensing.Continuous => "^MNN\n",
            _ => "",
        });
        zpl.Append(media.Finish switch
        {
            MediaFinish.TearOff => "^MMT\n",
            MediaFinish.Peel => "^MMP\n",
            MediaFinish.Cut => "^MMC\n",
            MediaFinish.Rewind => "^MMR\n",
            _ => "",
        });
        // Cut is still emitted as ^MMC; a cut interval above one only adds a warning.
        if (media.Finish == MediaFinish.Cut && media.CutEvery > 1)
            context.Warn($"ZPL output cuts after every label; 'cut every {media.CutEvery}' is not supported yet.");

        // Objects are written in document order, which becomes the order of their fields in the
        // ZPL. Object types not matched below are passed over without a warning.
        foreach (var obj in doc.Objects)
        {
            switch (obj)
            {
                case TextObject text:
                    context.Text(text);
                    break;
                case ImageObject image:
                    context.Image(image);
                    break;
                case BarcodeObject barcode:
                    context.Barcode(barcode);
                    break;
                case ShapeObject shape:
                    context.Shape(shape);
                    break;
                case LineObject line:
                    context.Line(line);
                    break;
            }
        }

        // ^PQ is left out for a single copy.
        if (copies > 1) zpl.Append(Inv($"^PQ{copies}\n"));
        zpl.Append("^XZ\n");
        return new ZplResult(zpl.ToString(), context.Warnings);
    }

    /// <summary>
    /// Warnings name an object by its Name, or by its Id when it has none.
    /// </summary>
    private static string Label(LabelObject obj) => obj.Name ?? obj.Id;

    /// <summary>
    /// Formats interpolated numbers with the invariant culture, so separators never follow the
    /// machine's locale.
    /// </summary>
    private static string Inv(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Holds the state of one Render call: the output buffer, the warnings, and the document, data
    /// and rasterizer that every object method reads.
    /// </summary>
    private sealed class Context(LabelDocument doc, IReadOnlyDictionary<string, string>? data, ILabelRasterizer? rasterizer)
    {
        /// <summary>
        /// Serves both as the upward shift for QR origins and as the smallest text height in dots.
        /// </summary>
        private const int QrTopOffsetDots = 10;

        public StringBuilder Zpl { get; } = new();
        public List<string> Warnings { get; } = [];

        /// <summary>
        /// Converts millimetres to dots at the document's dpi, rounding halves away from zero. For
        /// example, 10 mm at 203 dpi is 79.92, so 80 dots.
        /// </summary>
        public int Dots(decimal mm)
            => (int)Math.Round(mm * doc.Setup.Dpi / 25.4m, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Used for strokes and module sizes, where a zero-dot result would draw nothing.
        /// </summary>
        private int AtLeastOneDot(decimal mm) => Math.Max(1, Dots(mm));

        /// <summary>
        /// Returns result so a warning can be raised inside an expression, as the orientation
        /// switch in Render does.
        /// </summary>
        public string Warn(string message, string result = "")
        {
            Warnings.Add(message);
            return result;
        }

        public void Text(TextObject text)
        {
            // A missing value skips the object; Resolve has already recorded the warning.
            string? value = Resolve(text);
            if (value == null) return;
            (decimal size, value) = TextFit.Fit(text, value);

            string? warning = TextColor.ThermalWarning(text, "ZPL");
            if (warning != null) Warn(warning);
            // White text is drawn with ^FR, which reverses the field against what is already
            // printed beneath it.
            bool reversed = TextColor.PrintsWhiteOnThermal(text.Color);

            var (x, y, quarterTurns) = Place(text);

            // Fonts other than the printer's own are rendered to a monochrome bitmap
            // when a rasterizer is available.
            if (text.Font.Source != FontSource.PrinterResident && rasterizer != null)
            {
                // This path returns even when no picture comes back, so the text is then left out
                // rather than printed in a printer font.
                var picture = PictureCode.Text(rasterizer, doc, text, value, size, quarterTurns);
                if (picture != null) Zpl.Append(PictureCode.Zpl(picture, reversed));
                return;
            }

            // The font height converts points to dots with a floor of 10. For example, 10 pt at
            // 203 dpi gives round(28.19) = 28 dots.
            int height = Math.Max(QrTopOffsetDots, (int)Math.Round(size * doc.Setup.Dpi / 72m));
            // The field block gets as many lines as fit in the box height, at least one. A 10 mm
            // box at 203 dpi is 80 dots, so 80 / 28 = 2 lines.
            int lines = Math.Max(1, Dots(text.HeightMm) / height);
            char justification = text.Alignment switch
            {
                TextAlignment.Center => 'C',
                TextAlignment.Right => 'R',
                TextAlignment.Justify => 'J',
                _ => 'L',
            };
            // Reached for non-printer fonts only when no rasterizer was given.
            if (text.Font.Source != FontSource.PrinterResident)
                Warn($"Text '{Label(text)}': {text.Font.Source} fonts are not supported in ZPL output yet; printed with printer font 0.");
            // A printer-resident family that is a single ASCII letter or digit becomes the ZPL
            // font name, upper-cased. Anything else falls back to font 0.
            char font = text.Font.Source == FontSource.PrinterResident &&
                        text.Font.Family is { Length: 1 } f && char.IsAsciiLetterOrDigit(f[0])
                ? char.ToUpperInvariant(f[0]) : '0';
            // ^FB wraps and justifies the text inside the box width. ^FH lets Escape's _XX codes
            // stand for characters that ZPL treats as commands.
            Zpl.Append(Inv($"^FO{x},{y}{(reversed ? "^FR" : "")}^A{font}{Orientation(quarterTurns)},{height}^FB{Dots(text.WidthMm)},{lines},0,{justification}^FH^FD{Escape(value)}^FS\n"));
        }

        public void Image(ImageObject image)
        {
            // Place is used here only for the quarter-turn count; image warnings reach the same
            // list through the callback.
            var picture = PictureCode.Image(rasterizer, doc, image, Place(image).QuarterTurns, w => Warn(w));
            if (picture != null) Zpl.Append(PictureCode.Zpl(picture, reversed: false));
        }

        public void Barcode(BarcodeObject barcode)
        {
            // Unsupported symbologies are checked before the value is resolved, so they warn even
            // when the value is missing.
            if (!BarcodeEncoder.IsSupported(barcode.Symbology))
            {
                Warn($"Barcode '{Label(barcode)}' skipped: {SymbologyNames.DisplayName(barcode.Symbology)} is not supported in ZPL output yet.");
                return;
            }
            string? value = Resolve(barcode);
            if (value == null) return;

            IEncodedSymbol encoded;
            // Data the encoder rejects becomes a warning, and the barcode is skipped instead of
            // failing the whole label.
            try { encoded = BarcodeEncoder.Encode(barcode, value); }
            catch (BarcodeDataException ex) { Warn($"Barcode '{Label(barcode)}' skipped: {ex.Message}"); return; }

            // Two-dimensional symbols go to Matrix. Any other result is cast to LinearSymbol,
            // which throws InvalidCastException for a different type.
            if (encoded is MatrixSymbol matrix)
            {
                Matrix(barcode, matrix, value);
                return;
            }
            var symbol = (LinearSymbol)encoded;

            int module = AtLeastOneDot(barcode.ModuleWidthMm);
            // An oversized barcode is only warned about; it is still printed at the requested
            // module width.
            if (symbol.ModuleCount * module > Dots(barcode.WidthMm))
                Warn($"Barcode '{Label(barcode)}' is wider than its box ({symbol.ModuleCount * module} dots needed, {Dots(barcode.WidthMm)} available).");
            var (x, y, quarterTurns) = Place(barcode);
            int boxHeight = Dots(barcode.HeightMm);
            // With human-readable text the bars take four fifths of the box. A 15 mm box at 203
            // dpi is 120 dots, so the bars are 96 dots high.
            int barHeight = barcode.ShowHumanReadable ? boxHeight * 4 / 5 : boxHeight;
            char orientation = Orientation(quarterTurns);
            char printText = barcode.ShowHumanReadable ? 'Y' : 'N';

            if (barcode.Symbology == Symbology.Gs1_128)
            {
                // GS1-128 is re-encoded through Code128, so its subset switches and FNC1 codewords
                // can be written as ZPL invocation codes. ^BC's own interpretation line is turned
                // off.
                var codeSet = Code128.Encode(Gs1.ToCode128Data(Gs1.Parse(value)));
                Zpl.Append(Inv($"^FO{x},{y}^BY{module},3,{barHeight}^BC{orientation},{barHeight},N,N,N,N^FH^FD{Code128FieldData(codeSet)}^FS\n"));
                // The text is drawn separately as a centred, symbol-wide field block 4 dots under
                // the bars. Its height is the rest of the box but at least 10 dots: in the 120-dot
                // example, 120 - 96 - 4 = 20.
                if (barcode.ShowHumanReadable && quarterTurns == 0)
                {
                    int textHeight = Math.Max(QrTopOffsetDots, boxHeight - barHeight - 4);
                    int width = symbol.ModuleCount * module;
                    Zpl.Append(Inv($"^FO{x},{y + barHeight + 4}^A0N,{textHeight}^FB{width},1,0,C^FH^FD{Escape(symbol.HumanReadable)}^FS\n"));
                }
                else if (barcode.ShowHumanReadable)
                    Warn($"Barcode '{Label(barcode)}': the GS1 text line is not printed for rotated barcodes yet.");
                return;
            }

            // A Code 128 value holding control characters is drawn from the encoder's own modules
            // as boxes, rather than sent to ^BC.
            if (barcode.Symbology == Symbology.Code128 &&
                value.Any(char.IsControl))
            {
                BarsAsGraphics(barcode, symbol, x, y, quarterTurns, module, barHeight, boxHeight);
                return;
            }

            // Each case pairs the barcode command with its field data. EAN-13, EAN-8 and UPC-A
            // send only the first 12, 7 and 11 characters of the encoded data, and UPC-E sends the
            // first 7.
            var (command, data) = barcode.Symbology switch
            {
                Symbology.Code128 => ($"^BC{orientation},{barHeight},{printText},N,N,N", Code128FieldData(Code128.Encode(value))),
                Symbology.Code39 => ($"^B3{orientation},N,{barHeight},{printText},N", symbol.Data),
                Symbology.Ean13 => ($"^BE{orientation},{barHeight},{printText},N", symbol.Data[..12]),
                Symbology.Ean8 => ($"^B8{orientation},{barHeight},{printText},N", symbol.Data[..7]),
                Symbology.UpcA => ($"^BU{orientation},{barHeight},{printText},N,Y", symbol.Data[..11]),
                Symbology.UpcE => ($"^B9{orientation},{barHeight},{printText},N,Y", UpcEPrinterData(symbol.Data)),
                _ => throw new InvalidOperationException(),
            };
            // Code 128 data is already escaped by Code128FieldData, so escaping it again would
            // turn each _5F into _5F5F.
            string field = barcode.Symbology == Symbology.Code128 ? data : Escape(data);
            // ^BY sets the module width in dots, a wide-to-narrow ratio of 3 and the bar height,
            // ahead of the barcode command.
            Zpl.Append(Inv($"^FO{x},{y}^BY{module},3,{barHeight}{command}^FH^FD{field}^FS\n"));
        }

        private void Matrix(BarcodeObject barcode, MatrixSymbol symbol, string value)
        {
            int module = AtLeastOneDot(barcode.ModuleWidthMm);
            var (x, y, quarterTurns) = Place(barcode);
            if (symbol.Columns * module > Dots(barcode.WidthMm))
                Warn($"Barcode '{Label(barcode)}' is wider than its box ({symbol.Columns * module} dots needed, {Dots(barcode.WidthMm)} available).");

            // Rotated symbols, oversized modules and QR codes too close to the top edge
            // are drawn as graphics instead of printer barcode commands.
            bool native = quarterTurns == 0 &&
                (barcode.Symbology == Symbology.QrCode
                  ? module <= QrTopOffsetDots && y >= QrTopOffsetDots
                  : module <= 255);
            // A QR origin is moved 10 dots up, so native output needs y of at least 10 to keep
            // that origin on the label. Other matrix symbols use ^BX for module sizes up to 255
            // dots.
            if (!native)
            {
                MatrixAsGraphics(barcode, symbol, quarterTurns, module);
                return;
            }

            // Both Data Matrix branches use one ^BX form: ECC 200, the symbol's own column and row
            // counts, format 6, and '_' as the escape character that DataMatrixFieldData relies
            // on.
            switch (barcode.Symbology)
            {
                case Symbology.Gs1DataMatrix:
                {
                    // GS1 values are first turned into printer data by MatrixEncoder; that result
                    // is then escaped like any other value.
                    var gs1Value = MatrixEncoder.Gs1PrinterData(value);
                    Zpl.Append(Inv($"^FO{x},{y}^BXN,{module},200,{symbol.Columns},{symbol.RowCount},6,_^FD{DataMatrixFieldData(gs1Value)}^FS\n"));
                    break;
                }
                default:
                    Zpl.Append(Inv($"^FO{x},{y}^BXN,{module},200,{symbol.Columns},{symbol.RowCount},6,_^FD{DataMatrixFieldData(value)}^FS\n"));
                    break;
                case Symbology.QrCode:
                    // ^BQN,2 selects QR model 2 with the module size as magnification. The field
                    // data starts with the error correction level, then A for automatic input
                    // mode.
                    Zpl.Append(Inv($"^FO{x},{y - QrTopOffsetDots}^BQN,2,{module}^FH^FD{barcode.QrErrorCorrection}A,{Escape(value)}^FS\n"));
                    break;
            }
        }

        /// <summary>
        /// Writes ^BX field data. The character U+00F1 becomes _1. Control characters, non-ASCII
        /// characters and the ZPL-special ^, _ and ~ become _d plus a three-digit decimal code, so
        /// '^' is _d094.
        /// </summary>
        private static string DataMatrixFieldData(string data)
        {
            var builder = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                char c = data[i];
                if (c == '\u00f1') builder.Append("_1");
                else if (c is < ' ' or > '~' or '^' or '_' or '~') builder.Append(Inv($"_d{(int)c:000}"));
                else builder.Append(c);
            }
            return builder.ToString();
        }

        private void MatrixAsGraphics(BarcodeObject barcode, MatrixSymbol symbol, int quarterTurns, int module)
        {
            // Draws the module grid as filled boxes, turned clockwise by quarterTurns.
            int rows = symbol.RowCount, cols = symbol.Columns, turns = quarterTurns;
            // On a quarter turn the drawn grid has cols rows and rows columns.
            var (outRows, outCols) = turns % 2 == 1 ? (cols, rows) : (rows, cols);
            int drawnWidth = outCols * module;
            int x = Dots(barcode.X), y = Dots(barcode.Y);
            // Odd turns centre the turned grid on the object's box. Otherwise the grid starts at
            // the box's own top-left corner, so a half turn does not move it.
            if (turns % 2 == 1)
            {
                x = Dots(barcode.X + barcode.WidthMm / 2) - drawnWidth / 2;
                y = Dots(barcode.Y + barcode.HeightMm / 2) - outRows * module / 2;
            }
            // Rows and columns here belong to the turned grid, and ToSource maps each back to the
            // symbol. With 2 source rows, 3 columns and one turn, the output is 3 rows by 2
            // columns, and output (0,0) reads source (1,0), the bottom-left module.
            for (int r = 0; r < outRows; r++)
            {
                for (int c = 0; c < outCols;)
                {
                    var (sourceRow, sourceCol) = ToSource(r, c);
                    if (!symbol.Modules[sourceRow, sourceCol]) { c++; continue; }
                    // Each horizontal run of dark modules in the turned grid becomes one box.
                    int start = c;
                    while (c < outCols && symbol.Modules[ToSource(r, c).Row, ToSource(r, c).Col]) c++;
                    int runWidth = (c - start) * module;
                    // Thickness equals the smaller side, which makes ^GB draw a solid box. For
                    // example, a run of three 4-dot modules is a 12 by 4 box with thickness 4.
                    Zpl.Append(Inv($"^FO{x + start * module},{y + r * module}^GB{runWidth},{module},{Math.Min(runWidth, module)},B,0^FS\n"));
                }
            }

            // The unrotated grid coordinates that appear as row/col after clockwise turns.
            (int Row, int Col) ToSource(int row, int col) => turns switch
            {
                1 => (rows - 1 - col, row),
                2 => (rows - 1 - row, cols - 1 - col),
                3 => (col, cols - 1 - row),
                _ => (row, col),
            };
        }

        /// <summary>
        /// Draws a linear symbol bar by bar at the given origin. The total parameter is the box
        /// height in dots, used for the text line under the bars.
        /// </summary>
        private void BarsAsGraphics(BarcodeObject barcode, LinearSymbol symbol, int x, int y, int quarterTurns, int module, int barHeight, int total)
        {
            // Rotated symbols are skipped here with a warning, so nothing at all is printed for
            // them.
            if (quarterTurns != 0)
            {
                Warn($"Barcode '{Label(barcode)}' skipped: rotated barcodes with control characters are not supported yet.");
                return;
            }
            var modules = symbol.Modules;
            for (int i = 0; i < modules.Count;)
            {
                // Consecutive dark modules merge into one ^GB whose thickness equals its width, so
                // each bar is a solid box.
                if (!modules[i]) { i++; continue; }
                int start = i;
                while (i < modules.Count && modules[i]) i++;
                int width = (i - start) * module;
                Zpl.Append(Inv($"^FO{x + start * module},{y}^GB{width},{barHeight},{width},B,0^FS\n"));
            }
            if (barcode.ShowHumanReadable)
            {
                // Control characters cannot be shown, so they appear as spaces in the text line.
                string printed = new string(symbol.HumanReadable.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
                int textHeight = Math.Max(QrTopOffsetDots, total - barHeight - 4);
                Zpl.Append(Inv($"^FO{x},{y + barHeight + 4}^A0N,{textHeight}^FB{modules.Count * module},1,0,C^FH^FD{Escape(printed)}^FS\n"));
            }
        }

        /// <summary>
        /// Translates Code 128 codewords into ^BC field data using ZPL subset invocation codes. The
        /// start codeword picks the first subset (103 A, 104 B, otherwise C). The loop skips the
        /// start codeword and the last two codewords, the check codeword and stop.
        /// </summary>
        private static string Code128FieldData(Code128Symbol symbol)
        {
            var builder = new StringBuilder();
            var codewords = symbol.Codewords;
            char set = codewords[0] == 103 ? 'A' : codewords[0] == 104 ? 'B' : 'C';
            builder.Append(set == 'A' ? ">9" : set == 'B' ? ">:" : ">;");
            for (int i = 1; i < codewords.Count - 2; i++)
            {
                int codeword = codewords[i];
                // 102 is FNC1 (>8). 99, 100 and 101 switch to subsets C, B and A (>5, >6, >7) only
                // when they name a subset other than the current one; otherwise they fall through
                // as data.
                switch (codeword)
                {
                    case 102:
                        builder.Append(">8");
                        continue;
                    case 99 when set != 'C':
                        builder.Append(">5");
                        set = 'C';
                        continue;
                    case 100 when set != 'B':
                        builder.Append(">6");
                        set = 'B';
                        continue;
                    case 101 when set != 'A':
                        builder.Append(">7");
                        set = 'A';
                        continue;
                }
                // In subset C each codeword is two digits, so 5 is written as 05.
                if (set == 'C')
                {
                    builder.Append(codeword.ToString("00", CultureInfo.InvariantCulture));
                    continue;
                }
                // Subset B, and values below 64 in subset A, map to the codeword plus 32, so 33
                // gives 'A'. Subset A values from 64 up are control characters, the codeword minus
                // 64, so 65 gives char 1, written as _01.
                char data = (char)(set == 'A' && codeword >= 64 ? codeword - 64 : codeword + 32);
                // '>' is written as >0 because > starts an invocation code; ^, _ and ~ use ^FH hex
                // codes.
                builder.Append(data switch
                {
                    '>' => ">0",
                    '_' => "_5F",
                    '^' => "_5E",
                    '~' => "_7E",
                    < ' ' => $"_{(int)data:X2}",
                    _ => data.ToString(),
                });
            }
            return builder.ToString();
        }

        private static string UpcEPrinterData(string data) => data[..7];

        public void Shape(ShapeObject shape)
        {
            var (x, y, quarterTurns) = Place(shape);
            int width, height;
            // On an odd quarter turn the box's width and height swap, matching the origin Place
            // computed.
            if (quarterTurns % 2 == 1)
            {
                width = AtLeastOneDot(shape.HeightMm);
                height = AtLeastOneDot(shape.WidthMm);
            }
            else
            {
                width = AtLeastOneDot(shape.WidthMm);
                height = AtLeastOneDot(shape.HeightMm);
            }
            // A filled shape uses the smaller side as stroke, which ^GB and ^GE draw solid. An
            // outline stroke is clamped to that same limit.
            int stroke = shape.Filled ? Math.Min(width, height) : Math.Min(AtLeastOneDot(shape.StrokeMm), Math.Min(width, height));

            if (shape.Kind == ShapeKind.Ellipse)
            {
                Zpl.Append(Inv($"^FO{x},{y}^GE{width},{height},{stroke},B^FS\n"));
                return;
            }
            // ZPL corner rounding runs from 0 to 8 as a share of half the shorter side. A 200 by
            // 100 dot box with a 2 mm radius at 203 dpi gives 16 / 50 × 8 = 2.56, rounded to 3.
            decimal halfSide = (decimal)Math.Min(width, height) / 2;
            int corner = halfSide == 0 ? 0 : (int)Math.Clamp(Math.Round(Dots(shape.CornerRadiusMm) / halfSide * 8), 0, 8);
            Zpl.Append(Inv($"^FO{x},{y}^GB{width},{height},{stroke},B,{corner}^FS\n"));
        }

        public void Line(LineObject line)
        {
            if (line.Style != LineStyle.Solid)
                Warn($"Line '{Label(line)}': {line.Style} lines are not supported in ZPL output yet; printed solid.");
            int quarterTurns = QuarterTurns(line);
            decimal centreX = line.X + line.WidthMm / 2, centreY = line.Y + line.HeightMm / 2;
            decimal dx = line.WidthMm / 2, dy = line.HeightMm / 2;
            // The half-extent vector turns a quarter clockwise per turn about the box centre. A 20
            // mm by 0 line with one turn goes from (10, 0) to (0, 10), so it becomes vertical.
            for (int i = 0; i < quarterTurns; i++)
            {
                (dx, dy) = (-dy, dx);
            }
            int x1 = Dots(centreX - dx), y1 = Dots(centreY - dy);
            int x2 = Dots(centreX + dx), y2 = Dots(centreY + dy);
            int stroke = AtLeastOneDot(line.StrokeMm);
            int left = Math.Min(x1, x2), top = Math.Min(y1, y2);
            int width = Math.Abs(x2 - x1), height = Math.Abs(y2 - y1);
            // Horizontal and vertical lines become a ^GB box at least one stroke thick in each
            // direction.
            if (height == 0 || width == 0)
            {
                Zpl.Append(Inv($"^FO{left},{top}^GB{Math.Max(width, stroke)},{Math.Max(height, stroke)},{stroke},B,0^FS\n"));
                return;
            }
            // When both deltas share a sign, the line falls from top-left to bottom-right and gets
            // L; otherwise it gets R.
            char orientation = (x2 - x1 > 0) == (y2 - y1 > 0) ? 'L' : 'R';
            Zpl.Append(Inv($"^FO{left},{top}^GD{width},{height},{stroke},B,{orientation}^FS\n"));
        }

        /// <summary>
        /// Looks up the object's value through BindingResolver with the caller's data. When no
        /// value results, it warns and names the bound field if there is one.
        /// </summary>
        private string? Resolve(IBindable obj)
        {
            string? value = BindingResolver.Resolve(doc, obj, data);
            if (value == null)
                Warn($"'{Label((LabelObject)obj)}' skipped: no value{(obj.FieldName != null ? $" for field '{obj.FieldName}'" : "")}.");
            return value;
        }

        private (int X, int Y, int QuarterTurns) Place(LabelObject obj)
        {
            int quarterTurns = QuarterTurns(obj);
            // Even turns keep the stored top-left corner.
            if (quarterTurns % 2 == 0)
                return (Dots(obj.X), Dots(obj.Y), quarterTurns);
            // A quarter turn keeps the object's centre but swaps its width and height.
            decimal centreX = obj.X + obj.WidthMm / 2, centreY = obj.Y + obj.HeightMm / 2;
            // For example, X 10, Y 20, width 30 and height 10 mm give centre (25, 25), so the
            // turned origin is (20, 10) mm before conversion to dots.
            return (Dots(centreX - obj.HeightMm / 2), Dots(centreY - obj.WidthMm / 2), quarterTurns);
        }

        private int QuarterTurns(LabelObject obj)
        {
            // Rotation is folded into 0 to 360 first so negatives work: -90 becomes 270, which is
            // three quarter turns.
            decimal normalized = ((obj.Rotation % 360) + 360) % 360;
            // Any other angle, such as 45, is warned about and treated as 0.
            if (normalized % 90 != 0)
            {
                Warn($"'{Label(obj)}' rotated {obj.Rotation}°: ZPL supports only 0/90/180/270; printed unrotated.");
                return 0;
            }
            return (int)(normalized / 90);
        }

        /// <summary>
        /// Maps quarter turns to ZPL field orientations: N normal, R 90, I 180, B 270. Callers pass
        /// 0 to 3.
        /// </summary>
        private static char Orientation(int quarterTurns) => "NRIB"[quarterTurns];

        /// <summary>
        /// Underscores are replaced first; doing it later would re-escape the underscores that the
        /// ^ and ~ codes introduce.
        /// </summary>
        private static string Escape(string value) =>
            value.Replace("_", "_5F").Replace("^", "_5E").Replace("~", "_7E");
    }
}
