/*
 * Converts MPCL printer commands into a label document built through an ImportBuilder, and notes
 * anything it cannot represent. The text is split into brace-delimited packets. The first format
 * packet supplies the unit, size and name, and its remaining fields become text, barcode, line and
 * box objects. A batch packet with the same number supplies sample data, which is attached only
 * after every field is read. Text and barcode positions are computed in callbacks handed to
 * AddDeferred, which read the object's width when they run. Rows count from the top edge and are
 * flipped against the format length.
 */
using System.Globalization;
using System.Text;
using Welvaria.Core.Barcodes;
using Welvaria.Core.Labels;

namespace Welvaria.Core.Import;

/// <summary>Reads MPCL label formats into a label document.</summary>
public static class MpclImporter
{
    /// <summary>
    /// Each call uses a fresh Session, so no state carries between imports. It throws
    /// FormatException when no format packet exists.
    /// </summary>
    public static ImportResult Import(string mpcl, int dpi, string name = "Imported label")
        => new Session(dpi, name).Run(mpcl);

    /// <summary>
    /// Header must run before any field, because Units reads _measure and placement reads
    /// _lengthMm.
    /// </summary>
    private sealed class Session(int dpi, string name)
    {
        private readonly int _dpi = dpi;
        private readonly ImportBuilder _b = new(dpi, name);
        /// <summary>
        /// Batch sample data keyed by field number, filled by ReadBatch before the fields are read.
        /// </summary>
        private readonly Dictionary<int, string> _batchData = new();
        /// <summary>
        /// Unit letter from the header. 'G' and any other unrecognised letter take the default
        /// branch of Units.
        /// </summary>
        private char _measure = 'G';
        /// <summary>
        /// Format length and width in millimetres. The length is the reference for flipping
        /// top-based rows into bottom-based y values.
        /// </summary>
        private decimal _lengthMm, _widthMm;
        /// <summary>
        /// Most recent text or barcode field, and the target of an R option 1. Fields that must not
        /// receive that option reset it to null.
        /// </summary>
        private LabelObject? _lastField;
        /// <summary>
        /// Per-character width of each text object, read by SetValue to size the text to its value.
        /// </summary>
        private readonly Dictionary<TextObject, decimal> _charWidthMm = new();
        /// <summary>
        /// Field numbers of text and barcode fields, used to bind them to batch data at the end.
        /// </summary>
        private readonly Dictionary<LabelObject, int> _fieldNumbers = new();
        /// <summary>
        /// Objects that received fixed data; BindVariableFields skips them.
        /// </summary>
        private readonly HashSet<LabelObject> _fixed = [];

        public ImportResult Run(string mpcl)
        {
            var packets = Packets(mpcl);
            // A format packet's first field must start with F and have A as its third item; its
            // second item is the format number.
            var formats = packets.Where(p => p.Count > 0 && Head(p[0]) == "F" && p[0].Count > 2 && p[0][2].Trim() == "A").ToList();
            if (formats.Count == 0) throw new FormatException("This is not MPCL: no format packet {F,…,A,…} was found.");
            if (formats.Count > 1) _b.Note($"The file has {formats.Count} formats; only the first was imported.");
            var fmt = formats[0];
            var number = fmt[0].ElementAtOrDefault(1)?.Trim();
            // The batch is matched to the format by number, and only the first match is read.
            var batch = packets.FirstOrDefault(p => p.Count > 0 && Head(p[0]) == "B" && p[0].ElementAtOrDefault(1)?.Trim() == number);
            if (batch != null) ReadBatch(batch);
            // Header comes before the fields because it sets the unit and length that every later
            // conversion reads.
            Header(fmt[0]);
            foreach (var field in fmt.Skip(1)) Field(field);
            // Binding runs last, so an R option that follows any field can still mark that field
            // fixed first.
            BindVariableFields();
            if (packets.Any(p => p.Count > 0 && Head(p[0]) == "G")) _b.Skip("graphic packets");
            return _b.Finish(_widthMm, _lengthMm, "format width", "format length");
        }

