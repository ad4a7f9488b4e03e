/*
 * Converts DPL label text into a label model through ImportBuilder. Import creates a Session for
 * each call. The Session normalizes the text into lines and reads the settings that come before
 * the first <STX>L. It then sends each format line to Setting, Record or Command until an E line
 * ends the format. Unit mode, dot multipliers, row and column offsets and justification are
 * session state changed by commands as they are met, so each record uses the values set by the
 * lines above it. Records become text, linear barcodes, 2D codes, lines, boxes or ellipses,
 * measured in millimetres from the top and handed to the builder with y negated. Anything that
 * cannot be represented is reported through Skip or Note, and Finish receives the collected width
 * and length.
 */
using System.Text.RegularExpressions;
using Welvaria.Core.Barcodes;
using Welvaria.Core.Labels;
using static System.Math;

namespace Welvaria.Core.Import;

/// <summary>
/// Imports label formats written in DPL (Datamax Programming Language, STX/ESC).
/// </summary>
public static partial class DplImporter
{
    /// <summary>
    /// Spelled-out "&lt;STX&gt;" in the input is replaced by this character before parsing, so both
    /// the literal control character and the text form are accepted.
    /// </summary>
    private const char Stx = '\x02';

    /// <summary>
    /// Each call gets a fresh Session, so unit mode, offsets and justification never carry over
    /// between imports; dpi chooses the font cell table and converts dots to millimetres.
    /// </summary>
    public static ImportResult Import(string dpl, int dpi, string name = "Imported label") =>
        new Session(dpi, name).Run(dpl);

    // Printer-resident fonts '0'-'8': cell height, character advance and character gap in dots,
    // at 203, 300 and 600 dpi. Other fonts have no cell here.
    private static (int Height, int Advance, int Gap)? FontCell(char font, int dpi)
    {
        // Rows are indexed by the font digit. 600 dpi and above uses the first table, 300–599 the
        // second, and anything lower the third.
        int[][] cells = dpi >= 600
        ?
        [
            [020, 014, 002], [038, 020, 006], [054, 030, 006], [080, 042, 006], [106, 054, 008], [154, 054, 008],
            [190, 094, 012], [094, 044, 014], [082, 044, 014],
        ]
        : dpi >= 300
            ?
            [
                [010, 007, 001], [019, 010, 003], [027, 015, 003], [040, 021, 003], [053, 027, 004], [077, 027, 004],
                [095, 047, 006], [047, 022, 007], [041, 022, 007],
            ]
            :
            [
                [007, 005, 001], [013, 007, 002], [018, 010, 002], [027, 014, 002], [036, 018, 003], [052, 018, 003],
                [064, 032, 004], [032, 015, 005], [028, 015, 005],
            ];
        // For example, font '3' at 203 dpi falls through to the last table and gives (27, 14, 2).
        return font >= '0' && font <= '8' ? (cells[font - '0'][0], cells[font - '0'][1], cells[font - '0'][2]) : null;
    }
    /// <summary>
    /// Matches the header of W1D QR data: an optional 1 or 2 with an optional comma, one
    /// error-correction letter, an optional digit 0–8, a mode letter and a comma; Qr reads the
    /// named groups ecc and mode.
    /// </summary>
    [GeneratedRegex(@"^(?:[12],?)?(?<ecc>[HQML])[0-8]?(?<mode>[AaMm]),")]
    private static partial Regex QrManual();
    /// <summary>
    /// Splits at a comma only when the next text is N, A, K, or B with four digits; the comma is
    /// consumed and the lookahead leaves the mode character at the start of the following segment.
    /// </summary>
    [GeneratedRegex(@",(?=[NAK]|B\d{4})")]
    private static partial Regex QrSegment();
    /// <summary>
    /// Indexed by the numeric size field of a non-scalable text record, so "000" is 4 points and
    /// "011" is 48; larger values fall back to 10 points.
    /// </summary>
    private static readonly int[] SmoothSizes = [4, 5, 6, 8, 10, 12, 14, 18, 24, 30, 36, 48];

