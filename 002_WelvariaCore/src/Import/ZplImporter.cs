/*
 * Turns the text of a ZPL II label into a label document: Run cuts out the first ^XA…^XZ block,
 * Tokenize splits it into prefix-plus-code commands with their raw arguments, and Apply feeds them
 * to a Session one at a time. Setup commands change session-wide defaults and the home offset,
 * while field commands fill a pending Field that ^FS hands to EndField. EndField dispatches to
 * Text, Barcode or a shape method and then starts a fresh Field. Every object, note and skipped
 * feature goes through the ImportBuilder. Defaults such as ^CF, ^BY, ^FW, ^LH and ^CI only affect
 * fields that are ended after them.
 */
using System.Globalization;
using System.Text;
using Welvaria.Core.Barcodes;
using Welvaria.Core.Labels;

namespace Welvaria.Core.Import;

/// <summary>
/// Imports a ZPL II label: the first ^XA…^XZ block is read, and text, barcodes and shapes
/// are placed from their field origins.
/// </summary>
public static class ZplImporter
{
    /// <summary>
    /// Stands for FNC1 inside decoded Code 128 and Data Matrix strings. A value that starts with it
    /// becomes a GS1 symbology through Gs1.FromRaw. Anywhere else it is removed before the value is
    /// stored.
    /// </summary>
    private const char Fnc1 = 'ñ';

    /// <param name="dpi">The printer's resolution in dots per inch.</param>
    public static ImportResult Import(string zpl, int dpi, string name = "Imported label")
        => new Session(dpi, name).Run(zpl);

    /// <summary>
    /// Holds the state of one import. Commands change it in file order, and each ^FS turns the
    /// pending field into an object. Import builds a new Session for every call, so no state
    /// carries over between files.
    /// </summary>
    private sealed class Session
    {
        // Fields.
        private readonly int dpi;
        /// <summary>
        /// Collects objects, bindings, notes and skipped features, and owns the document that Doc
        /// exposes.
        /// </summary>
        private readonly ImportBuilder _b;
        /// <summary>
        /// Set by ^LH and added to every field origin when its ^FS is reached, not when its ^FO or
        /// ^FT is read.
        /// </summary>
        private int _homeX, _homeY;
        /// <summary>
        /// These stay null unless ^PW or ^LL appears. Finish then passes null, so the builder gets
        /// no size from the file.
        /// </summary>
        private int? _width, _length;
        private char _defaultFont = '0';
        private int? _defaultFontHeight, _defaultFontWidth;
        private char _defaultOrientation = 'N';
        /// <summary>
        /// Set by ^BY and given in dots. Linear barcodes fall back to them when their own command
        /// gives no height.
        /// </summary>
        private int _barModule = 2, _barHeight = 10;
        private bool _utf8;
        /// <summary>
        /// The field being built. Its values are set by ^FO, ^A, ^FD and similar commands, and it
        /// is swapped for a new Field at each ^FS.
        /// </summary>
        private Field _f = new();

        public Session(int dpi, string name)
        {
            this.dpi = dpi;
            _b = new ImportBuilder(dpi, name);
        }

        private Labels.LabelDocument Doc => _b.Doc;

        // ---------------------------------------------------------------- driver

        public ImportResult Run(string zpl)
        {
            // Each piece after splitting on ^XZ counts as a label only if it contains ^XA. For
            // example, "^XA…^XZ^XA…^XZ" gives the pieces "^XA…", "^XA…" and "", which counts as
            // two labels and adds a note.
            var labels = zpl.Split("^XZ").Count(f => f.Contains("^XA", StringComparison.Ordinal));
            if (labels == 0) throw new FormatException("This is not ZPL: no ^XA label start was found.");
            if (labels > 1) _b.Note($"The file has {labels} labels; only the first was imported.");

            // Adds three to skip the "^XA" itself. If the block is never closed, everything after
            // the start is read.
            var start = zpl.IndexOf("^XA", StringComparison.Ordinal) + 3;
            var end = zpl.IndexOf("^XZ", start, StringComparison.Ordinal);
            var body = end < 0 ? zpl[start..] : zpl[start..end];

            // Commands run strictly in order, so setup commands that come after a field's ^FS
            // never apply to that field.
            foreach (var (code, args) in Tokenize(body))
                Apply(code, args);
            return Finish();
        }

