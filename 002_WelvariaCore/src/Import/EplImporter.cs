using System.Globalization;
using System.Text;
using Welvaria.Core.Barcodes;
using Welvaria.Core.Labels;

namespace Welvaria.Core.Import;

/// <summary>
/// Reads an EPL2 (Eltron) label file into the label model.
///
/// EPL2 is a simpler language than ZPL: no fields and no caret commands — each item
/// carries its own data, text in double quotes. Many things it describes (the stored
/// forms, the printer settings, downloaded fonts, time and date, white lines,
/// exclusive-OR lines, the Code 39 check digit) have no welvaria equivalent, and are
/// reported as notices. A Code 39 bar code whose check digit the printer adds is
/// imported as written and reported.
///
/// Text is imported as the printer's own resident font, with the size of its character
/// cell multiplied by the font multipliers, so that it occupies the same space on the
/// label. The soft and the Asian fonts are imported at the size of font 3.
/// </summary>
public static class EplImporter
{
    /// <summary>Reads a file; see the class notes.</summary>
    public static ImportResult Import(string epl, int dpi, string name = "Imported label")
        => new Session(dpi, name).Run(epl);

    private sealed class Session(int dpi, string name)
    {
        private readonly ImportBuilder _b = new(dpi, name);
        private readonly Dictionary<string, string> _variables = [];   // 01 … 99
        private int _refX, _refY;
        private int? _width, _length;

        public ImportResult Run(string epl)
        {
            // Line endings are normalised so that CRLF, CR-only and LF files all split the same
            // way.
            var lines = epl.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

            if (PrinterLanguage.Detect(epl) != PrinterLanguageKind.Epl)
                throw new FormatException("This is not EPL2: no N command followed by A/B/X/L commands was found.");

            var pages = lines.Count(l => l.Length > 1 && l[0] == 'P' && char.IsAsciiDigit(l[1]));
            if (pages > 1) _b.Note($"The file prints {pages} labels; only the first was imported.");

            foreach (var raw in lines)
            {
                var line = raw.TrimEnd();
                if (line.Length == 0 || line[0] == ';') continue;
                // P followed by a digit ends the first label; anything after it is ignored. The
                // pages counted above follow the same rule.
                if (line.Length > 1 && line[0] == 'P' && char.IsAsciiDigit(line[1])) break;  // first label only
                Command(line);
            }

            return _b.Finish(_width is { } w ? _b.Mm(w) : null, _length is { } l ? _b.Mm(l) : null, "q", "Q");
        }

        private void Command(string line)
        {
            // Two-letter commands are matched before single letters, so ZB and ZT set the
            // orientation instead of falling into the 'Z' printer settings.
            var pair = line.Length >= 2 ? line[..2] : line;
            switch (pair)
            {
                case "LO": Line(line, exclusive: false); return;
                case "LE": Line(line, exclusive: true); return;
                case "LW": _b.Skip("white lines (LW)"); return;
                case "LS": Diagonal(line); return;
                case "ZB": _b.Doc.Setup.Orientation = PrintOrientation.Rotated180; return;
                case "ZT": _b.Doc.Setup.Orientation = PrintOrientation.Normal; return;
                case "FE" or "FS" or "FK" or "FR" or "FI":
                    _b.Skip("stored-form commands (FS/FE/FK/FR), contents imported"); return;
                case "GW" or "GK" or "GI" or "GG" or "GM":
                    _b.Skip("embedded graphics"); return;
                case "ES" or "EK" or "EI": _b.Skip("font downloads"); return;
                case "TS" or "TT" or "TD": _b.Skip("time and date settings"); return;
            }
            switch (line[0])
            {
                case 'N': return;                 // new format
                case 'A': Text(line[1..]); return;
                case 'B': Barcode(line[1..]); return;
                case 'b': TwoDimensional(line[1..]); return;
                case 'X': Box(line[1..]); return;
                // Only the first parameter is read. A missing or non-numeric value leaves the size
                // null when finishing.
                case 'q': _width = Int(line[1..].Split(','), 0); return;
                case 'Q': _length = Int(line[1..].Split(','), 0); return;
                case 'R':
                    var origin = line[1..].Split(',');
                    (_refX, _refY) = (Int(origin, 0) ?? 0, Int(origin, 1) ?? 0);
                    return;
                // The digit guard sends other V or C lines to the unknown-command notice.
                case 'V' when line.Length > 2 && char.IsAsciiDigit(line[1]): Variable(line[1..]); return;
                case 'C' when line.Length > 1 && char.IsAsciiDigit(line[1]): _b.Skip("counters (C)"); return;
                case '?' or 'D' or 'I' or 'J' or 'M' or 'O' or 'S' or 'U' or 'W' or 'Y' or 'Z'
                        or 'j' or 'm' or 'o' or 'x':
                    _b.Skip("printer settings"); return;
            }
            _b.Skip($"unknown command '{Short(line)}'");
        }