        /// <summary>Top-level {…} packets; '"' strings may span commas/newlines and keep "" escapes.</summary>
        private static List<List<List<string>>> Packets(string text)
        {
            var packets = new List<List<List<string>>>();
            // Each pass starts at the next '{' after the previous packet's end. A '{' inside a
            // packet is just an ordinary character.
            for (var i = 0; (i = text.IndexOf('{', i)) >= 0;)
            {
                var packet = new List<List<string>>();
                var field = new List<string>();
                var token = new StringBuilder();
                var inString = false;
                for (i++; i < text.Length; i++)
                {
                    var c = text[i];
                    if (inString)
                    {
                        // Doubled quotes stay doubled here and are collapsed later by Text.
                        // Consuming both characters keeps the second one from ending the string.
                        if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { token.Append("\"\""); i++; continue; }
                        if (c == '"') inString = false;
                        token.Append(c);
                        continue;
                    }
                    switch (c)
                    {
                        // Line breaks outside strings are dropped, so a packet may span lines.
                        case '\n': case '\r': continue;
                        case '"': inString = true; token.Append(c); continue;
                        // A comma ends a token within the current field, and '|' ends the field
                        // itself. For example, "{T,1|C,5}" gives the fields ["T","1"] and
                        // ["C","5"].
                        case ',': field.Add(token.ToString()); token.Clear(); continue;
                        case '|': field.Add(token.ToString()); token.Clear(); packet.Add(field); field = []; continue;
                        case '}':
                            // The last field is kept only if it has content, so a trailing '|'
                            // before '}' adds no empty field.
                            if (token.ToString().Trim().Length > 0 || field.Count > 0) { field.Add(token.ToString()); packet.Add(field); }
                            goto done;
                    }
                    token.Append(c);
                }
                // An unterminated packet stops at the end of the text and keeps only fields closed
                // by '|'. Fields made of one blank token are removed.
                done:
                packets.Add([.. packet.Where(p => p.Count > 0 && (p.Count != 1 || p[0].Trim().Length != 0))]);
            }
            return packets;
        }

        /// <summary>
        /// Returns the trimmed first item of a field, or "" for an empty field.
        /// </summary>
        private static string Head(List<string> field) => field.Count > 0 ? field[0].Trim() : "";

        private void Header(List<string> f)
        {
            // Item 4 gives the unit letter, and items 5 and 6 the length and width, converted with
            // that letter. A missing item gives 'G'; an empty one gives '\0'; both fall to the
            // default branch of Units.
            _measure = char.ToUpperInvariant(f.ElementAtOrDefault(4)?.Trim().FirstOrDefault() ?? 'G');
            _lengthMm = Units(Dec(f, 5) ?? 0);
            _widthMm = Units(Dec(f, 6) ?? 0);
            // A blank name keeps the one passed to Import.
            var label = Text(f.ElementAtOrDefault(7) ?? "");
            if (label.Length > 0) _b.Doc.Name = label;
        }

        private void ReadBatch(List<List<string>> batch)
        {
            int? current = null;
            foreach (var field in batch.Skip(1))
            {
                var head = Head(field);
                // A C field continues the last numbered field: "1,"AB"" followed by "C,"CD""
                // stores "ABCD" for field 1. A C before any numbered field is ignored, and a
                // repeated number overwrites the earlier entry.
                if (head == "C" && current is { } pending)
                {
                    if (field.Count > 1) _batchData[pending] += Text(field[1]);
                }
                else if (int.TryParse(head, out var number) && field.Count > 1)
                {
                    _batchData[number] = Text(field[1]);
                    current = number;
                }
            }
        }

        private void Field(List<string> f)
        {
            switch (Head(f))
            {
                case "T": TextField(f); break;
                case "C": ConstantText(f); break;
                case "B": BarcodeField(f); break;
                case "L": LineField(f); break;
                case "Q": BoxField(f); break;
                case "R": Option(f); break;
                case "D": _b.Skip("non-printable text fields"); break;
                case "G": _b.Skip("graphic fields"); break;
                default: _b.Skip($"unknown field '{Head(f)}'"); break;
            }
        }