        // Everything between commands belongs to no command.
        private static IEnumerable<(string Code, string Args)> Tokenize(string text)
        {
            // Text before the first prefix, and between commands, is skipped one character at a
            // time.
            int i = 0;
            while (i < text.Length)
            {
                if (text[i] != '^' && text[i] != '~') { i++; continue; }
                // A prefix in the last position has no code after it and ends the scan.
                if (i + 2 > text.Length) yield break;
                // ^A is the only command whose code is a single letter. Its font letter stays as
                // the first argument character, so "^A0N,30,20" gives the code "^A" with the
                // arguments "0N,30,20". Every other command takes two characters: "^FO50,60" gives
                // "^FO" with "50,60".
                var code = char.ToUpperInvariant(text[i + 1]) == 'A' && text[i] == '^' && i + 2 < text.Length && text[i + 2] != ','
                    ? "A" // font: one letter or digit, arguments from the next character
                    : text.Substring(i + 1, Math.Min(2, text.Length - i - 1)).ToUpperInvariant();
                int argsStart = i + 1 + code.Length;
                // Arguments run up to the next ^ or ~, so field data can never contain either
                // character. DecodeCode128 offers the escapes >< and >= for them.
                int next = text.IndexOfAny(['^', '~'], argsStart);
                if (next < 0) next = text.Length;
                var args = text[argsStart..next].Replace("\r", "").Replace("\n", ""); // wrapped lines are one line
                yield return ($"{text[i]}{code}", args);
                i = next;
            }
        }

        // ------------------------------------------------------------- commands