    /// <summary>
    /// Holds the mutable state of one import; the fields are changed line by line, so the order of
    /// commands in the input matters.
    /// </summary>
    private sealed class Session(int dpi, string name)
    {
        private readonly int _dpi = dpi;
        private readonly ImportBuilder _b = new(dpi, name);
        /// <summary>
        /// False until 'm' is seen, so lengths start as hundredths of an inch.
        /// </summary>
        private bool _metric;             // set by 'm' (metric) / 'n' (English)
        /// <summary>
        /// Starting at 1 leaves dot sizes unscaled until a D command appears.
        /// </summary>
        private int _dotWidth = 1, _dotHeight = 1;   // D command multipliers
        /// <summary>
        /// Added to the row of every later record and graphic.
        /// </summary>
        private decimal _rowOffsetMm;     // R command
        private decimal _columnOffsetMm;  // C command
        /// <summary>
        /// Length and width stay null unless the M/c or KcLW settings supply them; both are passed
        /// to Finish.
        /// </summary>
        private decimal? _lengthMm;
        private decimal? _widthMm;
        private TextAlignment _justify = TextAlignment.Left; // J command

        public ImportResult Run(string dpl)
        {
            // Unifies CRLF, lone CR and LF so every line ending splits the same way.
            var lines = dpl.Replace("<STX>", Stx.ToString(), StringComparison.OrdinalIgnoreCase).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            // Leading whitespace before <STX>L is tolerated; the index marks where configuration
            // ends.
            var formatStart = Array.FindIndex(lines, l => l.TrimStart().StartsWith(Stx + "L", StringComparison.Ordinal));
            if (formatStart < 0)
            {
                // Without a format start nothing is built and the caller gets a FormatException.
                throw new FormatException("This is not DPL: no <STX>L (start of label format) was found.");
            }

            // Lines before the first <STX>L are configuration settings, not imaging commands.
            foreach (var line in lines[..formatStart])
            {
                // Setting ignores lines that do not begin with STX or SOH, so stray text before
                // the format has no effect.
                Setting(line.Trim());
            }

            // The count includes the first format, so the note appears only when there are two or
            // more.
            var formatCount = lines.Count(l => l.TrimStart().StartsWith(Stx + "L", StringComparison.Ordinal));
            if (formatCount > 1)
            {
                _b.Note($"The file has {formatCount} label formats; only the first was imported.");
            }

            foreach (var raw in lines[(formatStart + 1)..])
            {
                var line = raw.TrimEnd();
                if (line.Length == 0)
                {
                    continue;
                }

                // <STX> lines inside the format use the same handling as the configuration lines.
                if (line[0] == Stx)
                {
                    Setting(line);
                }
                else if (line == "E" || (line[0] == 'E' && line.Length > 1 && char.IsAsciiDigit(line[1])))
                {
                    break; // end of the format ("E", or "E" followed by a number)
                }
                else if (line[0] is >= '1' and <= '4' && line.Length >= 2)
                {
                    // A record begins with its rotation digit 1–4; the length check lets Record
                    // read line[1] safely.
                    Record(line);
                }
                else
                {
                    Command(line); // format commands: m, n, D, R, C, J and others
                }
            }

            // originAtBottom matches the negated y used for placement; the two strings name the
            // commands that set width and length.
            return _b.Finish(_widthMm, _lengthMm, "<STX>KcLW", "<STX>c or <STX>M", originAtBottom: true);
        }

        // Configuration lines (before the first format, and <STX> lines inside it).
        // Lengths are hundredths of an inch or tenths of a mm, selected by 'n' (English) or 'm' (metric).
        private void Setting(string line)
        {
            // Removes every leading STX and SOH, so s starts at the setting letter.
            var s = line.TrimStart(Stx, '\x01'); // settings start with STX or SOH
            // A bare STX leaves s empty and is ignored, as is any line that does not start with
            // STX or SOH.
            if (s.Length == 0 || line[0] != Stx && line[0] != '\x01')
            {
                return;
            }

            switch (s[0])
            {
                case 'm':
                    _metric = true;
                    return;
                case 'n':
                    _metric = false;
                    return;
                // M or c followed by a number sets the label length; in English units "c0400"
                // gives 400 × 0.254 = 101.6 mm. A non-numeric value falls through to the default
                // Skip.
                case 'M' or 'c' when Number(s[1..]) is { } length:
                    _lengthMm = Units(length);
                    return;
                // KcLW followed by a number sets the width; in metric units "KcLW1000" gives 100
                // mm.
                case 'K' when s.StartsWith("KcLW", StringComparison.Ordinal)
                    && Number(s[4..]) is { } width:
                    _widthMm = Units(width);
                    return;
                case 'L':  // STX L starts the label format
                    return;
                case 'I' or 'i':
                    _b.Skip("embedded graphics and fonts");
                    return;
                default:
                    _b.Skip("printer settings");
                    return;
            }
        }