        private void TextField(List<string> f)
        {
            // T items are: 1 field number, 4 row, 5 column, 7 font, 8 and 9 height and width
            // magnification, 10 colour, 11 alignment, 12 character rotation and 13 field rotation.
            // The value stays empty until an option or binding sets it.
            var number = Int(f, 1) ?? 1;
            var text = MakeText(Int(f, 7) ?? 1, Int(f, 8) ?? 1, Int(f, 9) ?? 1, f.ElementAtOrDefault(10), "");
            PlaceText(text, Dec(f, 4) ?? 10m, Dec(f, 5) ?? 10m, Char(f, 11) ?? 'L', Int(f, 12) ?? 0, Int(f, 13) ?? 0);
            Remember(text, number);
        }

        private void ConstantText(List<string> f)
        {
            // C fields carry their value at item 11, and the other items sit at different
            // positions, starting with the row at item 1.
            var value = Text(f.ElementAtOrDefault(11) ?? "");
            var text = MakeText(Int(f, 4) ?? 1, Int(f, 5) ?? 1, Int(f, 6) ?? 1, f.ElementAtOrDefault(7), value);
            PlaceText(text, Dec(f, 1) ?? 10m, Dec(f, 2) ?? 10m, Char(f, 8) ?? 'L', Int(f, 9) ?? 0, Int(f, 10) ?? 0);
            // Constant text is fixed and not remembered. Clearing _lastField keeps a following
            // option from reaching an earlier field.
            _fixed.Add(text);
            _lastField = null;
        }

        /// <summary>Maps an MPCL font to a face at roughly its printed size (font 50 is sized in points; resident fonts scale from their 203 dpi cell size).</summary>
        private TextObject MakeText(int font, int heightMag, int widthMag, string? color, string value)
        {
            var c = color?.Trim().ToUpperInvariant();
            // Reverse colours are only noted; the text is still created in the normal way.
            if (c is "D" or "R" or "W") _b.Skip("white (reverse) text");
            FontSpec spec;
            decimal heightMm, widthMm;
            // For font 50, heightMag is a size in points. For example, 10 points at 300 dpi gives
            // 41.67 dots, which is later ceiled to 42.
            if (font == 50)
            {
                spec = new FontSpec(FontSource.Graphic, "Arial", heightMag, true);
                heightMm = heightMag * (decimal)_dpi / 72m;
                widthMm = Math.Max(widthMag, heightMag) * (decimal)_dpi / 72m * 0.8m;
            }
            else
            {
                // Cell sizes are in dots at 203 dpi. Any unlisted font gets font 1's cell.
                var (width, height) = font switch
                {
                    1 => (14, 22), 2 => (7, 12), 3 => (24, 36), 4 => (16, 24), 5 => (10, 16), 6 => (7, 12),
                    10 or 16 => (13, 25), 11 => (9, 17), 15 => (10, 19), 17 => (16, 31), 18 => (22, 42),
                    _ => (14, 22),
                };
                if (font is not (1 or 2 or 3 or 4 or 5 or 6 or 10 or 11 or 15 or 16 or 17 or 18))
                    _b.Skip("downloaded fonts (shown with a similar size)");
                // At 203 dpi the scale is 1. Font 3 with height magnification 2 gives 36·2 = 72
                // dots tall and (24+3)·1 = 27 dots per character, for a point size of 72·72/203 ≈
                // 25.5.
                var scale = (decimal)_dpi / 203;
                heightMm = height * scale * Math.Max(1, heightMag);
                widthMm = (width + 3) * scale * Math.Max(1, widthMag);
                spec = new FontSpec(FontSource.PrinterResident, "0", Math.Round(heightMm * 72 / _dpi, 1), bold: font is 3 or 10);
            }
            // heightMm and widthMm still hold dot counts here. _b.Mm is applied now, after the
            // height is ceiled to whole dots.
            var text = new TextObject { Font = spec, HeightMm = _b.Mm(Math.Ceiling(heightMm)) };
            // Stored before SetValue, which reads it to compute the width.
            _charWidthMm[text] = _b.Mm(widthMm);
            SetValue(text, value);
            return text;
        }