        private void Apply(string code, string args)
        {
            // Split here for the commands that take positional parameters. ^FD and ^A read args
            // directly, so commas inside field data survive.
            var p = args.Split(',');
            switch (code)
            {
                // Label setup.
                case "^PW": _width = Int(p, 0); break;
                case "^LL": _length = Int(p, 0); break;
                case "^LH": _homeX = Int(p, 0) ?? 0; _homeY = Int(p, 1) ?? 0; break;
                case "^PO":
                    Doc.Setup.Orientation = args.Trim().StartsWith('I') ? PrintOrientation.Rotated180 : PrintOrientation.Normal;
                    break;
                // Only code page 28 switches Decode to UTF-8. Any other ^CI value, or no value,
                // turns UTF-8 back off.
                case "^CI": _utf8 = Int(p, 0) == 28; break;
                case "^CF":
                    // A missing or empty parameter keeps the earlier default, so "^CF,40" changes
                    // only the height.
                    _defaultFont = Char(p, 0) ?? _defaultFont;
                    _defaultFontHeight = Int(p, 1) ?? _defaultFontHeight;
                    _defaultFontWidth = Int(p, 2) ?? _defaultFontWidth;
                    break;
                case "^FW": _defaultOrientation = Char(p, 0) ?? _defaultOrientation; break;
                case "^BY":
                    _barModule = Int(p, 0) ?? _barModule;
                    _barHeight = Int(p, 2) ?? _barHeight;
                    break;

                // Fields.
                case "^FO": _f.X = Int(p, 0) ?? 0; _f.Y = Int(p, 1) ?? 0; _f.HasOrigin = true; _f.Typeset = false; break;
                case "^FT": _f.X = Int(p, 0) ?? 0; _f.Y = Int(p, 1) ?? 0; _f.HasOrigin = true; _f.Typeset = true; break;
                case "^A":
                    // The font letter is kept as written, without case changes. The orientation
                    // comes from the first character after it, as in ^A0N, and height and width
                    // follow after the commas.
                    _f.Font = args.Length > 0 ? args[0] : '0';
                    var rest = args.Length > 1 ? args[1..].Split(',') : [];
                    _f.Orientation = rest.Length > 0 && rest[0].Length > 0 ? rest[0][0] : null;
                    _f.FontHeight = Int(rest, 1);
                    _f.FontWidth = Int(rest, 2);
                    if (_f.Font == '@') Skip("downloaded fonts (^A@), shown with printer font 0");
                    break;
                case "^FB":
                    // The third ^FB parameter is not read. The alignment is the fourth, and it
                    // defaults to left.
                    _f.BlockWidth = Int(p, 0); _f.BlockLines = Int(p, 1);
                    _f.BlockAlign = Char(p, 3) ?? 'L'; break;
                case "^FH": _f.HexIndicator = args.Length > 0 ? args[0] : '_'; break;
                // The whole argument string is kept, commas included. A later ^FD or ^FV in the
                // same field replaces it.
                case "^FD" or "^FV": _f.Data = args; break;
                case "^FN": _f.FieldNumber = Int(p, 0); break;
                case "^FR": Skip("reverse printing (^FR)"); break;
                case "^FS": EndField(); break;

                // Barcodes and shapes.
                case "^BC" or "^B3" or "^BE" or "^B8" or "^BU" or "^B9" or "^BQ" or "^BX":
                case "^B7" or "^BO" or "^B0" or "^BR":
                case "^GB" or "^GC" or "^GE" or "^GD":
                    // Only the last command in a field is kept, without its prefix, along with its
                    // split parameters. EndField and Barcode read these parameters by position.
                    _f.Command = code[1..];
                    _f.Params = p;
                    break;
                case "^B2" or "^BA" or "^BK" or "^BD" or "^B1" or "^B4" or "^B5" or "^BB" or "^BF"
                  or "^BI" or "^BJ" or "^BL" or "^BM" or "^BP" or "^BS" or "^BT" or "^BZ":
                    _f.Command = "unsupported";
                    Skip($"barcode type {code} (not supported yet)");
                    break;
                case "^GF" or "~DG" or "^XG" or "^IM" or "^IL" or "~DB" or "^GS":
                    _f.Command = "graphic";
                    Skip("embedded graphics");
                    break;
                case "~DY" or "~DU" or "^CW" or "~DS" or "~DT": Skip("font downloads"); break;
                case "^DF" or "^XF": Skip("stored formats (^DF/^XF)"); break;
                case "^SN" or "^SF": Skip("serialization (^SN/^SF)"); break;
                case "^MD" or "~SD" or "^PR" or "^MN" or "^MT" or "^MM" or "^PQ" or "^LT" or "^LS"
                  or "^JU" or "^MF" or "^MU" or "^JM" or "~TA" or "~JS" or "^PM" or "^PF" or "^PP"
                  or "~PS" or "^MP" or "^LR" or "^PA": Skip("printer settings"); break;
                // Changed prefixes leave the parser on the wrong track.
                case "^CC" or "~CC" or "^CT" or "~CT":
                    Skip("changed command prefixes (^CC/^CT) — the rest of the file may not have been read correctly");
                    break;
                case "^FX": break; // comment
                default: Skip($"unknown or unsupported command {code}"); break;
            }
        }

        /// <summary>
        /// The pending field is swapped out first, so fields that are dropped still reset the state
        /// for the next one.
        /// </summary>
        private void EndField()
        {
            var f = _f;
            _f = new Field();
            // Fields without an origin, and unsupported barcodes or graphics, produce nothing.
            if (!f.HasOrigin || f.Command == "unsupported" || f.Command == "graphic") return;
            int x = f.X + _homeX, y = f.Y + _homeY;

            switch (f.Command)
            {
                case "GB": Box(f, x, y); return;
                // ^GC gives one diameter, so the same parameter is used for both width and height.
                // The thickness and color come from the next two parameters.
                case "GC": Ellipse(x, y, Int(f.Params, 0) ?? 3, Int(f.Params, 0) ?? 3, Int(f.Params, 1) ?? 1, Char(f.Params, 2)); return;
                case "GE": Ellipse(x, y, Int(f.Params, 0) ?? 3, Int(f.Params, 1) ?? 3, Int(f.Params, 2) ?? 1, Char(f.Params, 3)); return;
                case "GD": Diagonal(f, x, y); return;
                // A field with no command but with data becomes text. A barcode or shape command
                // with no data falls through, and that field is dropped at the next line.
                case null when f.Data != null: Text(f, x, y); return;
            }
            if (f.Data != null) Barcode(f, x, y);
        }