        // ---- text, bar codes, boxes, lines ------------------------------------

        private void Text(string args)
        {
            var (p, data) = Split(args, 7);
            if (p is null) { _b.Skip($"malformed text 'A{Short(args)}'"); return; }

            // Font multipliers: a character cell of W x H, scaled up.
            var (cellW, cellH) = FontCell(p[3].Trim() is [var f] ? f : '?', dpi);
            // A zero cell width marks the soft and Asian fonts; they are reported, then sized as
            // font 3.
            if (cellW == 0) { _b.Skip($"text in font '{p[3].Trim()}' (soft or Asian fonts; shown with a similar size)"); (cellW, cellH) = FontCell('3', dpi); }
            if (p[6].Trim().StartsWith('R')) _b.Skip("reverse (white on black) text");
            var mx = Math.Max(1, Int(p, 4) ?? 1);
            var my = Math.Max(1, Int(p, 5) ?? 1);

            var (text, serial) = Data(data);
            var height = cellH * my;
            var obj = new TextObject
            {
                Value = text,
                WidthMm = _b.Mm(Math.Max(1, text.Length) * cellW * mx),
                HeightMm = _b.Mm(height),
                Font = new FontSpec(FontSource.PrinterResident, "0",
                    Math.Round(height * 72m / dpi, 1)),
            };
            if (serial is not null) _b.Bind(obj, serial, null);
            _b.Add(obj, (Int(p, 0) ?? 0) + _refX, (Int(p, 1) ?? 0) + _refY, Int(p, 2) ?? 0);
        }

        private void Barcode(string args)
        {
            var (p, data) = Split(args, 8);
            if (p is null) { _b.Skip($"malformed barcode 'B{Short(args)}'"); return; }

            var type = p[3].Trim();
            var symbology = type switch
            {
                "1E" => (Symbology?)Symbology.Gs1_128,
                "1" or "1A" or "1B" or "1C" => Symbology.Code128,
                "0" => Symbology.Gs1_128,                  // UCC/EAN-128 is just Code 128 with the special first character
                "E30" => Symbology.Ean13, "E80" => Symbology.Ean8,
                "UA0" => Symbology.UpcA, "UE0" => Symbology.UpcE,
                "3" or "3C" => Symbology.Code39,
                _ => null,
            };
            if (symbology is null) { _b.Skip($"barcode type {type} (not supported yet)"); return; }

            var (text, serial) = Data(data);

            // The narrow bar width and the bar code height, in dots.
            var narrow = Math.Max(1, Int(p, 4) ?? 2);
            // When missing or unparsable, the defaults are 2 dots for the narrow bar and 50 dots
            // for the height.
            var height = Math.Max(1, Int(p, 6) ?? 50);

            var obj = new BarcodeObject
            {
                Symbology = symbology.Value,
                ModuleWidthMm = _b.Mm(narrow),
                ShowHumanReadable = p[7].Trim().StartsWith('B'),
            };
            var (x, y) = (Int(p, 0) ?? 0, Int(p, 1) ?? 0);
            (x, y) = (x + _refX, y + _refY);
            try
            {
                // A bar code driven by a variable is encoded with an example value so that the
                // check below passes. The variable itself is bound afterwards.
                obj.Value = serial is not null
                    ? BarcodeEncoder.ExampleValue(obj.Symbology)
                    : type switch
                    {
                        "1E" => Gs1.FromRaw(text.Replace('\u0006', '\u001D')),   // FNC1, in its EPL spelling
                        "0" => Gs1.FromRaw("00" + Sscc(text)),                   // UCC/EAN-128
                        "3C" => CheckDigitNotAdded(text),                        // the check digit was added automatically
                        _ when text.StartsWith('ñ') => Gs1.FromRaw(text),        // already spelled out
                        _ => text.Replace("ñ", ""),
                    };
                // Code 128 data that starts with FCN1 is promoted to GS1-128.
                if (serial is null && text.StartsWith('ñ') && symbology == Symbology.Code128)
                    obj.Symbology = Symbology.Gs1_128;
                // If encoding fails, the bar code is not added at all. The notice gives its
                // position after the reference offset.
                BarcodeEncoder.Encode(obj, obj.Value);
            }
            catch (BarcodeDataException e) { _b.Note($"Barcode B{type} at {x},{y} skipped: {e.Message}"); return; }

            // The height is set after encoding, since LinearBarcodeHeight receives the encoded
            // object.
            obj.HeightMm = _b.LinearBarcodeHeight(obj, height);
            if (serial is not null) _b.Bind(obj, serial, null);
            _b.Add(obj, x, y, Int(p, 2) ?? 0);
        }