        private void PlaceText(TextObject text, decimal row, decimal column, char alignment, int charRotation, int fieldRotation)
        {
            // Character rotation is only noted; field rotation alone drives placement.
            if (charRotation != 0) _b.Skip("character rotation (only field rotation is kept)");
            var degrees = Degrees(fieldRotation);
            var pivotRow = row;
            var pivotColumn = column;
            _b.AddDeferred(text, obj =>
            {
                // B and C centre the text on the pivot, E and R end it there, and anything else
                // starts it there. A centred 20 mm text at 0° gives x = column − 10; at 90° the
                // shift moves into y instead.
                var along = alignment is 'B' or 'C' ? obj.WidthMm / 2 : alignment is 'E' or 'R' ? obj.WidthMm : 0m;
                var angle = (double)degrees * Math.PI / 180;
                var x = Units(pivotColumn) - along * (decimal)Math.Cos(angle);
                // Rows count down from the top, so subtracting them from the format length gives a
                // bottom-based y.
                var y = _lengthMm - Units(pivotRow) - along * (decimal)Math.Sin(angle);
                ImportBuilder.PlaceAboutLowerLeft(obj, x, y, degrees);
            });
        }

        private void BarcodeField(List<string> f)
        {
            var number = Int(f, 1) ?? 1;
            // A missing type defaults to 4, which maps to Code 39. Unmapped types are skipped and
            // clear _lastField.
            var type = Int(f, 6) ?? 4;
            var density = Int(f, 7);
            Symbology? symbology = type switch
            {
                41 or 1 => Symbology.UpcA,
                2 => Symbology.UpcE,
                6 => Symbology.Ean8,
                7 or 44 => Symbology.Ean13,
                40 or 4 => Symbology.Code39,
                8 => Symbology.Code128,
                35 => Symbology.DataMatrix,
                36 => Symbology.QrCode,
                _ => null,
            };
            if (symbology == null)
            {
                _b.Skip($"barcode type {type} (not supported yet)");
                _lastField = null;
                return;
            }
            if (type is 40 or 41 or 44) _b.Skip("barcode check-digit variants (price/MOD 43), imported as the plain type");
            // Item 8 is the symbol height in format units, default 40. heightDots converts that
            // height from mm at _dpi; for example, 10 mm at 203 dpi ≈ 79.9 dots.
            var truncation = Units(Dec(f, 8) ?? 40m);
            var height = Int(f, 9) ?? 8;
            // Human-readable text is shown only for EAN and UPC when item 9 is 6, 7 or 8. The &&
            // sits outside the pattern, so both conditions must hold.
            var symbol = new BarcodeObject
            {
                Symbology = symbology.Value,
                ShowHumanReadable = symbology is Symbology.Ean13 or Symbology.Ean8 or Symbology.UpcA or Symbology.UpcE && height is 6 or 7 or 8,
                ModuleWidthMm = _b.Mm(NarrowDots(symbology.Value, density)),
                Value = BarcodeEncoder.ExampleValue(symbology.Value),
            };
            var heightDots = truncation * _dpi / 25.4m;
            // Linear symbols get their height from the builder in dots. Matrix symbols take the mm
            // height directly and get their module width in the callback.
            symbol.HeightMm = BarcodeEncoder.IsLinear(symbol.Symbology) ? _b.LinearBarcodeHeight(symbol, (int)heightDots) : truncation;
            var row = Dec(f, 4) ?? 10m;
            var column = Dec(f, 5) ?? 10m;
            var degrees = Degrees(Int(f, 11) ?? 0);
            _b.AddDeferred(symbol, obj =>
            {
                var b = (BarcodeObject)obj;
                if (BarcodeEncoder.IsMatrix(b.Symbology))
                {
                    var grid = Editing.BarcodeGeometry.Symbol(_b.Doc, b);
                    if (grid != null)
                    {
                        // The module size is the height in dots divided by the larger grid side,
                        // with at least one dot. For example, 79.9 dots over 20 modules truncates
                        // to 3. SyncWidth then updates the width to match.
                        var size = Math.Max(grid.Columns, grid.Rows ?? grid.Columns);
                        b.ModuleWidthMm = _b.Mm(Math.Max(1, (int)(heightDots / size)));
                        Editing.BarcodeGeometry.SyncWidth(_b.Doc, b);
                    }
                }
                // No alignment shift applies here, unlike PlaceText; the row and column are the
                // lower-left pivot.
                ImportBuilder.PlaceAboutLowerLeft(obj, Units(column), _lengthMm - Units(row), degrees);
            });
            Remember(symbol, number);
        }