        // ----------------------------------------------------------------- text

        private void Text(Field field, int x, int y)
        {
            var value = Decode(field);
            // Sizes are in dots. Height falls back from the field to ^CF and then to 9. Width must
            // be positive to count, and otherwise equals the height.
            int height = field.FontHeight ?? _defaultFontHeight ?? 9;
            int width = field.FontWidth is > 0 ? field.FontWidth.Value : _defaultFontWidth is > 0 ? _defaultFontWidth.Value : height;
            int lines = Math.Max(1, field.BlockLines ?? 1);
            // For example, "HELLO" with width 30 gives ceil(5 × 30 × 0.6) = 90 dots. An empty
            // value is sized as one character.
            int blockW = field.BlockWidth ?? (int)Math.Ceiling(Math.Max(1, value.Length) * width * 0.6); // no ^FB given → one line, sized to fit it
            int blockH = lines * height;

            // Moves y up by one line height, so the object's top sits above the baseline given by
            // ^FT.
            if (field.Typeset) y -= height; // ^FT places the baseline, everything else the top

            char font = field.Font ?? _defaultFont;
            var text = new TextObject
            {
                Value = value,
                WidthMm = Mm(blockW),
                HeightMm = Mm(blockH),
                Font = new FontSpec(FontSource.PrinterResident, font == '@' ? "0" : font.ToString(), Math.Round(height * 72m / dpi, 1)),
                Alignment = field.BlockAlign switch { 'C' => TextAlignment.Center, 'R' => TextAlignment.Right, 'J' => TextAlignment.Justify, _ => TextAlignment.Left },
            };
            Bind(text, field, value);
            // Orientation comes from the field's ^A, then from ^FW. Turns maps it to quarter
            // turns.
            Add(text, x, y, Turns(field.Orientation ?? _defaultOrientation));
        }

        // -------------------------------------------------------------- barcodes

