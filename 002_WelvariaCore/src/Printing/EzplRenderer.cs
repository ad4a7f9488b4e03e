using System.Globalization;
using System.Text;
using Welvaria.Core.Barcodes;
using Welvaria.Core.Labels;

namespace Welvaria.Core.Printing;

/// <summary>
/// Turns a <see cref="LabelDocument"/> into Godex EZPL printer commands.
/// Text becomes AT lines, barcodes use the printer's own barcode commands where they can, and
/// lines and boxes become Lo/R/Ls lines; what the printer cannot draw itself is sent as graphics.
/// One label = media setup, ^L, object lines, then E (print).
/// </summary>
public static class EzplRenderer
{
    /// Gap between labels, in mm, used when neither the document nor the caller names one.
    public const decimal DefaultGapMm = 3m;

    public static PrinterCodeResult Render(LabelDocument doc, IReadOnlyDictionary<string, string>? data = null,
        int copies = 1, decimal gapMm = DefaultGapMm, MediaSettings? media = null,
        ILabelRasterizer? rasterizer = null)
    {
        // At least one copy, and the gap can't be negative. gapMm is only used when the media
        // sensing matches none of the named cases.
        ArgumentOutOfRangeException.ThrowIfLessThan(copies, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(gapMm);

        var context = new Context(doc, data, rasterizer);
        var code = context.Code;

        // How the printer finds labels (sensing and ^Q label length) and what it does with them
        // afterwards (^O/^D).
        if (media is null) media = doc.Setup.Media;
        // The ^Q label length is the designed label height.
        var lengthMm = doc.Setup.HeightMm;
        // Gap and black mark media carry their gap after the length; continuous media takes 0.
        var sensing = media.Sensing switch
        {
            MediaSensing.Gap =>
                Inv($"^XSET,SENSING,1\r\n^Q{lengthMm},{media.GapMm}\r\n"),
            MediaSensing.BlackMark =>
                Inv($"^XSET,SENSING,0\r\n^Q{lengthMm},{media.GapMm},0+\r\n"),
            MediaSensing.Continuous =>
                Inv($"^XSET,SENSING,2\r\n^Q{lengthMm},0,0\r\n"),
            _ => Inv($"^Q{lengthMm},{gapMm}\r\n"),
        };
        // The cut count is held to 1–32767; Rewind writes nothing and only adds a warning.
        var finish = media.Finish switch
        {
            MediaFinish.TearOff => "^O0\r\n^D0\r\n",
            MediaFinish.Peel => "^D0\r\n^O1\r\n",
            MediaFinish.Cut => Inv($"^O0\r\n^D{Math.Clamp(media.CutEvery, 1, 32767)}\r\n"),
            MediaFinish.Rewind => context.Warn(
                "Rewind is not sent in EZPL output; the printer keeps its own setting."),
            _ => "",
        };

        // Order: media setup, width, finish and copy count, then ^L opens the label; object lines
        // follow and E prints.
        code.Append(sensing).Append(Inv($"^W{doc.Setup.WidthMm}\r\n")).Append(finish)
            .Append(Inv($"^P{copies}\r\n^L\r\n"));
        if (doc.Setup.Orientation != PrintOrientation.Normal)
        {
            context.Warn($"Label orientation {doc.Setup.Orientation} is not supported in EZPL output yet; printed as Normal.");
        }

        foreach (var obj in doc.Objects)
        {
            // Objects are written in document order; any other object type is skipped without a
            // warning.
            switch (obj)
            {
                case TextObject text: context.Text(text); break;
                case BarcodeObject barcode: context.Barcode(barcode); break;
                case ShapeObject shape: context.Shape(shape); break;
                case LineObject line: context.Line(line); break;
                case ImageObject image: context.Image(image); break;
            }
        }

        code.Append("E\r\n");
        return new PrinterCodeResult(code.ToString(), context.Warnings);
    }

    /// <summary>Culture-invariant formatting, so "1.50" never turns into "1,50" for every German printer user.</summary>
    private static string Inv(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    private sealed class Context(LabelDocument doc, IReadOnlyDictionary<string, string>? data,
        ILabelRasterizer? rasterizer)
    {
        private const int StartA = 103;
        private const int StartB = 104;
        private const int Fnc1 = 102;
        private const int CodeC = 99;
        private const int CodeB = 100;
        private const int CodeA = 101;

        public StringBuilder Code { get; } = new();
        public List<string> Warnings { get; } = [];

        // ---------- geometry ------------------------------------------------

        /// Rounded to the nearest dot — Godex coordinates and element sizes are whole dots.
        private int Dots(decimal mm) => (int)Math.Round(mm * doc.Setup.Dpi / 25.4m, MidpointRounding.AwayFromZero);
        /// At least one dot, for things (strokes, modules, long lines) that must not vanish.
        private int AtLeastOneDot(decimal mm) => Math.Max(1, Dots(mm));

        /// <summary>
        /// Returns result so that a warning can stand in for command text inside an expression, as
        /// with Rewind.
        /// </summary>
        public string Warn(string message, string result = "")
        {
            Warnings.Add(message);
            return result;
        }

        // ---------- objects -------------------------------------------------

        public void Text(TextObject text)
        {
            var value = Resolve(text);
            if (value is null)
            {
                return;
            }
            var fit = TextFit.Fit(text, value);
            var points = fit.Points;
            value = fit.Value;
            var contrast = TextColor.ThermalWarning(text, "EZPL");
            if (contrast != null) Warn(contrast);

            if (TextColor.PrintsWhiteOnThermal(text.Color))
            {
                Warn($"Text '{Label(text)}': white text is not supported in EZPL output yet; printed black.");
            }

            // A font the printer doesn't have is rasterized and sent as a picture when a
            // rasterizer is available.
            if (text.Font.Source != FontSource.PrinterResident && rasterizer != null)
            {
                var placed = PictureCode.Text(rasterizer, doc, text, value, points, QuarterTurns(text));
                if (placed != null)
                {
                    Code.Append(PictureCode.Ezpl(placed));
                }
                // This returns even when no picture comes back, so such text is never also sent as
                // AT.
                return;
            }
            if (text.Font.Source == FontSource.Downloaded)
            {
                Warn($"Text '{Label(text)}': downloaded fonts are not supported in EZPL output yet; printed with the printer's TrueType font.");
            }

            // '^' would be read by a Godex printer as a date, time or variable reference.
            if (value.Contains('^'))
            {
                Warn($"Text '{Label(text)}' contains '^', which a Godex printer may read as a date, time or variable reference.");
            }

            var rotation = QuarterTurns(text);
            // Cell height in dots from points, at least 8, e.g. 10 pt at 203 dpi → 28.
            var cellHeight = Math.Max(8, (int)Math.Round(points * doc.Setup.Dpi / 72m));
            var boxWidth = Dots(text.WidthMm);
            // Only whole cells count, and never fewer than one, e.g. a 10 mm box at 203 dpi is 80
            // dots → 2 lines of 28.
            var maxLines = Math.Max(1, Dots(text.HeightMm) / cellHeight);
            var lines = TextLayout.Wrap(value, cellHeight, boxWidth);
            if (lines.Count > maxLines)
            {
                Warn($"Text '{Label(text)}' needs {lines.Count} lines but its box holds {maxLines}; the rest is not printed.");
                lines = lines.Take(maxLines).ToList();
            }

            // Bold adds B, italic adds T, and anything beyond plain ASCII switches on the
            // printer's extended character set (E).
            var style = (text.Font.Bold ? "B" : "") + (text.Font.Italic ? "T" : "")
              + (value.Any(c => c > '~') ? "E" : "");

            for (var i = 0; i < lines.Count; i++)
            {
                var width = (int)Math.Ceiling(TextLayout.Width(lines[i], cellHeight));
                var dx = text.Alignment switch
                {
                    TextAlignment.Center => (boxWidth - width) / 2,
                    TextAlignment.Right => boxWidth - width,
                    _ => 0,
                };
                // A line wider than the box is left-aligned rather than starting left of the box.
                var (x, y) = RotatedTopLeft(text, rotation, Math.Max(0, dx), i * cellHeight, width, cellHeight);
                Code.Append(Inv($"AT,{x},{y},{cellHeight},{cellHeight},0,{rotation}{style},0,0,{Clean(lines[i])}\r\n"));
            }
        }

        public void Image(ImageObject image)
        {
            var placed = PictureCode.Image(rasterizer, doc, image, QuarterTurns(image), w => Warn(w));
            if (placed != null)
            {
                Code.Append(PictureCode.Ezpl(placed));
            }
        }

        public void Barcode(BarcodeObject barcode)
        {
            if (!BarcodeEncoder.IsSupported(barcode.Symbology))
            {
                Warn($"Barcode '{Label(barcode)}' skipped: {barcode.Symbology.DisplayName()} is not supported in EZPL output yet.");
                return;
            }
            var value = Resolve(barcode);
            if (value is null)
            {
                return;
            }

            IEncodedSymbol symbol;
            try
            {
                symbol = BarcodeEncoder.Encode(barcode, value);
            }
            catch (BarcodeDataException ex)
            {
                Warn($"Barcode '{Label(barcode)}' skipped: {ex.Message}");
                return;
            }
            if (symbol is MatrixSymbol matrix)
            {
                Matrix(barcode, matrix, value);
                return;
            }
            // Any symbol that isn't a matrix is treated as linear.
            var linear = (LinearSymbol)symbol;

            var module = AtLeastOneDot(barcode.ModuleWidthMm);
            // A barcode that is too wide only triggers a warning; it is still printed.
            if (linear.ModuleCount * module > Dots(barcode.WidthMm))
            {
                Warn($"Barcode '{Label(barcode)}' is wider than its box ({linear.ModuleCount * module} dots needed, {Dots(barcode.WidthMm)} available).");
            }
            var height = AtLeastOneDot(barcode.HeightMm);
            // With a text line, the bars take four fifths of the height, e.g. 100 dots → 80-dot
            // bars; the rest holds the caption.
            var barHeight = barcode.ShowHumanReadable ? height * 4 / 5 : height;
            var rotation = QuarterTurns(barcode);
            var (x, y) = TopLeft(barcode, rotation);

            var textMode = barcode.ShowHumanReadable ? 3 : 0;

            // Wide bars are three modules.
            var wide = module * 3;

            if (barcode.Symbology == Symbology.Code128)
            {
                // Control characters and literal & codes can't be carried in BQ2 text, so the
                // symbol is drawn module by module.
                if (value.Any(char.IsControl) || HasAmpersandCode(value))
                {
                    BarsAsGraphics(barcode, linear, x, y, rotation, module, barHeight, height);
                    return;
                }
                Code.Append(Inv($"BQ2,{x},{y},{module},{wide},{barHeight},{rotation},{textMode},{ManualCode128(Code128.Encode(value))}\r\n"));
            }
            else if (barcode.Symbology == Symbology.UpcE && linear.Data[0] != '0')
            {
                // The printer's UPC-E command only covers number system 0.
                BarsAsGraphics(barcode, linear, x, y, rotation, module, barHeight, height);
                return;
            }
            else if (barcode.Symbology == Symbology.Gs1_128)
            {
                // Element data with a literal & code is drawn module by module, as for Code 128.
                if (HasAmpersandCode(value))
                {
                    BarsAsGraphics(barcode, linear, x, y, rotation, module, barHeight, height);
                    return;
                }
                var encoded = Code128.Encode(Gs1.ToCode128Data(Gs1.Parse(value)));
                // The printer's own text line is off here (0); the readable GS1 string is drawn
                // separately below.
                Code.Append(Inv($"BQ2,{x},{y},{module},{wide},{barHeight},{rotation},0,{ManualCode128(encoded)}\r\n"));

                // The caption shows the readable GS1 string; it is drawn only for unrotated barcodes.
                if (barcode.ShowHumanReadable && rotation == 0)
                {
                    // The caption starts 4 dots below the bars and fills what is left, e.g. height
                    // 100 and bars 80 → caption at y+84, 16 dots high (CaptionUnder raises this to
                    // at least 8).
                    CaptionUnder(x, y + barHeight + 4, linear.ModuleCount * module, height - barHeight - 4,
                        linear.HumanReadable);
                }
                else if (barcode.ShowHumanReadable)
                {
                    Warn($"Barcode '{Label(barcode)}': the GS1 text line is not printed for rotated barcodes yet.");
                }
            }
            else
            {
                // For EAN-13, EAN-8 and UPC-A, the last digit (the check digit) is left off. UPC-E
                // also leaves off its leading number-system digit, which the branch above has
                // shown to be 0.
                var (t, content) = barcode.Symbology switch
                {
                    Symbology.Code39 => ("A3", linear.Data),
                    Symbology.Ean13 => ("E", linear.Data[..12]),
                    Symbology.Ean8 => ("B", linear.Data[..7]),
                    Symbology.UpcA => ("H", linear.Data[..11]),
                    Symbology.UpcE => ("K", linear.Data[1..7]),
                    _ => throw new InvalidOperationException()
                };
                Code.Append(Inv($"B{t},{x},{y},{module},{wide},{barHeight},{rotation},{textMode},{content}\r\n"));
            }
        }

        private static bool HasAmpersandCode(string value)
        {
            // The loop stops one short of the end because a trailing '&' has no letter after it.
            for (var i = 0; i + 1 < value.Length; i++)
            {
                if (value[i] != '&')
                {
                    continue;
                }
                var c = value[i + 1];
                // In BQ2 data, an '&' followed by A–G would be read as one of the printer's &
                // codes (see ManualCode128), so such values are drawn as bars instead.
                if (c is >= 'A' and <= 'G')
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Code 128 BQ2 content from codewords: the starting subset letter, then the data without
        /// start, check and stop symbols. Subset switches use the printer's syntax — &D (C),
        /// &E (B), &F (A) — and FNC1 is written as &G.
        /// </summary>
        private static string ManualCode128(Code128Symbol symbol)
        {
            var words = symbol.Codewords;
            // Any start code other than A or B is taken as subset C.
            var subset = words[0] switch
            {
                StartA => 'A',
                StartB => 'B',
                _ => 'C'
            };
            var sb = new StringBuilder(subset.ToString());
            // Index 0 is the start code and the last two codewords are the check symbol and stop,
            // so only the data codewords between them are written.
            for (var i = 1; i < words.Count - 2; i++)
            {
                switch (words[i])
                {
                    case Fnc1:
                        sb.Append("&G");
                        continue;
                    // A switch codeword is written only when it names a different subset. The
                    // tracked subset then decides how the following codewords are written.
                    case CodeC when subset != 'C':
                        sb.Append("&D");
                        subset = 'C';
                        continue;
                    case CodeB when subset != 'B':
                        sb.Append("&E");
                        subset = 'B';
                        continue;
                    case CodeA when subset != 'A':
                        sb.Append("&F");
                        subset = 'A';
                        continue;
                }
                if (subset != 'C')
                {
                    // In subsets A and B, codeword + 32 is the printable ASCII character, e.g. 33
                    // → 'A'. Control characters never reach here, because values containing them
                    // are drawn as bars.
                    sb.Append((char)(words[i] + 32));     // B/A: the ASCII value
                }
                else
                {
                    // Subset C holds two digits per codeword, written zero-padded, e.g. 5 → "05".
                    sb.Append(words[i].ToString("00", CultureInfo.InvariantCulture));
                }
            }
            return sb.ToString();
        }

        // ---------- graphics ------------------------------------------------

        private void Matrix(BarcodeObject barcode, MatrixSymbol symbol, string value)
        {
            var module = AtLeastOneDot(barcode.ModuleWidthMm);
            if (symbol.Columns * module > Dots(barcode.WidthMm))
            {
                Warn($"Barcode '{Label(barcode)}' is wider than its box ({symbol.Columns * module} dots needed, {Dots(barcode.WidthMm)} available).");
            }

            // Rotated symbols, GS1 DataMatrix and very large modules are drawn as graphics; the
            // rest use the printer's own QR and DataMatrix commands.
            var rotation = QuarterTurns(barcode);
            if (rotation != 0 || barcode.Symbology == Symbology.Gs1DataMatrix || module > 40)
            {
                MatrixAsGraphics(barcode, symbol, rotation, module);
                return;
            }
            var (x, y) = TopLeft(barcode, 0);

            // The length counts UTF-8 bytes, not characters, e.g. "é" counts 2.
            var byteCount = Encoding.UTF8.GetByteCount(value);
            if (barcode.Symbology == Symbology.QrCode)
            {
                // The data is prefixed by its byte count as four digits, which is why the declared
                // length is byteCount + 4, e.g. 25 bytes → "0025…" and 29.
                Code.Append(Inv($"W{x},{y},3,2,{barcode.QrErrorCorrection},8,{module},{byteCount + 4},0\r\n{byteCount:0000}{value}\r\n"));
            }
            else
            {
                Code.Append(Inv($"XRB{x},{y},{module},0,{byteCount}\r\n{value}\r\n"));
            }
        }

        /// <summary>
        /// Draws the matrix as printer graphics, one box per run of dark modules in a row,
        /// turned by whole quarter turns.
        /// </summary>
        private void MatrixAsGraphics(BarcodeObject barcode, MatrixSymbol symbol, int turns, int module)
        {
            var rows = symbol.RowCount;
            var cols = symbol.Columns;
            // On a quarter turn the drawn grid has cols rows and rows columns.
            var (outRows, outCols) = turns % 2 == 1 ? (cols, rows) : (rows, cols);
            var x = Dots(barcode.X);
            var y = Dots(barcode.Y);
            // On a quarter turn the box's width and height swap, so the symbol is centred on the
            // object's box instead.
            if (turns % 2 == 1)
            {
                // The symbol is centred on the object's box, e.g. a 21-column symbol with 4-dot
                // modules spans 84 dots and starts 42 dots left of the centre.
                x = Dots(barcode.X + barcode.WidthMm / 2m) - outCols * module / 2;
                y = Dots(barcode.Y + barcode.HeightMm / 2m) - outRows * module / 2;
            }

            for (var row = 0; row < outRows; row++)
            {
                for (var col = 0; col < outCols;)
                {
                    if (!ModuleAt(row, col))
                    {
                        col++;
                        continue;
                    }
                    var start = col;      // first dark module of this run, in symbol columns
                    while (col < outCols && ModuleAt(row, col))
                    {
                        col++;
                    }
                    // Consecutive dark modules merge into one box, e.g. three 4-dot modules → one
                    // 12-dot Lo.
                    Box(x + start * module, y + row * module, (col - start) * module, module);
                }
            }

            bool ModuleAt(int row, int col)
            {
                // Maps an output cell back to the source symbol; with two turns, output (0,0)
                // reads source (rows-1, cols-1).
                var (srcRow, srcCol) = turns switch
                {
                    1 => (rows - 1 - col, row),
                    2 => (rows - 1 - row, cols - 1 - col),
                    3 => (col, cols - 1 - row),
                    _ => (row, col),
                };
                return symbol.Modules[srcRow, srcCol];
            }
        }

        private void BarsAsGraphics(BarcodeObject barcode, LinearSymbol symbol, int x, int y, int turns,
            int module, int barHeight, int total)
        {
            // Rotated bars drawn as graphics are skipped entirely.
            if (turns != 0)
            {
                Warn($"Barcode '{Label(barcode)}' skipped: this rotated barcode can't be sent to an EZPL printer yet.");
                return;
            }
            var modules = symbol.Modules;
            for (var i = 0; i < modules.Count;)
            {
                if (!modules[i])
                {
                    i++;
                    continue;
                }
                var start = i;
                while (i < modules.Count && modules[i]) i++;
                Box(x + start * module, y, (i - start) * module, barHeight);
            }
            if (barcode.ShowHumanReadable)
            {
                // Control characters in the readable text become spaces.
                var text = new string(symbol.HumanReadable.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
                CaptionUnder(x, y + barHeight + 4, modules.Count * module, total - barHeight - 4, text);
            }
        }

        /// <summary>A centred text line under a graphical barcode, in one line of the box.</summary>
        private void CaptionUnder(int x, int y, int width, int height, string text)
        {
            // The cell height is the space left under the bars, at least 8 dots.
            var cell = Math.Max(8, height);
            var textWidth = (int)Math.Ceiling(TextLayout.Width(text, cell));
            Code.Append(Inv($"AT,{x + Math.Max(0, (width - textWidth) / 2)},{y},{cell},{cell},0,0,0,0,{Clean(text)}\r\n"));
        }

        /// <summary>
        /// Zero or negative sizes still draw one dot, so a thin stroke or module never disappears.
        /// </summary>
        private void Box(int x, int y, int w, int h) =>
            Code.Append(Inv($"Lo,{x},{y},{x + Math.Max(1, w)},{y + Math.Max(1, h)}\r\n"));

        // ---------- shapes & lines -------------------------------------------

        public void Shape(ShapeObject shape)
        {
            var turns = QuarterTurns(shape);
            var evenTurns = turns % 2 == 0;
            var (x, y) = TopLeft(shape, turns);
            // On a quarter turn, width and height swap before drawing.
            var w = evenTurns ? AtLeastOneDot(shape.WidthMm) : AtLeastOneDot(shape.HeightMm);
            var h = evenTurns ? AtLeastOneDot(shape.HeightMm) : AtLeastOneDot(shape.WidthMm);
            // Geometry and rotation are worked out first, so a skipped ellipse can still add a
            // rotation warning.
            if (shape.Kind == ShapeKind.Ellipse)
            {
                // EZPL has no ellipse command.
                Warn($"Ellipse '{Label(shape)}' skipped: EZPL has no ellipse command.");
                return;
            }
            if (shape.CornerRadiusMm > 0)
            {
                Warn($"Rectangle '{Label(shape)}': EZPL has no rounded corners; printed square.");
            }
            if (shape.Filled)
            {
                Box(x, y, w, h);
                return;
            }
            // The border is never thicker than the box's shorter side.
            var stroke = Math.Min(AtLeastOneDot(shape.StrokeMm), Math.Min(w, h));
            Code.Append(Inv($"R{x},{y},{x + w},{y + h},{stroke},{stroke}\r\n"));
        }

        public void Line(LineObject line)
        {
            // The line command has no dash pattern — a dashed line prints solid.
            if (line.Style != LineStyle.Solid)
            {
                Warn($"Line '{Label(line)}': {line.Style} lines are not supported in EZPL output yet; printed solid.");
            }
            var turns = QuarterTurns(line);
            var centerX = line.X + line.WidthMm / 2m;
            var centerY = line.Y + line.HeightMm / 2m;
            var dx = line.WidthMm / 2m;
            var dy = line.HeightMm / 2m;
            for (var i = 0; i < turns; i++)
            {
                (dx, dy) = (-dy, dx);
            }
            var x0 = Dots(centerX - dx);
            var y0 = Dots(centerY - dy);
            var x1 = Dots(centerX + dx);
            var y1 = Dots(centerY + dy);
            var stroke = AtLeastOneDot(line.StrokeMm);
            // The test uses rounded dots, so a line that rounds to a single row or column is drawn
            // as a box.
            if (Math.Abs(x1 - x0) == 0 || Math.Abs(y1 - y0) == 0)
            {
                // A horizontal or vertical line is drawn as a box of the stroke width.
                var left = Math.Min(x0, x1);
                var top = Math.Min(y0, y1);
                var width = Math.Abs(x1 - x0);
                var height = Math.Abs(y1 - y0);
                // The stroke extends right of or below the line's coordinates rather than being
                // centred on it.
                Box(left, top, Math.Max(width, stroke), Math.Max(height, stroke));
                return;
            }
            Code.Append(Inv($"Ls,{x0},{y0},{stroke},{x1},{y1}\r\n"));
        }

        // ---------- shared helpers -------------------------------------------

        private string? Resolve(IBindable obj)
        {
            var value = BindingResolver.Resolve(doc, obj, data);
            if (value is null)
            {
                // Every bindable object passed here must be a LabelObject.
                Warn($"'{Label((LabelObject)obj)}' skipped: no value{(obj.FieldName != null ? $" for field '{obj.FieldName}'" : "")}.");
            }
            return value;
        }

        /// <summary>Top-left of the object's bounding box in dots, after QuarterTurns rotation around its centre.</summary>
        private (int X, int Y) TopLeft(LabelObject obj, int turns)
        {
            if (turns % 2 == 0)
            {
                return (Dots(obj.X), Dots(obj.Y));
            }
            var centerX = obj.X + obj.WidthMm / 2m;
            var centerY = obj.Y + obj.HeightMm / 2m;
            // Swapped extent: the rotated object spans its old Height as declared width.
            return (Dots(centerX - obj.HeightMm / 2m), Dots(centerY - obj.WidthMm / 2m));
        }

        /// <summary>
        /// Top-left of a w×h block (text lines, stacked) at offset (dx, dy) inside <paramref name="obj"/>,
        /// after turning it by whole quarter turns around the object's centre.
        /// </summary>
        private (int X, int Y) RotatedTopLeft(LabelObject obj, int turns, int dx, int dy, int w, int h)
        {
            var baseX = Dots(obj.X);
            var baseY = Dots(obj.Y);
            var baseW = Dots(obj.WidthMm);
            var baseH = Dots(obj.HeightMm);
            var centerX = (decimal)baseX + (decimal)baseW / 2;
            var centerY = (decimal)baseY + (decimal)baseH / 2;
            // The block's position is worked out as its centre's offset from the object's centre,
            // so rotating that offset turns the whole stacked layout.
            var relX = (decimal)(baseX + dx) + (decimal)w / 2 - centerX;
            var relY = (decimal)(baseY + dy) + (decimal)h / 2 - centerY;
            for (var i = 0; i < turns; i++)
            {
                (relX, relY) = (-relY, relX);
            }
            var rotatedW = turns % 2 == 0 ? w : h;
            var rotatedH = turns % 2 == 0 ? h : w;
            return ((int)Math.Round(centerX + relX - rotatedW / 2m),
                    (int)Math.Round(centerY + relY - rotatedH / 2m));
        }

        private int QuarterTurns(LabelObject obj)
        {
            // Negative angles are normalised first, e.g. -90 → 270 → three turns.
            var rotation = ((obj.Rotation % 360) + 360) % 360;
            if (rotation % 90 != 0)
            {
                Warn($"'{Label(obj)}' rotated {obj.Rotation}°: only 0/90/180/270 are supported; printed unrotated.");
                return 0;
            }
            return (int)(rotation / 90);
        }

        /// <summary>
        /// Name is used when present, otherwise Id.
        /// </summary>
        private static string Label(LabelObject obj) => obj.Name ?? obj.Id;

        /// <summary>A field value with a line break or stray CR inside a caption would end the command early.</summary>
        private static string Clean(string value) => value.Replace("\r", " ").Replace("\n", " ");
    }
}