        /// <summary>The digits of an SSCC, with its check digit appended when only 17 are given.</summary>
        private static string Sscc(string raw)
        {
            var digits = new string(raw.Where(char.IsAsciiDigit).ToArray());
            // A leading "00" is dropped only when more than 17 digits remain. For example, 19
            // digits become 17, and then a check digit makes 18. Other lengths are returned
            // unchanged and left for the encoder to reject.
            if (digits.StartsWith("00", StringComparison.Ordinal) && digits.Length > 17) digits = digits[2..];
            return digits.Length != 17
                ? digits
                : digits + Gs1.CheckDigit(digits).ToString(CultureInfo.InvariantCulture);
        }

        private string CheckDigitNotAdded(string raw)
        {
            _b.Skip("Code 39 check digit (not added by welvaria)");
            return raw;
        }

        private void TwoDimensional(string args)
        {
            // In b the data is always last, and the option list (the QR options, the
            // Data Matrix aspect ratio, …) always ends where the data starts.
            var quote = args.IndexOf('"');
            // The option list is everything before the first quote. Without a quote, the data is
            // empty.
            var head = (quote < 0 ? args : args[..quote]).TrimEnd(',', ' ');
            var data = quote < 0 ? "" : args[quote..];

            var p = head.Split(',');
            // The x, y and type fields are required.
            if (p.Length < 3) { _b.Skip($"malformed 2D barcode 'b{Short(args)}'"); return; }
            // Fields after the type come first, then anything attached to the type letter. Option
            // takes the first match, so a separate field wins over the attached text.
            var options = p.Skip(3).Concat(p[2].Length > 1 ? new[] { p[2][1..] } : Array.Empty<string>())
               .Select(o => o.Trim()).Where(o => o.Length > 0).ToList();

            var (text, serial) = Data(data);
            var obj = new BarcodeObject();
            switch (char.ToUpperInvariant(p[2].Trim().FirstOrDefault()))
            {
                case 'Q':
                    obj.Symbology = Symbology.QrCode;
                    // The s option sets the cell size in dots, 3 by default and at least 1.
                    obj.ModuleWidthMm = _b.Mm(int.TryParse(Option('s'), out var cell) ? Math.Max(1, cell) : 3);
                    // Any error-correction letter other than L, Q or H gives M.
                    obj.QrErrorCorrection = Option('e') switch { "L" => QrErrorCorrection.L, "Q" => QrErrorCorrection.Q, "H" => QrErrorCorrection.H, _ => QrErrorCorrection.M };
                    // When option i is M, the first character of the data is dropped.
                    if (Option('i') == "M" && text.Length > 0) text = text[1..];
                    break;
                case 'D':
                    // EPL's Data Matrix options (country, auto detection, …) are not mapped.
                    obj.Symbology = text.StartsWith('ñ') ? Symbology.Gs1DataMatrix : Symbology.DataMatrix;
                    // The h option sets the cell size, 5 dots by default.
                    obj.ModuleWidthMm = _b.Mm(int.TryParse(Option('h'), out var cellD) ? Math.Max(1, cellD) : 5);
                    if (obj.Symbology == Symbology.Gs1DataMatrix) text = Gs1.FromRaw(text);
                    break;
                default:
                    _b.Skip($"2D barcode type '{p[2].Trim()}' (not supported yet)"); return;
            }
            obj.Value = serial is not null ? BarcodeEncoder.ExampleValue(obj.Symbology) : text;
            if (serial is not null) _b.Bind(obj, serial, null);
            // 2D codes are always placed unrotated.
            _b.Add(obj, (Int(p, 0) ?? 0) + _refX, (Int(p, 1) ?? 0) + _refY, 0);

            // Empty options are filtered out above, so x[0] always exists. The prefix match is
            // case-sensitive.
            string? Option(char prefix) => options.FirstOrDefault(x => x[0] == prefix) is { } o ? o[1..] : null;
        }