        private void Barcode(Field field, int x, int y)
        {
            var p = field.Params; // <code>[o[,h[,f[,g]]]] then the data
            var data = Decode(field);
            // The module width from ^BY is the default, and QR and Data Matrix replace it with
            // their own magnification.
            var barcode = new BarcodeObject { ModuleWidthMm = Mm(_barModule) };
            int? height = null; // null → module height; otherwise the command's own
            // The first barcode parameter is the orientation for all types here. QR overrides it
            // with 'N' below.
            char orientation = Char(p, 0) ?? _defaultOrientation;
            bool? readable = null;

            try { switch (field.Command)
            {
                case "BC": // Code 128; "U" mode is the UCC case code — it isn't Code 128 data
                {
                    // Parameter positions follow ^BC: orientation, height, interpretation line,
                    // interpretation line above, check digit, mode.
                    height = Int(p, 1);
                    readable = Char(p, 2) != 'N';
                    char mode = Char(p, 5) ?? 'N';
                    // Mode D passes the data through as GS1-128. Mode U throws, and any other mode
                    // goes through DecodeCode128, which checks digit pairs in set C only in mode
                    // N. For example, ">;>80112345678901234" in mode N switches to set C, adds
                    // FNC1, then reads eight digit pairs. The value starts with FNC1, so the next
                    // step makes it GS1-128.
                    var value = mode switch { 'D' => data, 'U' => throw new BarcodeDataException("UCC case mode (^BC mode U) is not supported."), _ => DecodeCode128(data, mode == 'N') };
                    if (mode == 'D') { barcode.Symbology = Symbology.Gs1_128; barcode.Value = value; break; }
                    if (value.StartsWith(Fnc1)) { barcode.Symbology = Symbology.Gs1_128; barcode.Value = Gs1.FromRaw(value); }
                    else { barcode.Symbology = Symbology.Code128; barcode.Value = value.Replace(Fnc1.ToString(), ""); }
                    break;
                }
                case "B3":
                    barcode.Symbology = Symbology.Code39; height = Int(p, 2);
                    readable = Char(p, 3) != 'N'; barcode.Value = data;
                    break;
                case "BE":
                    barcode.Symbology = Symbology.Ean13; height = Int(p, 1);
                    readable = Char(p, 2) != 'N'; barcode.Value = data;
                    break;
                case "B8":
                    barcode.Symbology = Symbology.Ean8; height = Int(p, 1);
                    readable = Char(p, 2) != 'N'; barcode.Value = data;
                    break;
                case "BU":
                    barcode.Symbology = Symbology.UpcA; height = Int(p, 1);
                    readable = Char(p, 2) != 'N'; barcode.Value = data;
                    break;
                case "B9":
                    barcode.Symbology = Symbology.UpcE; height = Int(p, 1);
                    readable = Char(p, 2) != 'N'; barcode.Value = data;
                    break;
                case "BQ":
                {
                    barcode.Symbology = Symbology.QrCode;
                    // The third ^BQ parameter is the magnification. It becomes the module width,
                    // defaulting to 2 dots.
                    barcode.ModuleWidthMm = Mm(Int(p, 2) ?? 2); // magnification, not height
                    (barcode.QrErrorCorrection, barcode.Value) = DecodeQr(data);
                    if (field.Typeset) y -= 32 * (Int(p, 2) ?? 2); // ^FT matrix codes are placed from the bottom edge
                    else y += 10; // ^FO matrix codes from the top-left of the first line, which Labelary offsets
                    // Clearing Typeset stops the ^FT adjustment below and the fromBottom flag in
                    // Add from applying a second time.
                    field.Typeset = false; // already placed
                    orientation = 'N';
                    break;
                }
                case "BX":
                    barcode.Symbology = Symbology.DataMatrix;
                    barcode.ModuleWidthMm = Mm(Int(p, 1) ?? 2);
                    {
                        // Reads the raw field data with the escape character from the seventh ^BX
                        // parameter, defaulting to '_', instead of the ^FH-decoded data.
                        var value = DecodeDataMatrix(field.Data ?? "", Char(p, 6) ?? '_');
                        if (value.StartsWith(Fnc1)) { barcode.Symbology = Symbology.Gs1DataMatrix; barcode.Value = Gs1.FromRaw(value); }
                        else barcode.Value = value.Replace(Fnc1.ToString(), "");
                    }
                    break;
                case "B7":
                    barcode.Symbology = Symbology.Pdf417; height = Int(p, 1); barcode.Value = data;
                    Note($"PDF417 '{Short(data)}' imported but can't be printed yet.");
                    break;
                case "BO":
                case "B0":
                    barcode.Symbology = Symbology.Aztec; barcode.Value = data;
                    Note($"Aztec '{Short(data)}' imported but can't be printed yet.");
                    break;
                case "BR":
                    barcode.Symbology = Symbology.Gs1DataBar; barcode.Value = data;
                    Note($"GS1 DataBar '{Short(data)}' imported but can't be printed yet.");
                    break;
            } }
            catch (BarcodeDataException ex) { Note($"Barcode at {x},{y} skipped: {ex.Message}"); return; }

            int barH = height ?? _barHeight;
            // When the command gave no interpretation-line flag, the object keeps its own default.
            if (readable.HasValue) barcode.ShowHumanReadable = readable.Value;
            // For a readable linear code, a quarter is added for the digits. For example, a
            // 100-dot bar height is stored as 125 dots.
            barcode.HeightMm = Mm(barcode.ShowHumanReadable && BarcodeEncoder.IsLinear(barcode.Symbology)
                ? barH * 5m / 4 // readable digits are drawn under the bars
                : barH);
            // Only the bar height is subtracted, so the readable digits extend below the ^FT
            // point.
            if (field.Typeset && BarcodeEncoder.IsLinear(barcode.Symbology)) y -= barH; // ^FT: bar codes are positioned from their bottom edge
            // Symbologies that cannot be printed get a square placeholder as wide as they are
            // tall.
            if (!BarcodeEncoder.IsSupported(barcode.Symbology)) barcode.WidthMm = barcode.HeightMm;
            Bind(barcode, field, barcode.Value);
            // fromBottom is still true here only for Data Matrix, because QR cleared Typeset and
            // linear codes were shifted above.
            Add(barcode, x, y, Turns(orientation), field.Typeset && BarcodeEncoder.IsMatrix(barcode.Symbology));
        }