        /// <summary>Narrow bar width in dots for an MPCL density number at 203 or 300 dpi; unknown densities fall back to a default.</summary>
        private int NarrowDots(Symbology symbology, int? density)
        {
            // Any dpi of 300 or more takes the second value of each pair.
            var hi = _dpi >= 300;
            // Code 128, Code 39, EAN and UPC without a listed density fall to null and then to 3
            // dots (4 at high dpi), noted only when a density was given. Other symbologies get 2,
            // which the matrix callback may replace.
            int? dots = symbology switch
            {
                Symbology.Code128 when density is 4 => hi ? 6 : 4,
                Symbology.Code128 when density is 6 => hi ? 4 : 3,
                Symbology.Code128 when density is 8 => hi ? 3 : 2,
                Symbology.Code128 when density is 20 => hi ? 7 : 5,
                Symbology.Code39 when density is 1 => hi ? 15 : 10,
                Symbology.Code39 when density is 2 => hi ? 12 : 8,
                Symbology.Code39 when density is 3 => hi ? 6 : 4,
                Symbology.Code39 when density is 4 => hi ? 4 : 3,
                Symbology.Code39 when density is 6 or 7 => hi ? 3 : 2,
                Symbology.Code39 when density is 11 => hi ? 6 : 4,
                Symbology.Code39 when density is 12 => hi ? 2 : 1,
                Symbology.Code39 when density is 20 => hi ? 7 : 5,
                Symbology.Ean13 or Symbology.Ean8 or Symbology.UpcA or Symbology.UpcE when density is 2 => hi ? 3 : 2,
                Symbology.Ean13 or Symbology.Ean8 or Symbology.UpcA or Symbology.UpcE when density is 4 => hi ? 4 : 3,
                Symbology.Code128 or Symbology.Code39 or Symbology.Ean13 or Symbology.Ean8 or Symbology.UpcA or Symbology.UpcE => null,
                _ => 2,
            };
            if (dots == null)
            {
                if (density != null) _b.Skip("unknown barcode densities (default used)");
                dots = hi ? 4 : 3;
            }
            return dots.Value;
        }

        private void LineField(List<string> f)
        {
            // Style V reads item 4 as an angle and item 5 as a length from the start. Any other
            // style reads items 4 and 5 as the end row and end column.
            var style = Char(f, 1) ?? 'S';
            var top = Units(Dec(f, 2) ?? 10m);
            var left = Units(Dec(f, 3) ?? 10m);
            var thickness = _b.Mm(Math.Max(1, Int(f, 6) ?? 2));
            decimal right, bottom;
            if (style == 'V')
            {
                // An angle of 90 extends downward, since rows grow toward the bottom. 180 extends
                // left, 270 upward, and any other value extends right.
                var along = Units(Dec(f, 5) ?? 10m);
                (bottom, right) = Int(f, 4) switch
                {
                    90 => (top + along, left),
                    180 => (top, left - along),
                    270 => (top - along, left),
                    _ => (top, left + along),
                };
            }
            else
            {
                bottom = Units(Dec(f, 4) ?? 100m);
                right = Units(Dec(f, 5) ?? 100m);
            }
            // y is the lower end of the line in bottom-based coordinates.
            var y = _lengthMm - Math.Max(top, bottom);
            // Equal rows give a horizontal line, lowered by its thickness. Otherwise a vertical
            // line spanning the row difference is added at the smaller column.
            if (top == bottom) _b.AddUnrotated(new LineObject { X = Math.Min(left, right), Y = y - thickness, WidthMm = Math.Abs(right - left), HeightMm = 0, StrokeMm = thickness });
            else _b.AddUnrotated(new LineObject { X = Math.Min(left, right), Y = y, WidthMm = 0, HeightMm = Math.Abs(bottom - top), StrokeMm = thickness });
            _lastField = null;
        }

        private void BoxField(List<string> f)
        {
            var top = Units(Dec(f, 1) ?? 10m);
            var left = Units(Dec(f, 2) ?? 10m);
            var bottom = Units(Dec(f, 3) ?? 100m);
            var right = Units(Dec(f, 4) ?? 100m);
            // The thickness is in dots, at least 1, and goes through _b.Mm; the edges go through
            // Units instead.
            var thickness = Math.Max(1, Int(f, 5) ?? 2);
            var width = Math.Abs(right - left);
            var height = Math.Abs(bottom - top);
            // The box is filled when two strokes cover its smaller side; for example, 1 mm strokes
            // on a 2 mm tall box.
            _b.AddUnrotated(new ShapeObject
            {
                X = Math.Min(left, right), Y = _lengthMm - Math.Max(top, bottom), WidthMm = width, HeightMm = height,
                StrokeMm = _b.Mm(thickness), Filled = _b.Mm(thickness) * 2 >= Math.Min(width, height),
            });
            _lastField = null;
        }