        private void Line(string line, bool exclusive)
        {
            if (exclusive) _b.Skip("exclusive-OR lines (LE), drawn black");
            var p = line[2..].Split(',');
            var (x, y) = (Int(p, 0) ?? 0, Int(p, 1) ?? 0);
            (x, y) = (x + _refX, y + _refY);
            int width = Math.Max(1, Int(p, 2) ?? 1), height = Math.Max(1, Int(p, 3) ?? 1);
            // The first two numbers are width and height in dots: if one of them is at most 8 dots
            // and not larger than the other, it becomes a line with that stroke; otherwise the
            // result is a filled rectangle. For example, 200,3 is a horizontal line, 3,200 is a
            // vertical one, and 50,40 is a filled block. When the two are equal and at most 8, the
            // result is horizontal.
            if (height <= width && height <= 8)
                _b.AddUnrotated(new LineObject { X = _b.Mm(x), Y = _b.Mm(y), WidthMm = _b.Mm(width), HeightMm = 0, StrokeMm = _b.Mm(height) });
            else if (width < height && width <= 8)
                _b.AddUnrotated(new LineObject { X = _b.Mm(x), Y = _b.Mm(y), WidthMm = 0, HeightMm = _b.Mm(height), StrokeMm = _b.Mm(width) });
            else
                _b.AddUnrotated(new ShapeObject { X = _b.Mm(x), Y = _b.Mm(y), WidthMm = _b.Mm(width), HeightMm = _b.Mm(height), Filled = true, StrokeMm = _b.Mm(1) });
        }

        private void Diagonal(string line)
        {
            var p = line[2..].Split(',');
            var (x, y) = (Int(p, 0) ?? 0, Int(p, 1) ?? 0);
            (x, y) = (x + _refX, y + _refY);
            // Width and height can be negative, which keeps the direction from the start point to
            // the end point.
            var (x2, y2) = (Int(p, 3) ?? 0, Int(p, 4) ?? 0);
            (x2, y2) = (x2 + _refX, y2 + _refY);
            _b.AddUnrotated(new LineObject
            {
                X = _b.Mm(x), Y = _b.Mm(y), WidthMm = _b.Mm(x2 - x), HeightMm = _b.Mm(y2 - y),
                StrokeMm = _b.Mm(Math.Max(1, Int(p, 2) ?? 1)),
            });
        }

        private void Box(string args)
        {
            var p = args.Split(',');
            var (x, y) = (Int(p, 0) ?? 0, Int(p, 1) ?? 0);
            (x, y) = (x + _refX, y + _refY);
            var t = Math.Max(1, Int(p, 2) ?? 1);
            var (x2, y2) = (Int(p, 3) ?? 0, Int(p, 4) ?? 0);
            (x2, y2) = (x2 + _refX, y2 + _refY);
            // The corners may be given in either order; Min and Abs turn them into a top-left
            // corner and a positive size.
            var (w, h) = (Math.Abs(x2 - x), Math.Abs(y2 - y));
            _b.AddUnrotated(new ShapeObject
            {
                X = _b.Mm(Math.Min(x, x2)), Y = _b.Mm(Math.Min(y, y2)),
                WidthMm = _b.Mm(w), HeightMm = _b.Mm(h),
                StrokeMm = _b.Mm(t), Filled = t * 2 >= Math.Min(w, h),
            });
        }

        // ---- data --------------------------------------------------------------