        // ---------------------------------------------------------------- shapes

        private void Box(Field field, int x, int y)
        {
            // Width and height default to the thickness and are never less than it. For example,
            // ^GB400,3,3 gives w = 400, h = t = 3, so the next steps turn it into a horizontal
            // line.
            int t = Int(field.Params, 2) ?? 1;
            int w = Math.Max(Int(field.Params, 0) ?? t, t), h = Math.Max(Int(field.Params, 1) ?? t, t);
            if ((Char(field.Params, 3) ?? 'B') == 'W') { Skip("white boxes (^GB…,W)"); return; }
            // A box exactly one stroke tall and wider than that is stored as a horizontal line. A
            // box exactly one stroke wide and taller is stored as a vertical line. A square with w
            // = h = t matches neither, so it becomes a filled rectangle.
            if (h == t && w > h) { AddUnrotated(new LineObject { X = Mm(x), Y = Mm(y), WidthMm = Mm(w), HeightMm = 0, StrokeMm = Mm(t) }); return; }
            if (w == t && h > w) { AddUnrotated(new LineObject { X = Mm(x), Y = Mm(y), WidthMm = 0, HeightMm = Mm(h), StrokeMm = Mm(t) }); return; }
            // For example, a 200 × 100 box with rounding 8 gets a radius of 8 × 100 / 16 = 50
            // dots, half the shorter side.
            int rounding = Math.Clamp(Int(field.Params, 4) ?? 0, 0, 8); // eighths of half the shorter side
            AddUnrotated(new ShapeObject
            {
                X = Mm(x), Y = Mm(y), WidthMm = Mm(w), HeightMm = Mm(h),
                Kind = ShapeKind.Rectangle, StrokeMm = Mm(t), Filled = t * 2 >= Math.Min(w, h),
                CornerRadiusMm = Math.Round(Mm(rounding * Math.Min(w, h) / 16m), 2),
            });
        }

        /// <summary>
        /// Uses the same fill rule as Box. White shapes are skipped instead of drawn.
        /// </summary>
        private void Ellipse(int x, int y, int w, int h, int thickness, char? color)
        {
            if (color == 'W') { Skip("white shapes"); return; }
            AddUnrotated(new ShapeObject
            {
                X = Mm(x), Y = Mm(y), WidthMm = Mm(w), HeightMm = Mm(h), Kind = ShapeKind.Ellipse,
                StrokeMm = Mm(thickness), Filled = thickness * 2 >= Math.Min(w, h),
            });
        }

        private void Diagonal(Field field, int x, int y)
        {
            int t = Int(field.Params, 2) ?? 1, w = Int(field.Params, 0) ?? t, h = Int(field.Params, 1) ?? t;
            // The fifth ^GD parameter picks the direction, and the color parameter before it is
            // not read. A right-leaning line starts at the bottom-left, y + h, and gets a negative
            // height, so it rises to the right.
            bool rightLeaning = Char(field.Params, 4) is '/' or 'R';
            AddUnrotated(new LineObject
            {
                X = Mm(x), Y = Mm(rightLeaning ? y + h : y), WidthMm = Mm(w), HeightMm = rightLeaning ? -Mm(h) : Mm(h),
                StrokeMm = Mm(t),
            });
        }

        /// <summary>
        /// Objects are passed with dot coordinates and quarter turns, and the builder places them.
        /// </summary>
        private void Add(LabelObject obj, int x, int y, int turns, bool fromBottom = false)
            => _b.Add(obj, x, y, turns, fromBottom);

        /// <summary>
        /// Shapes and lines are added as already placed, in millimetres, with no rotation.
        /// </summary>
        private void AddUnrotated(LabelObject obj) => _b.AddUnrotated(obj);