        // Format commands inside the label format.
        private void Command(string line)
        {
            switch (line[0])
            {
                // Unit changes inside the format affect only the records after them.
                case 'm':
                    _metric = true;
                    return;
                case 'n':
                    _metric = false;
                    return;
                case 'D' when line.Length >= 3:  // D w h — dot width and height multipliers
                {
                    // Each multiplier is the character's distance from '0', clamped to at least 1,
                    // so "D21" doubles dot widths and leaves heights unchanged.
                    _dotWidth = Math.Max(1, line[1] - '0');
                    _dotHeight = Math.Max(1, line[2] - '0');
                    return;
                }
                // R and C values are converted with the unit mode in force when the command is
                // read.
                case 'R' when Number(line[1..]) is { } r:
                    _rowOffsetMm = Units(r);
                    return;
                case 'C' when Number(line[1..]) is { } c:
                    _columnOffsetMm = Units(c);
                    return;
                case 'J' when line.Length >= 2: // justify text right/center/left
                    // Any letter other than C or R selects left alignment.
                    _justify = line[1] switch { 'C' => TextAlignment.Center, 'R' => TextAlignment.Right, _ => TextAlignment.Left };
                    return;
                // Other A commands are not matched here and fall through to the default
                // printer-settings Skip.
                case 'A' when line.Length >= 2 && line[1] == '5':
                    _b.Skip("inverse (white on black) printing");
                    return;
                case 'M':
                    _b.Skip("mirrored printing");
                    return;
                case 'G' or 'S' or 'U' or 'X' or 'r' or 's':
                    _b.Skip("stored formats and replacement fields");
                    return;
                default:
                    _b.Skip("printer settings");
                    return;
            }
        }

        // Field record: rotation, font or barcode id, width and height multipliers, three size
        // digits, four-digit row and column, then the data. A bad row or column skips the record.
        private void Record(string line)
        {
            // '1' gives 0°, '2' 90°, '3' 180° and '4' 270°.
            var degrees = (line[0] - '1') * 90m; // rotation 1-4
            // Graphics are checked before the length test because their layout is fixed and
            // handled by Graphic.
            if (line[1] == 'X')
            {
                Graphic(line);
                return;
            }

            if (line[1] == 'Y')
            {
                _b.Skip("embedded graphics");
                return;
            }

            // 'W' ids are three characters, such as "W1D", so every later field moves two places
            // right. idLength + 14 covers the id, c, d, three size digits, row and column.
            var idLength = line[1] == 'W' ? 3 : 1; // font id and barcode type are the same kind of field
            // For a one-character id the minimum is 15 characters: rotation at 0, id at 1, c at 2,
            // d at 3, the size field at 4–6, row at 7–10 and column at 11–14. The data starts at
            // index 15.
            if (line.Length < idLength + 14)
            {
                _b.Skip("malformed record '" + Short(line) + "'");
                return;
            }

            var id = line.Substring(1, idLength);
            var c = line[idLength + 1];
            var d = line[idLength + 2];
            var eee = line.Substring(idLength + 3, 3);
            // Number accepts only unsigned digits, so a blank or signed row or column skips the
            // record.
            var row = Number(line.Substring(idLength + 6, 4));
            var column = Number(line.Substring(idLength + 10, 4));
            if (row == null || column == null)
            {
                _b.Skip("malformed record '" + Short(line) + "'");
                return;
            }

            var data = line[(idLength + 14)..];
            // For example, column "0100" in English units gives 25.4 mm plus the C offset.
            var x = Units(column.Value) + _columnOffsetMm;
            var y = Units(row.Value) + _rowOffsetMm;   // measured from the top

            // Digit ids are fonts. Font '9' also goes to Text, where it is treated as a scalable
            // or smooth font rather than a resident one.
            if (id[0] is >= '0' and <= '9')
            {
                Text(id[0], c, d, eee, data, x, y, degrees);
                return;
            }

            if (id[0] == 'W')
            {
                TwoDimensionalOrExtended(id, c, d, data, x, y, degrees);
                return;
            }

            // All other letters are linear barcodes; Barcode skips the ones it cannot map.
            Barcode(id[0], c, d, eee, data, x, y, degrees);
        }