        /// <summary>Option 1 gives the preceding field fixed data; other options are reported as skipped.</summary>
        private void Option(List<string> f)
        {
            var number = Int(f, 1);
            // Only option 1 with data at item 2 and a bindable last field sets fixed data.
            // Anything else, including option 1 without a target, is noted as skipped.
            if (number == 1 && _lastField is IBindable && f.Count > 2) { SetValue(_lastField, Text(f[2])); _fixed.Add(_lastField); }
            else _b.Skip(number switch { 4 => "copied/merged field data (option 4)", 30 => "data padding (option 30)", 31 => "check-digit generation (option 31)", 42 => "price formatting (option 42)", 60 => "incrementing fields (option 60)", _ => $"field option {number}" });
        }

        private void Remember(LabelObject obj, int number)
        {
            _lastField = obj;
            _fieldNumbers[obj] = number;
        }

        private void BindVariableFields()
        {
            foreach (var (obj, number) in _fieldNumbers)
            {
                if (_fixed.Contains(obj)) continue;
                // Missing batch data gives null. Barcode data also passes through SampleFor, which
                // can turn it into null.
                var data = _batchData.GetValueOrDefault(number);
                if (obj is BarcodeObject bc) data = SampleFor(bc, data);
                // Text without data shows a "Field n" placeholder. A barcode without data keeps
                // the example value set in BarcodeField.
                if (data != null) SetValue(obj, data);
                else if (obj is TextObject) SetValue(obj, $"Field {number}");
                // Every unfixed field is bound, even when its data is null.
                _b.Bind(obj, $"Field {number}", data);
            }
        }

        /// <summary>Batch data that fits the symbol shows as its sample; otherwise the symbology's own sample. 'ñ'-prefixed data is a GS1 element string.</summary>
        private string? SampleFor(BarcodeObject barcode, string? data)
        {
            if (data == null) return null;
            // The QR prefix is parsed first, so the level and mode characters are not taken as
            // data or as a leading 'ñ'.
            if (barcode.Symbology == Symbology.QrCode) (barcode.QrErrorCorrection, data) = QrData(data);
            // Text turns "~~1" into 'ñ'. A leading 'ñ' therefore switches a DataMatrix, QR or Code
            // 128 symbol to its GS1 form before the data is checked.
            if (data.StartsWith('ñ') && barcode.Symbology is Symbology.DataMatrix or Symbology.QrCode or Symbology.Code128)
            {
                // The symbology stays switched to its GS1 form even when the conversion fails and
                // null is returned.
                barcode.Symbology = barcode.Symbology switch { Symbology.DataMatrix => Symbology.Gs1DataMatrix, Symbology.QrCode => Symbology.Gs1QrCode, _ => Symbology.Gs1_128 };
                try
                {
                    data = Barcodes.Gs1.FromRaw(data);
                }
                catch (BarcodeDataException ex)
                {
                    _b.Note($"Field {barcode.Name}: {ex.Message}");
                    return null;
                }
            }
            try
            {
                // Encoding serves only as a check here; its result is discarded.
                BarcodeEncoder.Encode(barcode, data);
                return data;
            }
            catch (BarcodeDataException ex)
            {
                _b.Note($"Batch data '{data}' does not fit the {SymbologyNames.DisplayName(barcode.Symbology)} barcode ({ex.Message}); an example value is shown.");
                return null;
            }
        }