        private void Bind(LabelObject obj, Field field, string sample)
        {
            // Only fields with ^FN are bound, each under the name "Field n", with the decoded
            // value as the sample.
            if (field.FieldNumber is { } n) _b.Bind(obj, $"Field {n}", sample);
        }

        // ------------------------------------------------------------- data side

        private ImportResult Finish()
        {
            // Label width and length go over in millimetres, or as null when the file does not set
            // them. The last argument is the GS1 text-merge pass, and its parameter is ignored.
            return _b.Finish(
                _width is { } w ? Mm(w) : null,
                _length is { } l ? Mm(l) : null, "^PW", "^LL",
                _ => MergeGs1TextLines()); // Labelary's readable lines are the barcode's own text
        }

        // Labelary prints the GS1-128 readable text one line per element; one human-readable line belongs with the bars.
        private void MergeGs1TextLines()
        {
            // ToList takes a snapshot, because the loop removes text objects from Doc.Objects.
            foreach (var barcode in Doc.Objects.OfType<BarcodeObject>()
                .Where(b => b.Symbology == Symbology.Gs1_128 && !b.ShowHumanReadable).ToList())
            {
                // A match must have the same value, start within the barcode's height plus 5 mm,
                // and be aligned within 1 mm horizontally. For example, with a barcode at Y 10 and
                // height 12, a text at Y between 10 and 27 qualifies.
                var text = Doc.Objects.OfType<TextObject>().FirstOrDefault(t =>
                    t.Value == barcode.Value && t.Y >= barcode.Y && t.Y <= barcode.Y + barcode.HeightMm + 5
                    && Math.Abs(t.X - barcode.X) < 1);
                if (text == null) continue;
                Doc.Objects.Remove(text);
                // Stretches the barcode down to the text's bottom edge. For example, a barcode at
                // Y 10 with text at Y 24 and height 3 gets a height of 17.
                barcode.HeightMm = Math.Round(text.Y + text.HeightMm - barcode.Y, 3);
                barcode.ShowHumanReadable = true;
            }
        }