        private void Text(char font, char c, char d, string eee, string data, decimal x, decimal y, decimal degrees)
        {
            // c scales width and d scales height. Both go through Multiplier, so any character
            // outside 1–9, A–Z and a–z counts as 1.
            var wm = Multiplier(c);
            var hm = Multiplier(d);
            decimal height, width;
            FontSpec spec;
            // FontCell returns a cell only for '0'–'8'.
            if (font != '9' && FontCell(font, _dpi) is { } cell)
            {
                // printer-resident font: the cell size in dots, scaled by the multipliers
                height = cell.Height * hm * _dotHeight;
                // Font '3' at 203 dpi with "HELLO" and all multipliers at 1 gives a width of 5 ×
                // (14 + 2) = 80 dots and a height of 27 dots.
                width = data.Length * (cell.Advance + cell.Gap) * wm * _dotWidth;
                // The point size is the dot height converted at 72 points per inch: 27 × 72 / 203
                // ≈ 9.58, rounded to 9.6.
                spec = new FontSpec(FontSource.PrinterResident, font.ToString(), Round(height * 72m / _dpi, 1));
            }
            else if (eee[0] is 'S' or 'U' or 'u')
            {
                // Scalable font: the data starts with an eight-character size header whose first
                // four digits are the point size
                if (data.Length < 8 || Number(data[..4]) is not { } header)
                {
                    _b.Skip("malformed scalable-font text");
                    return;
                }

                // A zero size header is raised to 1 point.
                decimal points = Max(1, header);
                // The size header is removed so only the text is shown.
                data = data[8..];

                // Only S00 and S01 map to a known face; other fonts are still imported with Arial
                // after the Skip note.
                if (eee is not "S00" and not "S01")
                {
                    _b.Skip("downloaded or Asian scalable fonts (shown with a similar font)");
                }

                // S00 gets Arial Narrow and the extra true argument; S01 and other fonts get plain
                // Arial.
                spec = new FontSpec(FontSource.Graphic, eee is "S00" ? "Arial Narrow" : "Arial", points, eee is "S00");
                // approximated at roughly 0.6 of the point size per character
                height = points * _dpi / 72m;
                width = data.Length * points * _dpi / 72m * 0.6m;
            }
            else
            {
                decimal points;
                if (eee[0] == 'A')
                {
                    // "A12" gives 12 points. Unlike the smooth sizes, this value is not scaled by
                    // the height multiplier.
                    points = Number(eee[1..]) is { } arial ? arial : 10;
                }
                else if (Number(eee) is { } size && size < SmoothSizes.Length)
                {
                    // "004" with height multiplier 2 gives 10 × 2 = 20 points.
                    points = SmoothSizes[size] * hm;
                }
                else
                {
                    points = 10;
                }

                // Numeric sizes of 100 and above fail the SmoothSizes range test, so they are
                // shown at 10 points and also reported.
                if (Number(eee) is >= 100)
                {
                    _b.Skip("downloaded fonts (shown with a similar font)");
                }

                spec = new FontSpec(FontSource.Graphic, "Arial", points);
                height = points * _dpi / 72m;
                width = data.Length * points * _dpi / 72m * 0.6m;
            }

            // Width and height are in dots and are rounded up before _b.Mm converts them. The
            // width is kept at least one dot so empty data still has a size.
            var text = new TextObject
            {
                Value = data,
                Font = spec,
                WidthMm = _b.Mm(Ceiling(Max(1m, width))),
                HeightMm = _b.Mm(Ceiling(height)),
                Alignment = _justify,
            };
            // The fraction of the width by which the anchor point is moved back: 0 for left, half
            // for center and all of it for right.
            var anchor = _justify switch { TextAlignment.Center => 0.5m, TextAlignment.Right => 1, _ => 0 };
            // The callback runs at placement time and reads obj.WidthMm there, not the width
            // computed above.
            _b.AddDeferred(text, obj =>
            {
                // The shift follows the rotated baseline. A 40 mm center-aligned text at 0° moves
                // x back by 20; at 90° cosine is 0 and y grows by 20 instead.
                var theta = (double)degrees * Math.PI / 180;
                var along = obj.WidthMm * anchor;
                PlaceAboutLowerLeft(obj,
                    x - along * (decimal)Math.Cos(theta),
                    y + along * (decimal)Math.Sin(theta), degrees);
            });
        }

