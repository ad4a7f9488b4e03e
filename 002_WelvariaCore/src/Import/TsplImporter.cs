/*
 * Turns TSPL printer source into a label document. Import starts a fresh Session, which normalises
 * line endings, requires a SIZE command, and walks the lines up to the first PRINT, sending each
 * keyword to a handler. Handlers read comma-separated arguments in printer dots, add the current
 * REFERENCE origin, and give text, barcode, QR, Data Matrix, box, bar, ellipse and line objects to
 * an ImportBuilder, which also collects notes and skipped features. Text and symbol objects get a
 * placement callback that captures coordinates and angle when the command is read. Shapes are
 * added already positioned, and the SIZE values go to the builder when the walk ends.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Welvaria.Core.Barcodes;
using Welvaria.Core.Editing;
using Welvaria.Core.Labels;

namespace Welvaria.Core.Import;

/// <summary>Reads TSPL label source.</summary>
public static partial class TsplImporter
{
    /// <summary>
    /// Each call builds its own Session, so REFERENCE origins and SIZE values never carry over from
    /// one import to the next.
    /// </summary>
    public static ImportResult Import(string tspl, int dpi, string name = "Imported label") => new Session(dpi, name).Run(tspl);

    /// <summary>Cell size of a built-in font: character width × height in dots. Other fonts
    /// are imported as graphic text.</summary>
    private static (int Width, int Height)? FontCell(string font) => font switch
    {
        "1" => (8, 12),
        "2" => (12, 20),
        "3" => (16, 24),
        "4" => (24, 32),
        "5" => (32, 48),
        "6" => (14, 19),
        "7" => (21, 27),
        "8" => (14, 25),
        _ => null,
    };

    /// <summary>QR mode switches inside manual-mode data; a switch to byte mode carries its four digit length.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"!(?:B[0-9]{4}|[NABK])")]
    private static partial Regex ModeSwitch();

    /// <summary>
    /// Holds the state of one import: the dpi used for every dot-to-millimetre conversion, the
    /// builder that receives objects, the origin set by the latest REFERENCE, and the label size
    /// set by the latest SIZE.
    /// </summary>
    private sealed class Session
    {
        private int _dpi;
        private readonly ImportBuilder _b;
        /// <summary>
        /// REFERENCE origin in dots, added to the coordinates of each object read after it; both
        /// values stay 0 until a REFERENCE appears.
        /// </summary>
        private int _refX;
        private int _refY;
        /// <summary>
        /// Null until a SIZE gives a value that Length can parse; a later SIZE overwrites both
        /// values.
        /// </summary>
        private decimal? _widthMm;
        private decimal? _lengthMm;

        public Session(int dpi, string name)
        {
            _dpi = dpi;
            _b = new ImportBuilder(_dpi, name);
        }

        public ImportResult Run(string tspl)
        {
            // CRLF is replaced before lone CR so that a Windows line ending yields one line break
            // rather than an empty extra line.
            var lines = tspl.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            if (!lines.Any(line => Keyword(line) == "SIZE"))
            {
                throw new System.FormatException("This is not TSPL: no SIZE command was found.");
            }

            // All PRINT commands in the file are counted, but the loop below stops at the first,
            // so commands after it are never run.
            int prints = lines.Count(line => Keyword(line) == "PRINT");
            if (prints > 1)
            {
                _b.Note($"The file prints {prints} labels; only the first was imported.");
            }

            foreach (var raw in lines)
            {
                var line = raw.Trim();
                // Blank lines and comments are dropped; any line whose first three letters are REM
                // in any case counts as a comment.
                if (line.Length == 0 || line.StartsWith('\'') || line.StartsWith("REM", System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var keyword = Keyword(line);
                if (keyword == "PRINT")
                {
                    break;
                }
                // Because line is already trimmed and Keyword only trims the start, slicing by the
                // keyword length leaves exactly the argument text, such as " 10,20" after QRCODE.
                Command(keyword, Args(line[keyword.Length..]));
            }

            // Width and length are still null here if SIZE had no usable arguments.
            return _b.Finish(_widthMm, _lengthMm, "SIZE", "SIZE");
        }

        /// <summary>
        /// Dispatches one command. Drawing commands go to handlers, and known commands with no
        /// counterpart in the document are reported through Skip under a shared reason, so a file
        /// with many printer settings produces one kind of entry. CLS is ignored without a report.
        /// </summary>
        private void Command(string keyword, System.Collections.Generic.List<string> a)
        {
            switch (keyword)
            {
                case "SIZE":
                    _widthMm = Length(a.ElementAtOrDefault(0));
                    _lengthMm = Length(a.ElementAtOrDefault(1));
                    return;
                case "REFERENCE":
                    _refX = Int(a, 0) ?? 0;
                    _refY = Int(a, 1) ?? 0;
                    return;
                case "TEXT":
                    Text(a, block: false);
                    return;
                case "BLOCK":
                    Text(a, block: true);
                    return;
                case "BARCODE":
                    Barcode(a);
                    return;
                case "QRCODE":
                    Qr(a);
                    return;
                case "DMATRIX":
                    DataMatrix(a);
                    return;
                case "BOX":
                    Box(a);
                    return;
                case "BAR":
                    Bar(a);
                    return;
                case "CIRCLE":
                    // CIRCLE gives one diameter, so it is passed as both width and height, and its
                    // thickness is the fourth argument.
                    Ellipse(Int(a, 0), Int(a, 1), Int(a, 2), Int(a, 2), Int(a, 3));
                    return;
                case "ELLIPSE":
                    Ellipse(Int(a, 0), Int(a, 1), Int(a, 2), Int(a, 3), Int(a, 4));
                    return;
                case "DIAGONAL":
                    Diagonal(a);
                    return;
                case "REVERSE":
                    _b.Skip("reverse (white on black) areas");
                    return;
                case "ERASE":
                    _b.Skip("erased areas");
                    return;
                case "BITMAP":
                case "PUTBMP":
                case "PUTPCX":
                case "PUTPNG":
                    _b.Skip("embedded graphics");
                    return;
                case "KILL":
                case "MOVE":
                case "EOP":
                case "RUN":
                case "FILES":
                case "DOWNLOAD":
                    _b.Skip("downloaded files and stored programs");
                    return;
                case "HOME":
                case "FEED":
                case "DIRECTION":
                case "LIMITFEED":
                case "CUT":
                case "GAP":
                case "SET":
                case "BLINE":
                case "SHIFT":
                case "SPEED":
                case "SOUND":
                case "DENSITY":
                case "OFFSET":
                case "BACKUP":
                case "CODEPAGE":
                case "SELFTEST":
                case "FORMFEED":
                case "BACKFEED":
                case "INITIALPRINTER":
                    _b.Skip("printer settings");
                    return;
                case "CLS":
                    return;
                default:
                    _b.Skip("unsupported command " + keyword);
                    return;
            }
        }

        /// <summary>
        /// TEXT arguments are x, y, font, rotation, x-multiplier, y-multiplier, optional alignment
        /// and content; BLOCK inserts width and height after x and y, so every later index moves up
        /// by shift = 2.
        /// </summary>
        private void Text(System.Collections.Generic.List<string> a, bool block)
        {
            int shift = block ? 2 : 0;
            if (a.Count < 7 + shift)
            {
                _b.Skip("malformed " + (block ? "BLOCK" : "TEXT"));
                return;
            }

            var font = Unquote(a[2 + shift]);
            decimal degrees = Dec(a, 3 + shift) ?? 0;
            decimal xMultiplier = Dec(a, 4 + shift) ?? 1;
            decimal yMultiplier = Dec(a, 5 + shift) ?? 1;
            // Takes the optional arguments between the y-multiplier and the final content. For
            // TEXT "0,0,"3",0,1,1,2,"A"" this leaves ["2"], which selects centre alignment.
            var rest = a.Skip(6 + shift).Take(a.Count - 7 - shift).ToList();
            var alignmentArg = block ? (rest.Count >= 2 ? rest[1] : rest.ElementAtOrDefault(0)) : rest.ElementAtOrDefault(0);
            var (value, prompt) = Content(a[^1]);

            decimal heightDots, charWidthDots;
            FontSpec fontSpec;
            // Built-in fonts scale a fixed cell. Font "3" with multipliers 1 and 2 gives a height
            // of 24 × 2 = 48 dots and 16 dots per character; at 203 dpi the size is 48 × 72 / 203
            // ≈ 17.02, rounded to 17.0 points.
            if (FontCell(font) is { } cell)
            {
                heightDots = cell.Height * yMultiplier;
                charWidthDots = cell.Width * xMultiplier;
                fontSpec = new FontSpec(FontSource.PrinterResident, "0", System.Math.Round(heightDots * 72 / _dpi, 1));
            }
            else
            {
                if (font != "0" && font != "ROMAN.TTF")
                {
                    _b.Skip("downloaded or emulated fonts (shown with a similar font)");
                }
                // For other fonts the y-multiplier is treated as a point size. With 12 at 203 dpi
                // the height is 12 × 203 / 72 ≈ 33.8 dots, and each character is estimated at 0.6
                // of that width.
                decimal larger = font == "ROMAN.TTF" ? yMultiplier : System.Math.Max(xMultiplier, yMultiplier);
                heightDots = yMultiplier * _dpi / 72;
                charWidthDots = larger * _dpi / 72 * 0.6m;
                fontSpec = new FontSpec(FontSource.Graphic, "Arial Narrow", yMultiplier, true);
            }

            // TEXT width is estimated as character count times character width, at least one
            // character, so "ABC" in font "3" is 48 dots. BLOCK uses its own width and height
            // arguments, 100 and 24 dots when missing.
            var obj = new TextObject
            {
                Value = value,
                Font = fontSpec,
                WidthMm = block
                    ? _b.Mm(Int(a, 2) ?? 100)
                    : _b.Mm(System.Math.Ceiling(System.Math.Max(1, value.Length) * charWidthDots)),
                HeightMm = block ? _b.Mm(Int(a, 3) ?? 24) : _b.Mm(System.Math.Ceiling(heightDots)),
                Alignment = (alignmentArg?.Trim()) switch { "2" => TextAlignment.Center, "3" => TextAlignment.Right, _ => TextAlignment.Left },
            };
            if (prompt != null)
            {
                _b.Bind(obj, prompt);
            }

            // The origin in effect now is added here, since a later REFERENCE changes _refX/_refY.
            int x = (Int(a, 0) ?? 0) + _refX, y = (Int(a, 1) ?? 0) + _refY;
            // TEXT x marks the left, centre or right edge according to alignment, so anchor is the
            // fraction of the width that lies left of x. BLOCK always treats x as its left edge.
            decimal anchor = !block ? obj.Alignment switch { TextAlignment.Center => 0.5m, TextAlignment.Right => 1m, _ => 0m } : 0m;
            // The callback walks back from the anchor along the rotated baseline. With right
            // alignment and a width of 10 mm, 0° moves the left edge 10 mm left of x, while 90°
            // leaves it at x and moves the top 10 mm up.
            _b.AddDeferred(obj, obj =>
            {
                double rad = (double)degrees * System.Math.PI / 180;
                decimal offset = obj.WidthMm * anchor;
                decimal left = _b.Mm(x) - offset * (decimal)System.Math.Cos(rad);
                decimal top = _b.Mm(y) - offset * (decimal)System.Math.Sin(rad);
                ImportBuilder.PlaceAboutTopLeft(obj, left, top, degrees);
            });
        }

        /// <summary>
        /// BARCODE arguments are x, y, type, height, human-readable flag, rotation, narrow width,
        /// wide width and content, so fewer than nine cannot be read.
        /// </summary>
        private void Barcode(System.Collections.Generic.List<string> a)
        {
            if (a.Count < 9)
            {
                _b.Skip("malformed BARCODE");
                return;
            }
            var type = Unquote(a[2]).ToUpperInvariant();
            // Types that map to no symbology are reported and dropped. The suffixed variants of
            // 128, EAN128 and 39 share their base symbology.
            Symbology? symbology = type switch
            {
                "128" or "128M" => Symbology.Code128,
                "EAN128" or "EAN128M" => Symbology.Gs1_128,
                "39" or "39S" or "39C" => Symbology.Code39,
                "EAN13" => Symbology.Ean13,
                "EAN8" => Symbology.Ean8,
                "UPCA" => Symbology.UpcA,
                "UPCE" => Symbology.UpcE,
                _ => null,
            };
            if (symbology == null)
            {
                _b.Skip("barcode type " + type + " (not supported yet)");
                return;
            }
            var (value, prompt) = Content(a[^1]);
            var obj = new BarcodeObject
            {
                Symbology = symbology.Value,
                ModuleWidthMm = _b.Mm(System.Math.Max(1, Int(a, 6) ?? 2)),
                ShowHumanReadable = (Int(a, 4) ?? 0) != 0,
            };
            int tx = Int(a, 0) ?? 0, ty = Int(a, 1) ?? 0;
            try
            {
                // A bound field has no real data yet, so an example value for the symbology is
                // encoded in its place.
                if (prompt != null)
                {
                    obj.Value = BarcodeEncoder.ExampleValue(obj.Symbology);
                }
                else
                {
                    // Types ending in M carry ! function codes, which ManualCode128 turns into
                    // subset changes and FNC1 markers.
                    var data = type.EndsWith('M') ? ManualCode128(value) : value;
                    if (type == "39C")
                    {
                        _b.Skip("Code 39 check digit (not added by welvaria)");
                    }
                    // Data starting with an FNC1 marker is treated as GS1-128 even for plain Code
                    // 128. Data already written with brackets, such as "(01)…", is kept as it is,
                    // and other data is converted by Gs1.FromRaw.
                    if (data.StartsWith('ñ') || symbology == Symbology.Gs1_128)
                    {
                        obj.Symbology = Symbology.Gs1_128;
                        obj.Value = data.TrimStart().StartsWith('(') ? data : Gs1.FromRaw(data);
                    }
                    else
                    {
                        obj.Value = data.Replace("ñ", "");
                    }
                }
                // Encode runs for its check: a BarcodeDataException skips the whole object with a
                // note giving the coordinates before the REFERENCE offset.
                BarcodeEncoder.Encode(obj, obj.Value);
            }
            catch (BarcodeDataException ex)
            {
                _b.Note($"Barcode {type} at {tx},{ty} skipped: {ex.Message}");
                return;
            }
            // Height is the height argument in dots, 50 when missing and at least 1, and is worked
            // out only after the data has encoded.
            obj.HeightMm = _b.LinearBarcodeHeight(obj, System.Math.Max(1, Int(a, 3) ?? 50));
            if (prompt != null)
            {
                _b.Bind(obj, prompt);
            }
            decimal degrees = Dec(a, 5) ?? 0;
            // The origin is added now so that a later REFERENCE cannot move this barcode.
            int left = tx + _refX, top = ty + _refY;
            _b.AddDeferred(obj, obj => ImportBuilder.PlaceAboutTopLeft(obj, _b.Mm(left), _b.Mm(top), degrees));
        }

        /// <summary>! followed by a three digit value selects a Code 128 subset or, for 102, FNC1.
        /// Other function codes are skipped. Everything else in the data is literal.</summary>
        private string ManualCode128(string data)
        {
            var result = new System.Text.StringBuilder();
            // Subset changes are tracked, but only FNC1 reaches the output; the data characters
            // themselves are copied unchanged.
            char subset = 'B';
            for (int i = 0; i < data.Length; i++)
            {
                // Three digits after ! are read as one function code and all four characters are
                // consumed. !105, for example, switches to subset C and adds nothing to the
                // output.
                if (data[i] == '!' && i + 3 < data.Length && int.TryParse(data.AsSpan(i + 1, 3), out int fn))
                {
                    i += 3;
                    switch (fn)
                    {
                        case 102: result.Append('ñ'); break;
                        case 103: subset = 'A'; break;
                        case 104: subset = 'B'; break;
                        case 105: subset = 'C'; break;
                        case 99: subset = 'C'; break;
                        // Code 100 or 101 while already in that subset falls through to the
                        // default and is reported as a skipped function code.
                        case 100 when subset != 'B': subset = 'B'; break;
                        case 101 when subset != 'A': subset = 'A'; break;
                        default: _b.Skip("Code 128 function codes FNC2–4 and SHIFT"); break;
                    }
                }
                else
                {
                    result.Append(data[i]);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// QRCODE arguments are x, y, error correction, cell width, mode, rotation and further
        /// options, with the content last.
        /// </summary>
        private void Qr(System.Collections.Generic.List<string> a)
        {
            if (a.Count < 7)
            {
                _b.Skip("malformed QRCODE");
                return;
            }
            var (raw, prompt) = Content(a[^1]);
            string value = raw;
            if (a[4].Trim().ToUpperInvariant() == "M" && prompt == null)
            {
                // Manual mode data starts with a mode character. B with four length digits removes
                // five characters, any other leading character removes one, and the remaining mode
                // switches are then stripped by ModeSwitch.
                value = value.Length > 0 && value[0] == 'B' && value.Length >= 5 ? value[5..] : value.Length > 0 ? value[1..] : value;
                value = ModeSwitch().Replace(value, "");
            }
            var obj = new BarcodeObject
            {
                Symbology = Symbology.QrCode,
                Value = prompt != null ? BarcodeEncoder.ExampleValue(Symbology.QrCode) : value,
                QrErrorCorrection = Unquote(a[2]).ToUpperInvariant() switch { "L" => QrErrorCorrection.L, "Q" => QrErrorCorrection.Q, "H" => QrErrorCorrection.H, _ => QrErrorCorrection.M },
                ModuleWidthMm = _b.Mm(System.Math.Max(1, Int(a, 3) ?? 4)),
            };
            if (prompt != null)
            {
                _b.Bind(obj, prompt);
            }
            int x = (Int(a, 0) ?? 0) + _refX, y = (Int(a, 1) ?? 0) + _refY;
            decimal degrees = Dec(a, 5) ?? 0;
            _b.AddDeferred(obj, obj => ImportBuilder.PlaceAboutTopLeft(obj, _b.Mm(x), _b.Mm(y), degrees));
        }

        /// <summary>
        /// DMATRIX arguments are x, y, area width, area height, optional lettered options and the
        /// content, so at least five are needed.
        /// </summary>
        private void DataMatrix(System.Collections.Generic.List<string> a)
        {
            if (a.Count < 5)
            {
                _b.Skip("malformed DMATRIX");
                return;
            }
            var options = a.Skip(4).Take(a.Count - 5).Select(o => o.Trim()).ToList();
            // Returns the number after the first option whose letter matches in either case; "x6"
            // gives 6, and an option that does not parse counts as missing.
            int? Option(char prefix)
            {
                var o = options.FirstOrDefault(o => o.Length > 1 && char.ToLowerInvariant(o[0]) == prefix);
                return o != null && int.TryParse(o[1..], out int n) ? n : null;
            }
            // The escape character is character code 126 unless a c option gives another code.
            char escape = (char)(Option('c') ?? 126);
            if (Option('a') == 1)
            {
                _b.Skip("rectangular Data Matrix (imported as square)");
            }

            var (raw, prompt) = Content(a[^1]);
            string data = prompt != null ? raw : DataMatrixEscapes(raw, escape);
            // An FNC1 marker at the start, produced by the escape followed by 1, makes the symbol
            // GS1 Data Matrix and converts its data with Gs1.FromRaw.
            bool gs1 = data.StartsWith('ñ');
            var obj = new BarcodeObject
            {
                Symbology = gs1 ? Symbology.Gs1DataMatrix : Symbology.DataMatrix,
                Value = prompt != null ? BarcodeEncoder.ExampleValue(Symbology.DataMatrix) : gs1 ? Gs1.FromRaw(data) : data,
            };
            int? moduleDots = Option('x');
            // The smaller side of the area bounds the module size when no x option is given.
            int areaDots = System.Math.Min(Int(a, 2) ?? 100, Int(a, 3) ?? 100);
            if (prompt != null)
            {
                _b.Bind(obj, prompt);
            }
            int x = (Int(a, 0) ?? 0) + _refX, y = (Int(a, 1) ?? 0) + _refY;
            decimal degrees = Option('r') ?? 0;
            // The module size is set inside the callback, where the symbol's column count is read
            // from the builder's document; 20 columns are assumed when none is available.
            _b.AddDeferred(obj, obj =>
            {
                var barcode = (BarcodeObject)obj;
                int columns = BarcodeGeometry.Symbol(_b.Doc, barcode)?.Columns ?? 20;
                // An area of 100 dots over 20 columns gives 5 dots per module. Integer division
                // truncates, so 22 columns give 4, and the result is never below 1.
                barcode.ModuleWidthMm = _b.Mm(moduleDots ?? System.Math.Max(1, areaDots / columns));
                BarcodeGeometry.SyncWidth(_b.Doc, barcode);
                ImportBuilder.PlaceAboutTopLeft(obj, _b.Mm(x), _b.Mm(y), degrees);
            });
        }

        /// <summary>
        /// Expands escape sequences: escape 1 gives the FNC1 marker, a doubled escape gives one
        /// escape, escape D with three digits gives that character code, and escape with @ to _
        /// gives a control code.
        /// </summary>
        private static string DataMatrixEscapes(string data, char escape)
        {
            var result = new System.Text.StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] != escape || i + 1 >= data.Length)
                {
                    result.Append(data[i]);
                    continue;
                }
                char next = data[i + 1];
                if (next == '1')
                {
                    result.Append('ñ'); i++;
                }
                else if (next == escape)
                {
                    result.Append(escape); i++;
                }
                else if ((next == 'D' || next == 'd') && i + 4 < data.Length && int.TryParse(data.AsSpan(i + 2, 3), out int ascii))
                {
                    result.Append((char)ascii); i += 4;
                }
                else if (next is >= '@' and <= '_')
                {
                    // Subtracting 0x40 maps @ to code 0 and _ to code 31, so the escape followed
                    // by M yields code 13.
                    result.Append((char)(next - 0x40)); i++;
                }
                else
                {
                    // An escape followed by anything else is copied literally, and the next
                    // character is read on the following pass.
                    result.Append(data[i]);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Corners may be given in either order; the smaller coordinates become the top left and
        /// the absolute differences the size.
        /// </summary>
        private void Box(System.Collections.Generic.List<string> a)
        {
            var (x0, y0, x1, y1, thickness, radius) = (Int(a, 0) ?? 0, Int(a, 1) ?? 0, Int(a, 2) ?? 0, Int(a, 3) ?? 0, System.Math.Max(1, Int(a, 4) ?? 1), Int(a, 5) ?? 0);
            int width = System.Math.Abs(x1 - x0), height = System.Math.Abs(y1 - y0);
            _b.AddUnrotated(new ShapeObject
            {
                X = _b.Mm(System.Math.Min(x0, x1) + _refX), Y = _b.Mm(System.Math.Min(y0, y1) + _refY),
                WidthMm = _b.Mm(width), HeightMm = _b.Mm(height),
                StrokeMm = _b.Mm(thickness),
                Filled = thickness * 2 >= System.Math.Min(width, height),
                CornerRadiusMm = _b.Mm(radius),
            });
        }

        private void Bar(System.Collections.Generic.List<string> a)
        {
            int x = (Int(a, 0) ?? 0) + _refX, y = (Int(a, 1) ?? 0) + _refY;
            int w = System.Math.Max(1, Int(a, 2) ?? 1), h = System.Math.Max(1, Int(a, 3) ?? 1);
            if (h <= w && h <= 8)
            {
                _b.AddUnrotated(new LineObject
                {
                    X = _b.Mm(x), Y = _b.Mm(y), WidthMm = _b.Mm(w), HeightMm = 0, StrokeMm = _b.Mm(h),
                });
            }
            else if (w < h && w <= 8)
            {
                _b.AddUnrotated(new LineObject
                {
                    X = _b.Mm(x), Y = _b.Mm(y), WidthMm = 0, HeightMm = _b.Mm(h), StrokeMm = _b.Mm(w),
                });
            }
            else
            {
                // Bars thicker than 8 dots in both directions become filled rectangles.
                _b.AddUnrotated(new ShapeObject { X = _b.Mm(x), Y = _b.Mm(y), WidthMm = _b.Mm(w), HeightMm = _b.Mm(h), Filled = true, StrokeMm = _b.Mm(1) });
            }
        }

        private void Ellipse(int? x, int? y, int? w, int? h, int? thickness)
        {
            // Missing sizes default to 10 dots and missing thickness to 1; all three are at least
            // 1.
            int width = System.Math.Max(1, w ?? 10), height = System.Math.Max(1, h ?? 10);
            int t = System.Math.Max(1, thickness ?? 1);
            _b.AddUnrotated(new ShapeObject
            {
                X = _b.Mm((x ?? 0) + _refX), Y = _b.Mm((y ?? 0) + _refY),
                WidthMm = _b.Mm(width), HeightMm = _b.Mm(height),
                Kind = ShapeKind.Ellipse, StrokeMm = _b.Mm(t), Filled = t * 2 >= System.Math.Min(width, height),
            });
        }

        private void Diagonal(System.Collections.Generic.List<string> a)
        {
            var (x0, y0, x1, y1, t) = (Int(a, 0) ?? 0, Int(a, 1) ?? 0, Int(a, 2) ?? 0, Int(a, 3) ?? 0, Int(a, 4) ?? 1);
            _b.AddUnrotated(new LineObject
            {
                X = _b.Mm(x0 + _refX), Y = _b.Mm(y0 + _refY),
                WidthMm = _b.Mm(x1 - x0), HeightMm = _b.Mm(y1 - y0),
                StrokeMm = _b.Mm(System.Math.Max(1, t)),
            });
        }

        /// <summary>A field is either quoted literal text or bare content, which becomes a prompt;
        /// a trailing $ on bare content is dropped.</summary>
        private static (string Content, string Prompt) Content(string raw)
        {
            // A leading quote marks literal text; anything else names a variable. NAME$ gives
            // ("NAME", "NAME"), while empty bare content gives an empty value and no prompt.
            var trimmed = raw.Trim();
            if (trimmed.StartsWith('"'))
            {
                return (Unquote(trimmed), null);
            }
            var value = trimmed.TrimEnd('$').Trim();
            return value.Length > 0 ? (value, value) : ("", null);
        }

        private static string Unquote(string raw)
        {
            var s = raw.Trim();
            // Quotes are removed only when the trimmed text both starts and ends with one.
            if (s.Length >= 2 && s[0] == '"' && s[^1] == '"')
            {
                s = s[1..^1];
            }
            // \["] inside the quotes stands for a literal quote.
            return s.Replace("\\[\"]", "\"");
        }

        /// <summary>
        /// A mm suffix keeps the number, a dot suffix converts through the builder, and a bare
        /// number is read as inches, so "4" becomes 101.600 mm. Text that does not parse gives
        /// null.
        /// </summary>
        private decimal? Length(string? raw)
        {
            if (raw == null)
            {
                return null;
            }
            var s = raw.Trim().ToLowerInvariant();
            string unit = s.EndsWith("mm") ? "mm" : s.EndsWith("dot") ? "dot" : "in";
            if (!decimal.TryParse(s.Replace("mm", "").Replace("dot", "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
            {
                return null;
            }
            return unit switch
            {
                "mm" => number,
                "dot" => _b.Mm(number),
                _ => System.Math.Round(number * 25.4m, 3),
            };
        }

        /// <summary>
        /// The keyword is the leading run of ASCII letters, with digits allowed after the first
        /// character, so "QRCODE 10,10" gives "QRCODE" and a line starting with a digit gives "".
        /// </summary>
        private static string Keyword(string line)
        {
            var text = line.TrimStart();
            int i = 0;
            while (i < text.Length && (char.IsAsciiLetter(text[i]) || (i > 0 && char.IsAsciiDigit(text[i]))))
            {
                i++;
            }
            return text[..i].ToUpperInvariant();
        }

        /// <summary>Splits arguments on commas, ignoring commas inside quoted strings; an escaped
        /// quote \["] does not end a string.</summary>
        private static System.Collections.Generic.List<string> Args(string text)
        {
            var args = new System.Collections.Generic.List<string>();
            var current = new System.Text.StringBuilder();
            bool inQuote = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // The four-character escaped quote is copied whole and does not toggle inQuote, so
                // the string stays open; Unquote later turns it into a plain quote.
                if (c == '\\' && i + 3 < text.Length && text.AsSpan(i, 4).SequenceEqual("\\[\"]".AsSpan()))
                {
                    current.Append(text, i, 4);
                    i += 3;
                    continue;
                }
                if (c == '"')
                {
                    inQuote = !inQuote;
                }
                if (c == ',' && !inQuote)
                {
                    args.Add(current.ToString());
                    current.Clear();
                    continue;
                }
                current.Append(c);
            }
            // A trailing empty argument is dropped, while empty arguments between commas stay as
            // "", which keeps the indexes of later arguments unchanged.
            if (current.ToString().Trim().Length > 0)
            {
                args.Add(current.ToString());
            }
            return args.Select(x => x.Trim()).ToList();
        }

        private static int? Int(System.Collections.Generic.List<string> a, int index)
        {
            // The value is parsed as a decimal and cast to int, which drops the fraction, so
            // "12.7" gives 12. Surrounding quotes are stripped, and text that does not parse or a
            // missing index gives null.
            return index < a.Count && decimal.TryParse(a[index].Trim().Trim('"'), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? (int)value : null;
        }

        private static decimal? Dec(System.Collections.Generic.List<string> a, int index)
        {
            // Same parsing as Int but keeps the fraction, for angles and multipliers.
            return index < a.Count && decimal.TryParse(a[index].Trim().Trim('"'), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;
        }
    }
}