        /// <summary>
        /// With ^FH, an indicator followed by two hex digits becomes one byte, so "_41" gives 'A'.
        /// Other characters become bytes in UTF-8 or Latin-1, depending on ^CI, and the whole byte
        /// list is decoded once. That lets multi-byte UTF-8 sequences span several hex escapes. An
        /// indicator without two hex digits after it stays as literal text.
        /// </summary>
        private string Decode(Field field)
        {
            var raw = field.Data ?? "";
            if (field.HexIndicator is not { } indicator) return raw; // ^FH off: the data as it stands
            var bytes = new List<byte>();
            for (int i = 0; i < raw.Length; i++)
            {
                if (raw[i] == indicator && i + 2 < raw.Length && IsHex(raw[i + 1]) && IsHex(raw[i + 2]))
                {
                    bytes.Add(byte.Parse(raw.AsSpan(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    i += 2;
                }
                else
                {
                    bytes.AddRange(_utf8
                        ? Encoding.UTF8.GetBytes(raw[i].ToString())
                        : [(byte)Math.Min((int)raw[i], 255)]);
                }
            }
            return _utf8 ? Encoding.UTF8.GetString(bytes.ToArray()) : Encoding.Latin1.GetString(bytes.ToArray());
        }

        // >8 is FNC1; >9 >: >; and >7 >6 >5 switch to set A/B/C; >0 >< >= are escaped characters.
        private static string DecodeCode128(string data, bool manual)
        {
            var sb = new StringBuilder();
            char set = 'B';
            for (int i = 0; i < data.Length; i++)
            {
                // A '>' in the last position has no function character after it and is appended as
                // itself.
                if (data[i] == '>' && i + 1 < data.Length)
                    switch (data[++i])
                    {
                        case '8': sb.Append(Fnc1); continue;
                        case '9': set = 'A'; continue;
                        case ':': set = 'B'; continue;
                        case ';': case '5': set = 'C'; continue;
                        case '6': set = 'B'; continue;
                        case '7': set = 'A'; continue;
                        case '0': sb.Append('>'); continue;
                        case '<': sb.Append('^'); continue;
                        case '=': sb.Append('~'); continue;
                        // Any other function, such as a shift, stops the decode, and Barcode turns
                        // that into a note.
                        default: throw new BarcodeDataException($"Code 128 function >{data[i]} is not supported.");
                    }
                // Only in manual mode N does set C need digit pairs. For example, ">;1234" appends
                // "1234", while ">;123" throws.
                if (manual && set == 'C')
                {
                    if (i + 1 >= data.Length || !char.IsAsciiDigit(data[i]) || !char.IsAsciiDigit(data[i + 1]))
                        throw new BarcodeDataException("Code 128 set C data must be digit pairs.");
                    sb.Append(data[i]).Append(data[++i]);
                }
                else sb.Append(data[i]);
            }
            return sb.ToString();
        }

        // The error correction level and input mode prefix go.
        private static (QrErrorCorrection Ec, string Value) DecodeQr(string data)
        {
            // Data needs the form "<level><mode>,…"; anything else keeps the level M and the value
            // unchanged. For example, "QA,text" gives level Q and the value "text".
            if (data.Length < 3 || data[2] != ',') return (QrErrorCorrection.M, data);
            var ec = data[0] switch { 'L' => QrErrorCorrection.L, 'Q' => QrErrorCorrection.Q, 'H' => QrErrorCorrection.H, _ => QrErrorCorrection.M };
            var value = data[3..];
            if (data[1] == 'M' && value.Length > 0) // manual input: B and a four-digit count, else one mode character
                value = value[0] == 'B' && value.Length >= 5 ? value[5..] : value[1..];
            return (ec, value);
        }

        private static string DecodeDataMatrix(string data, char escape)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] != escape || i + 1 >= data.Length) { sb.Append(data[i]); continue; }
                var next = data[i + 1];
                if (next == '1') { sb.Append(Fnc1); i++; continue; }
                // An escape, then D or d, then three decimal digits becomes that character code.
                // For example, "_D065" gives 'A'. The guard requires all three digits to be inside
                // the string.
                if (next is 'D' or 'd' && i + 4 < data.Length && int.TryParse(data.AsSpan(i + 2, 3), out int code))
                {
                    sb.Append((char)code);
                    i += 4;
                }
                else if (next == escape) { sb.Append(escape); i++; } // doubled escape prints one
                else sb.Append(data[i]); // anything else prints both
            }
            return sb.ToString();
        }

        private static int Turns(char? orientation) => orientation switch { 'R' => 1, 'I' => 2, 'B' => 3, _ => 0 };
        /// <summary>
        /// Converts dots to millimetres through the builder, which was given the dpi.
        /// </summary>
        private decimal Mm(decimal dots) => _b.Mm(dots);
        private void Skip(string what) => _b.Skip(what);
        private void Note(string message) => _b.Note(message);
        private static string Short(string s) => s.Length > 20 ? s[..20] + "…" : s;
        private static bool IsHex(char c) => Uri.IsHexDigit(c);

        /// <summary>
        /// Returns null when the index is past the end or the trimmed text is not an integer, so
        /// callers use ?? for defaults.
        /// </summary>
        private static int? Int(string[] p, int index)
            => index < p.Length && int.TryParse(p[index].Trim(), CultureInfo.InvariantCulture, out int v) ? v : null;

        /// <summary>
        /// Takes the first non-space character, uppercased, or null when the parameter is missing
        /// or blank.
        /// </summary>
        private static char? Char(string[] p, int index)
            => index < p.Length && p[index].Trim().Length > 0 ? char.ToUpperInvariant(p[index].Trim()[0]) : null;

        /// <summary>
        /// Holds the state of a single field from its first command to ^FS. Null values mean "not
        /// given", so the session defaults apply.
        /// </summary>
        private sealed class Field
        {
            public int X, Y;
            public bool Typeset, HasOrigin;
            public char? Font, Orientation;
            public int? FontHeight, FontWidth;
            public int? BlockWidth, BlockLines;
            public char BlockAlign = 'L';
            public char? HexIndicator;
            public string? Data;
            public int? FieldNumber;
            public string? Command;
            public string[] Params = [];
        }
    }
}