        // Linear barcodes. An upper-case id prints the human-readable text, a lower-case one
        // does not; a zero size field takes the default height.
        private void Barcode(char id, char c, char d, string eee, string data, decimal x, decimal y, decimal degrees)
        {
            // The id is matched without regard to case; its case only decides whether
            // human-readable text is shown.
            var symbology = char.ToUpperInvariant(id) switch
            {
                'A' => (Symbology?)Symbology.Code39,
                'F' => Symbology.Ean13,
                'B' => Symbology.UpcA,
                'C' => Symbology.UpcE,
                'G' => Symbology.Ean8,
                'E' => Symbology.Code128,
                'Q' => Symbology.Gs1_128,
                _ => null,
            };
            if (symbology is null)
            {
                _b.Skip($"barcode type {id} (not supported yet)");
                return;
            }

            // GS1-128 data gets a leading marker so AddLinear takes the GS1 path. Code 128 data
            // may gain markers from &G escapes.
            var value = symbology switch
            {
                Symbology.Code128 => Code128Data(data),
                Symbology.Gs1_128 => Gs1Marker + data,
                _ => data,
            };

            // The d field supplies the narrow bar width and the size field supplies the height.
            AddLinear(id.ToString(), symbology.Value, char.IsUpper(id), value, d, eee, x, y, degrees);
        }

        private void AddLinear(string id, Symbology symbology, bool readable, string value,
            char narrow, string eee, decimal x, decimal y, decimal degrees)
        {
            // The module is the narrow-bar multiplier in dots, or DefaultModule when the field is
            // not a multiplier character, times the D width. Narrow '3' at 203 dpi with D1 gives 3
            // dots.
            var bar = new BarcodeObject
            {
                Symbology = symbology,
                ModuleWidthMm = _b.Mm((decimal)(Multiplier(narrow, DefaultModule()) * _dotWidth)),
                ShowHumanReadable = readable,
            };
            try
            {
                // A leading marker switches to GS1-128 whatever symbology was passed, so Code 128
                // data that begins with &G becomes GS1-128.
                if (value.StartsWith(Gs1Marker))
                {
                    bar.Symbology = Symbology.Gs1_128;
                    try
                    {
                        // If FromRaw throws BarcodeDataException, the barcode falls back to Code
                        // 128 with every marker removed.
                        bar.Value = Gs1.FromRaw(value);
                    }
                    catch (BarcodeDataException)
                    {
                        _b.Note("Barcode " + id + ": the data is not valid GS1 data, so it was imported as Code 128.");
                        bar.Symbology = Symbology.Code128;
                        bar.Value = value.Replace(Gs1Marker.ToString(), "");
                    }
                }
                else
                {
                    bar.Value = value.Replace(Gs1Marker.ToString(), "");
                }
                // Encoding here validates the data; a BarcodeDataException from it adds a Note and
                // leaves the barcode out.
                BarcodeEncoder.Encode(bar, bar.Value);
            }
            catch (BarcodeDataException ex)
            {
                _b.Note("Barcode " + id + " skipped: " + ex.Message);
                return;
            }

            // A positive numeric size field is a length in the current units. "000" or a
            // non-numeric field uses the default, e.g. W1I and W1J get 0.4 in = 10.16 mm.
            var height = Number(eee) is { } h and > 0 ? Units(h) : DefaultHeightInches(id) * 25.4m;
            // the overall height is the bars plus the text band; the field is the bar height
            bar.HeightMm = _b.LinearBarcodeHeight(bar, (int)Round(height * _dpi / 25.4m));
            // Linear barcodes are placed at the record point with no alignment shift, unlike text.
            _b.AddDeferred(bar, obj => PlaceAboutLowerLeft(obj, x, y, degrees));
        }