        /// <summary>QR data may begin with an error-correction level, an optional mask digit and an input mode ('A' or 'M'); only the level and the rest of the data are kept.</summary>
        private static (QrErrorCorrection Correction, string Data) QrData(string data)
        {
            // For "Q2M,B0005abcde": the level is Q, the mask 2 and mode M are passed, the comma is
            // skipped, and 'B' plus four characters are skipped, leaving "abcde". Without an A or
            // M, the whole string is returned unchanged.
            if (data.Length < 2) return (QrErrorCorrection.M, data);
            var correction = data[0] switch { 'L' => QrErrorCorrection.L, 'Q' => QrErrorCorrection.Q, 'H' => QrErrorCorrection.H, _ => QrErrorCorrection.M };
            var i = 1;
            if (i < data.Length && char.IsAsciiDigit(data[i])) i++;
            if (i >= data.Length || data[i] is not ('A' or 'M')) return (correction, data);
            var twoByte = data[i++] == 'M';
            if (i < data.Length && data[i] is ' ' or ',') i++;
            if (twoByte && i < data.Length && data[i++] == 'B') i += 4;
            // The four-character skip can pass the end of the string, which yields an empty
            // result.
            return (correction, i <= data.Length ? data[i..] : "");
        }

        private void SetValue(LabelObject obj, string value)
        {
            switch (obj)
            {
                case TextObject t:
                    t.Value = value;
                    // Width is the character width times the value length, so 1.5 mm × "ABCD"
                    // gives 6 mm. An empty value reserves 10 characters, and texts with no stored
                    // width use 2 mm per character.
                    t.WidthMm = Math.Round(_charWidthMm.GetValueOrDefault(t, 2m) * Math.Max(value.Length, value.Length == 0 ? 10 : 1), 3);
                    break;
                case BarcodeObject b: b.Value = value; break;
            }
        }

        /// <summary>Unquotes a '"'-quoted field and resolves "" and '~' escapes ('~~1' is FNC1, '~nnn' a character code).</summary>
        private static string Text(string raw)
        {
            var s = raw.Trim();
            // Quotes are stripped before "" is collapsed, so the raw value "" becomes empty.
            if (s.Length >= 2 && s[0] == '"' && s[^1] == '"') s = s[1..^1];
            s = s.Replace("\"\"", "\"");
            var sb = new StringBuilder();
            for (var i = 0; i < s.Length; i++)
            {
                if (s[i] != '~' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
                // "~~1" gives 'ñ', "~~@" gives '\0', and "~~x" gives x. A tilde with three digits,
                // such as "~065", appends the character with that code. Any other "~x" gives x,
                // and a trailing lone '~' is kept.
                if (s[i + 1] == '~' && i + 2 < s.Length) { sb.Append(s[i + 2] switch { '1' => 'ñ', '@' => '\0', var c => c }); i += 2; }
                else if (i + 3 < s.Length && char.IsAsciiDigit(s[i + 1]) && char.IsAsciiDigit(s[i + 2]) && char.IsAsciiDigit(s[i + 3])) { sb.Append((char)int.Parse(s.AsSpan(i + 1, 3), NumberStyles.None, CultureInfo.InvariantCulture)); i += 3; }
                else { sb.Append(s[i + 1]); i++; }
            }
            return sb.ToString();
        }

        /// <summary>
        /// With E, 100 units give 25.4 mm; with M, 100 units give 10 mm. Any other letter goes
        /// through _b.Mm, the same conversion applied to dot counts elsewhere.
        /// </summary>
        private decimal Units(decimal value) => _measure switch
        {
            'E' => Math.Round(value * 0.254m, 3),
            'M' => Math.Round(value / 10, 3),
            _ => _b.Mm(value),
        };

        /// <summary>
        /// Codes 1 to 3 map to 270, 180 and 90 degrees; anything else, including a missing value,
        /// maps to 0.
        /// </summary>
        private static decimal Degrees(int rotation) => rotation switch
        {
            1 => 270,
            2 => 180,
            3 => 90,
            _ => 0,
        };

        /// <summary>
        /// Each helper returns null when the item is absent or unparsable, so callers can supply
        /// defaults with ??. Char returns the first character after trimming, upper-cased.
        /// </summary>
        private static int? Int(List<string> f, int index) => index < f.Count && int.TryParse(f[index].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
        private static decimal? Dec(List<string> f, int index) => index < f.Count && decimal.TryParse(f[index].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;
        private static char? Char(List<string> f, int index) => index < f.Count && f[index].Trim().Length > 0 ? char.ToUpperInvariant(f[index].Trim()[0]) : null;
    }
}