        private void Variable(string args)
        {
            var (p, value) = Split(args, 3);
            if (p is null) return;
            // The number is padded so that "1" and "01" both match a V01 reference in the data.
            var number = p[0].Trim().PadLeft(2, '0');
            var text = Unquote(value).Text.TrimStart('-').Trim();
            // An empty prompt is stored as "Vnn" so the field is never blank.
            _variables[number] = text.Length > 0 ? text : "V" + number;
        }

        /// <summary>
        /// The text of a text or barcode field: one or more quoted fields, joined, with
        /// FCN1 written as 'ñ' and the variables, counters and time/date left out.
        /// The second result is present when the whole data is a variable: the bar code
        /// changes with it from label to label.
        /// </summary>
        private (string Text, string? Serial) Data(string data)
        {
            var whole = data.Trim();
            // When the whole data is exactly Vnn, the variable's prompt text is returned, or "Vnn"
            // if it was never defined. The same text is also the serial result.
            if (whole is ['V', var a, var b] && char.IsAsciiDigit(a) && char.IsAsciiDigit(b))
            {
                var text = _variables.GetValueOrDefault(whole[1..], whole);
                return (text, text);
            }
            var sb = new StringBuilder();
            int i = 0;
            while (i < whole.Length)
            {
                if (whole[i] == '"') { var (t, n) = Unquote(whole[i..]); sb.Append(t); i += n; continue; }
                // FCN1 must be tested before the shorter FCN prefix. FCN2 to FCN4 are assumed to
                // be 4 characters long.
                if (whole[i..].StartsWith("FCN1")) { sb.Append('ñ'); i += 4; continue; }
                if (whole[i..].StartsWith("FCN")) { _b.Skip("Code 128 function codes FCN2–4"); i += 4; continue; }
                if (whole[i] is 'V' or 'C' or 'T')
                {
                    // Variable, counter, time/date: the characters that follow are the format.
                    _b.Skip("variables, counters or time/date mixed into text (only the fixed text is kept)");
                    // Format characters are skipped up to the next quote, FCN, or another V, C or
                    // T.
                    for (i++; i < whole.Length && whole[i] != '"' && !whole[i..].StartsWith("FCN") && whole[i] is not ('V' or 'C' or 'T'); i++) { }
                    continue;
                }
                // Anything outside quotes that is not recognised, such as commas or spaces between
                // quoted parts, is dropped.
                i++;
            }
            return (sb.ToString(), null);
        }

        /// <summary>A double-quoted text, with the quotes removed; returns it and how far it extends.</summary>
        private static (string Text, int Next) Unquote(string s)
        {
            if (s.Length == 0 || s[0] != '"') return (s, s.Length);
            var sb = new StringBuilder();
            int i = 1;
            for (; i < s.Length && s[i] != '"'; i++)
            {
                // A backslash takes the next character literally, so \" stays inside the text.
                if (s[i] == '\\' && i + 1 < s.Length) i++;
                sb.Append(s[i]);
            }
            // Next points just past the closing quote. For unterminated text, it is the string
            // length.
            return (sb.ToString(), Math.Min(i + 1, s.Length));
        }

        private static (string[]? Parts, string Tail) Split(string args, int n)
        {
            // The split is limited to n+1 parts, so commas inside the quoted data stay in the
            // tail. A line with fewer parameters gives null.
            var p = args.Split(',', n + 1);
            return p.Length != n + 1 ? (null, "") : (p[..n], p[n]);
        }

        private static int? Int(string[] p, int index) =>
            index < p.Length && int.TryParse(p[index].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

        private static string Short(string s) => s.Length > 24 ? s[..24] + "…" : s;
    }

    /// <summary>
    /// A printed character's cell, in dots, at a given font size and resolution. 0 for
    /// the soft and the Asian fonts. The resolution decides the size, because the cells
    /// are defined in dots.
    /// </summary>
    private static (int Width, int Height) FontCell(char font, int dpi) => (font, dpi >= 300) switch
    {
        ('1', false) => (8, 12), ('1', true) => (12, 20),
        ('2', false) => (10, 16), ('2', true) => (16, 28),
        ('3', false) => (12, 20), ('3', true) => (20, 36),
        ('4', false) => (14, 24), ('4', true) => (24, 44),
        ('5', false) => (32, 48), ('5', true) => (48, 80),
        _ => (0, 0),
    };
}