        // Code 128 data: an optional code-set selector (A, B or C) at the start, and &A-&G
        // escapes; &G is FNC1, &A/&B/&C are function codes that are dropped.
        private string Code128Data(string data)
        {
            // The Length > 1 test keeps a single "A", "B" or "C" as data.
            if (data.Length > 1 && data[0] is 'A' or 'B' or 'C')
            {
                // the code set is chosen by the encoder, so the selector is dropped
                data = data[1..];
            }
            var sb = new System.Text.StringBuilder();
            for (var j = 0; j < data.Length; j++)
            {
                // "&" followed by A–G consumes both characters. &G becomes the marker, &A–&C are
                // dropped with a Skip note, and &D–&F are dropped silently. "&" before any other
                // character, or at the end, is kept. For example, "&G0112" becomes marker +
                // "0112".
                if (data[j] == '&' && j + 1 < data.Length && data[j + 1] is >= 'A' and <= 'G')
                {
                    if (data[j + 1] == 'G')
                    {
                        sb.Append(Gs1Marker);
                    }
                    else if (data[j + 1] is 'A' or 'B' or 'C')
                    {
                        _b.Skip("Code 128 function codes FNC2–4 and SHIFT");
                    }

                    // Steps past the escape letter so it is not copied.
                    j++;
                    continue;
                }

                sb.Append(data[j]);
            }

            return sb.ToString();
        }

        private void TwoDimensionalOrExtended(string id, char c, char d, string data, decimal x, decimal y, decimal degrees)
        {
            // Ids are compared by case. W1I and W1J pass "000" so the default height applies.
            switch (id)
            {
                case "W1I":
                    AddLinear(id, Symbology.Gs1_128, true, Gs1Marker + Code128Data(data), d, "000", x, y, degrees);
                    return;
                case "W1J":
                    AddLinear(id, Symbology.Code128, true, Code128Data(data), d, "000", x, y, degrees);
                    return;
                case "W1c" or "W1C":
                    DataMatrix(id, c, data, x, y, degrees);
                    return;
                case "W1d" or "W1D":
                    Qr(id, c, data, x, y, degrees);
                    return;
            }

            _b.Skip("barcode type " + id + " (not supported yet)");
        }

        private void DataMatrix(string id, char c, string data, decimal x, decimal y, decimal degrees)
        {
            // The upper-case form carries a five-character prefix before the parameters; data
            // shorter than that becomes empty and is then skipped.
            if (id == "W1C")
            {
                data = data.Length >= 5 ? data[5..] : ""; // five-digit prefix
            }

            // At least the ten parameter characters must be present; the symbol value starts after
            // them.
            if (data.Length < 10)
            {
                _b.Skip("malformed DataMatrix");
                return;
            }

            // Any level other than "200" is still encoded as ECC 200, with a Skip note.
            if (data[..3] != "200")
            {
                _b.Skip("DataMatrix ECC 000–140 (imported as ECC 200)");
            }
            // the first ten characters are the symbol parameters, starting with the ECC level

            var bar = new BarcodeObject
            {
                Symbology = Symbology.DataMatrix,
                Value = data[10..],
                ModuleWidthMm = _b.Mm((decimal)(Multiplier(c, DefaultModule()) * _dotWidth)),
            };
            // DataMatrix gets no explicit height; its size comes from the module width set from c.
            _b.AddDeferred(bar, obj => PlaceAboutLowerLeft(obj, x, y, degrees));
        }

        private void Qr(string id, char c, string data, decimal x, decimal y, decimal degrees)
        {
            // Lower-case W1d, or W1D data without a matching header, keeps level M and uses the
            // whole data.
            var ecc = QrErrorCorrection.M;
            if (id == "W1D" && QrManual().Match(data) is { Success: true } qrManual)
            {
                ecc = qrManual.Groups["ecc"].Value switch
                {
                    "H" => QrErrorCorrection.H,
                    "Q" => QrErrorCorrection.Q,
                    "L" => QrErrorCorrection.L,
                    _ => QrErrorCorrection.M,
                };
                // The match includes the header's trailing comma.
                data = data[qrManual.Length..]; // drop the matched header
                // "B0005hello,N123" splits into "B0005hello" and "N123" and becomes "hello123".
                if (qrManual.Groups["mode"].Value is "M" or "m")
                {
                    // manual mode: each comma-separated segment starts with a mode character
                    // (N, A, K) or B with a four-digit byte count; both are dropped
                    data = string.Concat(QrSegment().Split(data)
                        .Select(s => s.Length >= 5 && s[0] == 'B' && s[1..5].All(char.IsAsciiDigit) ? s[5..]
                            : s.Length > 0 && s[0] is 'A' or 'K' or 'N' ? s[1..] : s));
                }
                // The lower-case modes are reported, but the data is used as written.
                if (qrManual.Groups["mode"].Value is "a" or "m")
                {
                    _b.Skip("hex-ASCII QR data (imported as typed)");
                }
            }

            var bar = new BarcodeObject
            {
                Symbology = Symbology.QrCode,
                Value = data,
                QrErrorCorrection = ecc,
                ModuleWidthMm = _b.Mm((decimal)(Multiplier(c, DefaultModule()) * _dotWidth)),
            };
            _b.AddDeferred(bar, obj => PlaceAboutLowerLeft(obj, x, y, degrees));
        }

        // Graphics records: row and column, then the graphic's own fields.
        private void Graphic(string line)
        {
            // The layout is fixed: row at 7–10, column at 11–14 and the graphic spec from 15.
            // Sixteen characters guarantee a type letter.
            if (line.Length < 16)
            {
                _b.Skip("malformed graphic '" + Short(line) + "'");
                return;
            }

            // Unlike text records, an unreadable row or column becomes 0 instead of skipping the
            // graphic.
            var row = Number(line.Substring(7, 4)) ?? 0;
            var column = Number(line.Substring(11, 4)) ?? 0;
            var spec = line.Substring(15);
            // Returns null when spec is too short or the field is not digits; callers treat that
            // as 0.
            int? Field(int start, int length) => spec.Length < start + length ? null : Number(spec.Substring(start, length));
            var x = Units(column) + _columnOffsetMm;
            var yTop = Units(row) + _rowOffsetMm;
            // Graphics are added unrotated; the record's rotation digit is not read here.
            switch (spec[0])
            {
                case 'L' or 'l': // l[4-digit-length][4-digit-height]; L[3][3]
                    {
                        var digits = spec[0] == 'L' ? 3 : 4;
                        var len = Units(Field(1, digits) ?? 0);
                        var height = Units(Field(1 + digits, digits) ?? 0);
                        // A height of 1 mm or less, not greater than the length, gives a
                        // horizontal line. A narrow length gives a vertical line; anything else
                        // gives a filled rectangle.
                        if (height <= len && height <= 1m)
                        {
                            // Y is the negated bottom edge, yTop plus the height, because the
                            // builder's origin is at the bottom.
                            _b.AddUnrotated(new LineObject { X = x, Y = -(yTop + height), WidthMm = len, HeightMm = 0, StrokeMm = height });
                        }
                        else if (len < height && len <= 1m)
                        {
                            _b.AddUnrotated(new LineObject { X = x, Y = -(yTop + height), WidthMm = 0, HeightMm = height, StrokeMm = len });
                        }
                        else
                        {
                            _b.AddUnrotated(new ShapeObject { X = x, Y = -(yTop + height), WidthMm = len, HeightMm = height, Filled = true, StrokeMm = _b.Mm(1) });
                        }

                        return;
                    }
                case 'B' or 'b':
                    // B uses three-digit fields and b four: width, height, then two line
                    // thicknesses, of which the larger is used.
                    var b = spec[0] == 'B' ? 3 : 4;
                    var width = Units(Field(1, b) ?? 0);
                    var boxHeight = Units(Field(1 + b, b) ?? 0);
                    var lineThickness = Max(Units(Field(1 + 2 * b, b) ?? 0), Units(Field(1 + 3 * b, b) ?? 0));
                    // The box is filled when its borders would meet: a 10 × 4 mm box with 2 mm
                    // lines gives 4 ≥ 4, so it is filled. The stroke is at least one dot.
                    _b.AddUnrotated(new ShapeObject { X = x, Y = -(yTop + boxHeight), WidthMm = width, HeightMm = boxHeight, StrokeMm = Max(lineThickness, _b.Mm(1)), Filled = lineThickness * 2 >= Min(width, boxHeight) });
                    return;
                case 'C':
                    // The row and column are the circle's center. The bounding box reaches one
                    // radius left of the column and one radius below the row, and the stroke is
                    // two dots.
                    var radius = Units(Field(8, 4) ?? 0); // radius at offset 8
                    _b.AddUnrotated(new ShapeObject { Kind = ShapeKind.Ellipse, X = x - radius, Y = -(yTop + radius), WidthMm = 2 * radius, HeightMm = 2 * radius, StrokeMm = _b.Mm(2) });
                    return;
                case 'P':
                    _b.Skip("polygons");
                    return;
                default:
                    _b.Skip("unknown graphic '" + Short(line) + "'");
                    return;
            }
        }

        /// <summary>
        /// Records measure y downward from the top, so it is negated for the bottom-origin builder.
        /// </summary>
        private static void PlaceAboutLowerLeft(LabelObject obj, decimal x, decimal y, decimal degrees) =>
            ImportBuilder.PlaceAboutLowerLeft(obj, x, -y, degrees);

        private decimal Units(decimal value)
        {
            // Metric values are tenths of a millimetre; English values are hundredths of an inch,
            // rounded to 3 decimals, e.g. 125 → 31.75 mm.
            return _metric ? value / 10m : Round(value * 0.254m, 3);
        }

        /// <summary>
        /// Uses the same dpi thresholds as the font table.
        /// </summary>
        private int DefaultModule() => _dpi >= 600 ? 6 : _dpi >= 300 ? 4 : 2; // narrow bar in dots when none is given

        /// <summary>
        /// Lower-case ids are matched too, so 'b' for UPC-A without readable text also gets 0.8 in
        /// = 20.32 mm.
        /// </summary>
        private static decimal DefaultHeightInches(string id) => id.ToUpperInvariant() switch
        {
            "B" or "C" or "F" or "G" => .8m, // UPC and EAN default to 0.8 in
            "Q" => 1.4m, // GS1-128 defaults to 1.4 in
            _ => .4m,
        };

        // A multiplier field: 1-9, A-Z (10-35) or a-z (36-61); anything else takes the fallback.
        private static int Multiplier(char c, int fallback = 1) => c switch
        {
            >= '1' and <= '9' => c - '0',
            >= 'A' and <= 'Z' => c - 'A' + 10,
            >= 'a' and <= 'z' => c - 'a' + 36,
            _ => fallback,
        };

        /// <summary>
        /// Inserted into data strings. It is stripped before encoding except when Gs1.FromRaw
        /// accepts the data.
        /// </summary>
        private const char Gs1Marker = 'ñ'; // stands for FNC1

        /// <summary>
        /// NumberStyles.None accepts only digits after trimming, so signs, separators, empty text
        /// and overflowing values all give null.
        /// </summary>
        private static int? Number(string s) => int.TryParse(s.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;
        /// <summary>
        /// Keeps Skip messages short by cutting lines to 20 characters plus an ellipsis.
        /// </summary>
        private static string Short(string s) => s.Length > 20 ? s[..20] + "…" : s;
    }
}
