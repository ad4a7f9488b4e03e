/*
 * Converts EZPL label text into welvaria's label document model. Import creates a Session that
 * splits the input into lines, reads printer settings before the first ^L line, then sends each
 * body line to a per-command handler until a line holding only E. Handlers read comma-separated
 * fields through Int and Dec, which return null for missing or unparsable fields so that defaults
 * apply. They then add text, barcode, line and shape objects at the dot position plus the left
 * margin. Vnn definitions are stored in a dictionary that later ^Vnn references read, so a
 * definition must come before its use, and QR and Data Matrix handlers return the last data line
 * they consumed so the body loop resumes after it.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Welvaria.Core.Barcodes;
using Welvaria.Core.Labels;

namespace Welvaria.Core.Import;

/// <summary>
/// Import of EZPL label code. EZPL addresses dots, so every position and size is converted
/// into millimetres at the printer's resolution. The formatting body runs from the
/// start-of-label command (^L) to the end-of-label command (E); the lines before it are
/// printer settings. Commands without an equivalent in welvaria's model are reported rather
/// than approximated.
/// </summary>
public static class EzplImporter
{
    /// <summary>Built-in bitmap fonts: height in points.</summary>
    private static readonly Dictionary<char, decimal> BitmapFontPoints = new()
    {
        ['A'] = 6m, ['B'] = 8m, ['C'] = 10m, ['D'] = 12m, ['E'] = 14m, ['F'] = 18m, ['G'] = 24m, ['H'] = 30m,
    };

    /// <summary>
    /// Each call gets a fresh Session, so variables, margin and label sizes never carry over
    /// between imports; dpi goes to the builder and is also used directly for text point sizes.
    /// </summary>
    public static ImportResult Import(string ezpl, int dpi, string name = "Imported label")
        => new Session(dpi, name).Run(ezpl);

    /// <summary>One conversion run; the builder, variables and label geometry.</summary>
    private sealed class Session(int dpi, string name)
    {
        private readonly ImportBuilder _b = new(dpi, name);
        /// <summary>
        /// Keyed by the definition's first field, e.g. "V00", which is also the key Data builds
        /// from a ^V00 reference; a repeated definition replaces the earlier text.
        /// </summary>
        private readonly Dictionary<string, string> _variables = [];
        /// <summary>
        /// Stays null unless a ^Q, ^QD or ^W setting parses; ^Q and ^W values are stored as
        /// written, and only ^QD is converted from dots.
        /// </summary>
        private decimal? _lengthMm;
        private decimal? _widthMm;
        /// <summary>
        /// Added to the x coordinate of every text, barcode, line and shape placed by this session.
        /// </summary>
        private int _leftMargin;

        public ImportResult Run(string ezpl)
        {
            // Turns CR LF and lone CR into LF, so splitting on LF gives one entry per line
            // whatever the line endings are.
            string[] lines = ezpl.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            int start = Array.FindIndex(lines, l => l.TrimStart().StartsWith("^L", StringComparison.Ordinal));
            // The E check covers the whole file, but the body loop below stops only at an E that
            // comes after start.
            if (start < 0 || !lines.Any(l => l.Trim() == "E"))
            {
                throw new FormatException("This is not EZPL: no ^L … E label format was found.");
            }

            // Counts every ^L line so the note can say how many label formats were passed over.
            int labels = lines.Count(l => l.TrimStart().StartsWith("^L", StringComparison.Ordinal));
            if (labels > 1)
            {
                _b.Note($"The file has {labels} labels; only the first was imported.");
            }

            // Setup commands (label size, margin, rotation) before the label format command.
            for (int i = 0; i < start; i++)
            {
                Setup(lines[i].Trim());
            }

            // The ^L line itself carries inverse, mirror and rotation flags, so it is handled
            // apart from both the settings and the body.
            ApplyLabelStart(lines[start].Trim());

            // The label format: output up to the end-of-format command E.
            for (int i = start + 1; i < lines.Length; i++)
            {
                // Only trailing whitespace is removed because Format dispatches on line[0]; a body
                // line with leading spaces would not match its command.
                string raw = lines[i].TrimEnd();
                if (raw.Trim() == "E")
                {
                    break;
                }

                if (raw.Length == 0)
                {
                    continue;
                }

                // Format returns the last line it consumed, so after a QR or Data Matrix block the
                // loop's i++ continues past the data lines. Without an E the loop runs to the end
                // of the file.
                i = Format(raw, lines, i);
            }

            // Passes the collected sizes, either of which may be null, together with the ^W and ^Q
            // command names.
            return _b.Finish(_widthMm, _lengthMm, "^W", "^Q");
        }

        /// <summary>Settings that can appear before the label format command.</summary>
        private void Setup(string line)
        {
            if (line.Length == 0)
            {
                return;
            }

            // Fields after a two-character command such as ^Q or ^W; a bare two-character line
            // gives an empty array, so Dec returns null.
            string[] args = Args(line, 2);

            // Must be tested before ^Q, which is its prefix. Args(line, 3) skips the three
            // characters ^QD, so ^QD812 parses 812 dots before conversion.
            if (line.StartsWith("^QD", StringComparison.Ordinal)) // label length in dots
            {
                _lengthMm = Dec(Args(line, 3), 0) is { } dots ? _b.Mm(dots) : null;
            }
            else if (line.StartsWith("^Q", StringComparison.Ordinal))
            {
                // The first field is stored unconverted as millimetres; for ^Q50,3 the length is
                // 50 and the second field is ignored.
                _lengthMm = Dec(args, 0);
            }
            else if (line.StartsWith("^W", StringComparison.Ordinal))
            {
                _widthMm = Dec(args, 0);
            }
            else if (line.StartsWith("^R", StringComparison.Ordinal)) // left side margin, in dots
            {
                // The cast truncates a decimal margin, e.g. 12.7 becomes 12 dots; an unparsable
                // value gives 0.
                _leftMargin = (int)(Dec(args, 0) ?? 0m);
            }
            else if (line.StartsWith("^XSET,ROTATION", StringComparison.Ordinal)) // whole-label rotation
            {
                // "^XSET,ROTATION" is 14 characters, so skipping 15 also drops the comma:
                // ^XSET,ROTATION,2 yields ["2"].
                Rotation(Args(line, 15));
            }
            else if (line.StartsWith("^XSET,UNICODE", StringComparison.Ordinal)
                     || line.StartsWith("^XSET,CODEPAGE", StringComparison.Ordinal))
            {
                // Encodings: there is nothing to import.
            }
            else if (line.StartsWith('~') && line.Length > 1
                     && line[1] is 'E' or 'G' or 'I') // in-file image commands
            {
                // Checked before the font-download and general ~ branches, which would otherwise
                // also match these lines.
                _b.Skip("embedded graphics");
            }
            else if (line.StartsWith("~H,TTF", StringComparison.Ordinal)
                     || line.StartsWith("~J", StringComparison.Ordinal)
                     || (line.StartsWith('~') && line.Length > 1 && line[1] is 'C' or 'F' or 'c' or 'f'))
            {
                _b.Skip("font downloads");
            }
            else if (line.StartsWith("^F", StringComparison.Ordinal) || line.StartsWith("^K", StringComparison.Ordinal))
            {
                // Store Format / Retrieve Format: the diagram cannot represent stored formats.
                _b.Skip("stored label formats (^F/^K)");
            }
            else if (line.StartsWith('^') || line.StartsWith('~'))
            {
                // Reached only by ^ or ~ lines that no branch above matched, so the specific
                // checks must stay before it.
                _b.Skip("printer settings");
            }
            else
            {
                // Short keeps the report to the first 24 characters of the line.
                _b.Skip($"unknown line '{Short(line)}'");
            }
        }

        /// <summary>The ^L line: inverse (I) and mirror (M) flags and whole-label rotation (R).</summary>
        private void ApplyLabelStart(string line)
        {
            // rest is everything after ^L; for ^LIR2 it is "IR2", so inverse is reported and
            // rotation 2 is applied.
            string rest = line[2..];
            if (rest.Contains('I'))
            {
                _b.Skip("inverse printing (^LI)");
            }

            if (rest.Contains('M'))
            {
                _b.Skip("mirror printing (^LM)");
            }

            int r = rest.IndexOf('R');
            if (r >= 0 && r + 1 < rest.Length)
            {
                // The whole remainder after R must parse as a number, so R2 gives a rotation while
                // R2 followed by other letters gives none.
                Rotation([rest[(r + 1)..]]);
            }
        }

        /// <summary>
        /// Only the first value is read: 2 sets a 180° setup orientation, 1 and 3 are reported, and
        /// 0, any other number or an unparsable value leaves the orientation as it is.
        /// </summary>
        private void Rotation(string[] p)
        {
            if (Dec(p, 0) is { } turns)
            {
                if (turns == 1)
                {
                    _b.Skip("whole-label rotation by 90°/270°");
                }
                else if (turns == 2)
                {
                    _b.Doc.Setup.Orientation = PrintOrientation.Rotated180;
                }
                else if (turns == 3)
                {
                    _b.Skip("whole-label rotation by 90°/270°");
                }
            }
        }

        /// <summary>Returns the last consumed line (multi-line fields advance the index).</summary>
        private int Format(string line, string[] lines, int index)
        {
            // Dispatch is on the first character, with when-guards separating commands that share
            // it; case order matters, e.g. AT must match before plain A.
            char command = line[0];
            switch (command)
            {
                // A n|Tn … text — fonts, sizes and rotations.
                case 'A' when line.Length > 1 && line[1] == 'T':
                    TrueTypeText(line);
                    return index;
                case 'A':
                    BitmapText(line);
                    return index;

                // Bxy,t,n,w,h,r,human,data … barcode.
                case 'B':
                    Barcode(line);
                    return index;

                // W… QR code; XRB… Data Matrix.
                case 'W':
                    // QR and Data Matrix read their data from the following lines, so they return
                    // the index of their last data line rather than index.
                    return Qr(line, lines, index);
                case 'X' when line.StartsWith("XRB", StringComparison.Ordinal):
                    return DataMatrix(line, lines, index);

                // Le/Lo line boxes (XOR boxes are imported as normal black lines); Ls diagonal lines.
                case 'L' when line.Length > 1 && line[1] is 'e' or 'o':
                    LineBox(line);
                    return index;
                case 'L' when line.Length > 1 && line[1] == 's':
                    Diagonal(line);
                    return index;

                // Rx,y,w,h,b,t rectangle.
                case 'R':
                    Rectangle(line);
                    return index;

                // Vn[,direction[,text]] variable definition.
                case 'V' when line.Length > 2 && char.IsAsciiDigit(line[1]):
                    Variable(line);
                    return index;

                // V# calculations, Vt / Vx with downloaded fonts.
                case 'V' when line.StartsWith("V#", StringComparison.Ordinal):
                    _b.Skip("variable calculations (V#…)");
                    return index;
                // Catches any V followed by a letter, because V followed by a digit was already
                // taken by the definition case when the line is long enough.
                case 'V' when line.StartsWith("Vt", StringComparison.Ordinal) || char.IsAsciiLetter(line.ElementAtOrDefault(1)):
                    _b.Skip("text with downloaded fonts (Vt)");
                    return index;

                // D and T lines are ignored; C serial numbers are noted.
                case 'D' or 'T' when line.Length > 1 && !char.IsAsciiDigit(line[1]):
                    // D and T lines are dropped without a report; a D or T followed by a digit
                    // falls through to the unknown-command report.
                    return index;
                case 'C' when line.Length > 1 && char.IsAsciiDigit(line[1]):
                    _b.Skip("serial numbers (Cx)");
                    return index;

                // Embedded graphics.
                case 'G' or 'Q' or 'Y':
                    _b.Skip("embedded graphics");
                    return index;

                // Other 2D barcode commands.
                case 'M' or 'P' or 'Z':
                    _b.Skip($"2D barcode type '{line[..Math.Min(2, line.Length)]}' (not supported yet)");
                    return index;
                case 'H':
                    _b.Skip("tables (H)");
                    return index;
            }

            _b.Skip($"unknown command '{Short(line)}'");
            return index;
        }

        private void BitmapText(string line)
        {
            // line[1] is the font letter and line[3..] skips command, font and separator, leaving
            // seven fields: x, y, width and height multipliers, an unread field, the
            // rotation/inverse style and the text.
            char font = line[1];
            string[] p = SplitData(line[3..], 7);
            if (p is null)
            {
                _b.Skip($"malformed text '{Short(line)}'");
                return;
            }

            int x = Int(p, 0) ?? 0, y = Int(p, 1) ?? 0;
            // Multipliers below 1 or missing are treated as 1, so sizes never collapse to zero.
            int widthMultiplier = Math.Max(1, Int(p, 2) ?? 1);
            int heightMultiplier = Math.Max(1, Int(p, 3) ?? 1);
            var (rotation, inverse) = RotationInverse(p[5]);
            if (inverse)
            {
                _b.Skip("inverse text");
            }

            if (!BitmapFontPoints.TryGetValue(font, out decimal points))
            {
                _b.Skip($"bitmap font '{font}' (shown with a similar size)");
                // An unknown font letter falls back to 12 points so the text still gets a size.
                points = 12m;
            }

            // Points become dots at this resolution: font D (12 pt) at 203 dpi with height
            // multiplier 2 gives 12 × 203 / 72 × 2 ≈ 67.67 dots, and the character width with
            // multiplier 1 is 33.83 × 0.6 = 20.3 dots.
            decimal heightDots = points * dpi / 72m * heightMultiplier;
            decimal charWidthDots = points * dpi / 72m * 0.6m * widthMultiplier;

            // The font size is points times the height multiplier, rounded to one decimal, so the
            // example above is given as 24.
            Text(p[6], x, y, rotation, heightDots, charWidthDots, new FontSpec(
                FontSource.PrinterResident, "0", Math.Round(points * heightMultiplier, 1), false, false));
        }

        private void TrueTypeText(string line)
        {
            // Nine fields: x, y, width, height, an unread field, the style, two unread fields,
            // then the text, which keeps any commas.
            string[] p = SplitData(line[3..], 9);
            if (p is null)
            {
                _b.Skip($"malformed text '{Short(line)}'");
                return;
            }

            int x = Int(p, 0) ?? 0, y = Int(p, 1) ?? 0;
            // Heights below 8 dots are raised to 8, and a missing height defaults to 24; a missing
            // or non-positive width falls back to the height.
            int height = Math.Max(8, Int(p, 3) ?? 24);
            int width = Int(p, 2) is { } w && w > 0 ? w : height;
            string style = p[5];
            // Only a leading digit sets the rotation; any other first character means no rotation.
            int rotation = style.Length > 0 && char.IsAsciiDigit(style[0]) ? style[0] - '0' : 0;
            // The point size is the dot height converted at dpi: height 48 at 300 dpi gives 48 ×
            // 72 / 300 = 11.52, stored as 11.5. The letters B and T in the style set FontSpec's
            // two flags.
            var font = new FontSpec(
                FontSource.Graphic, "Arial",
                Math.Round(height * 72m / dpi, 1), // em size at this dpi, expressed in points
                style.Contains('B'), style.Contains('T'));
            if (style.Contains('U'))
            {
                _b.Skip("underlined text");
            }

            // Each character is estimated at 0.6 of the width field, e.g. width 48 gives 28.8 dots
            // per character.
            Text(p[8], x, y, rotation, height, width * 0.6m, font);
        }

        private void Text(string data, int x, int y, int turns, decimal heightDots, decimal charWidthDots, FontSpec font)
        {
            // source is non-null only when the field was a ^Vnn reference.
            var (value, source) = Data(data);
            // Box size is rounded up in dots before conversion: "ABC" at 20.3 dots per character
            // gives ceil(60.9) = 61 dots; empty text still counts as one character.
            var text = new TextObject
            {
                Value = value,
                WidthMm = _b.Mm(Math.Ceiling(Math.Max(1, value.Length) * charWidthDots)),
                HeightMm = _b.Mm(Math.Ceiling(heightDots)),
                Font = font,
            };
            if (source is not null)
            {
                _b.Bind(text, source, value);
            }

            // Text positions get the left margin here; y is used as given.
            _b.Add(text, x + _leftMargin, y, turns);
        }

        private void Barcode(string line)
        {
            int comma = line.IndexOf(',');
            if (comma < 2)
            {
                _b.Skip($"malformed barcode '{Short(line)}'");
                return;
            }

            // For BQ2,… the type is "Q2"; comma < 2 rejects a line with no comma or no type
            // between B and the comma.
            string type = line[1..comma];
            // Eight fields: x, y, narrow width, an unread field, height, rotation, human-readable
            // mode and data.
            string[] p = SplitData(line[(comma + 1)..], 8);
            if (p is null)
            {
                _b.Skip($"malformed barcode '{Short(line)}'");
                return;
            }

            int x = Int(p, 0) ?? 0, y = Int(p, 1) ?? 0;
            // Missing narrow width defaults to 2 dots and missing height to 80 dots, each kept at
            // least 1.
            int narrow = Math.Max(1, Int(p, 2) ?? 2);
            int height = Math.Max(1, Int(p, 4) ?? 80);
            int turns = p[5].Length > 0 && char.IsAsciiDigit(p[5][0]) ? p[5][0] - '0' : 0;
            int human = Int(p, 6) ?? 0;
            var (data, source) = Data(p[7]);

            // Any type not listed maps to null and the barcode is reported and dropped.
            Symbology? symbology = type switch
            {
                "Q2" or "Q" => Symbology.Code128,
                "R" or "U" => Symbology.Gs1_128,
                "A2" or "A3" or "A4" or "A5" or "A6" or "A" => Symbology.Code39,
                "E" => Symbology.Ean13,
                "B" => Symbology.Ean8,
                "H" => Symbology.UpcA,
                "K" => Symbology.UpcE,
                _ => null,
            };
            if (symbology is null)
            {
                _b.Skip($"barcode type B{type} (not supported yet)");
                return;
            }

            var barcode = new BarcodeObject
            {
                Symbology = symbology.Value,
                ModuleWidthMm = _b.Mm(narrow),
                ShowHumanReadable = human != 0,
            };
            try
            {
                if (source is not null)
                {
                    // A variable-bound barcode takes the symbology's example value instead of the
                    // resolved text; the binding below keeps the source.
                    barcode.Value = BarcodeEncoder.ExampleValue(barcode.Symbology);
                }
                else
                {
                    (barcode.Symbology, barcode.Value) = type switch
                    {
                        "Q2" => Code128Subset(data),
                        "U" => (Symbology.Gs1_128, Gs1.FromRaw(data.Replace("&G", "\x1d"))),
                        "R" => (Symbology.Gs1_128, Ucc128(data)),
                        "A2" or "A4" or "A5" => (Symbology.Code39, CheckDigitNotAdded(data, "Code 39 check character")),
                        _ => (barcode.Symbology, data),
                    };
                }

                // A BarcodeDataException thrown anywhere in this try drops the whole barcode with
                // a note naming its type and dot position.
                BarcodeEncoder.Encode(barcode, barcode.Value); // validate: the module count scales the height
            }
            catch (BarcodeDataException ex)
            {
                _b.Note($"Barcode B{type} at {x},{y} skipped: {ex.Message}");
                return;
            }

            // Even modes 2 to 8 are reported because the human-readable text is imported below the
            // bars.
            if (human is 2 or 4 or 6 or 8)
            {
                _b.Skip("barcode text above the bars (shown below)");
            }

            // The height in dots goes to the builder together with the encoded barcode.
            barcode.HeightMm = _b.LinearBarcodeHeight(barcode, height);
            if (source is not null)
            {
                _b.Bind(barcode, source);
            }

            _b.Add(barcode, x + _leftMargin, y, turns);
        }

        /// <summary>
        /// Strips the starting character-set letter (A, B or C) from a Code 128 payload. A
        /// payload starting with &amp;G becomes GS1-128; other function codes are removed.
        /// </summary>
        private (Symbology Symbology, string Value) Code128Subset(string raw)
        {
            // Drops one leading A, B or C: "B&G0112345678901231" keeps "&G0112345678901231". Any
            // other first character is left in place.
            string body = raw.Length > 0 && raw[0] is 'A' or 'B' or 'C' ? raw[1..] : raw;
            if (Regex.IsMatch(body, "&[A-C]"))
            {
                _b.Skip("Code 128 function codes (FNC2, FNC3, SHIFT)");
            }

            if (body.StartsWith("&G", StringComparison.Ordinal))
            {
                // &A to &F are removed and &G becomes the GS character, so "&G01…" becomes GS
                // followed by "01…" before Gs1.FromRaw.
                return (Symbology.Gs1_128, Gs1.FromRaw(Regex.Replace(body, "&[A-F]", "").Replace("&G", "\x1d")));
            }

            // Plain Code 128 removes every &A to &G code, keeping only the data characters.
            return (Symbology.Code128, Regex.Replace(body, "&[A-G]", ""));
        }

        /// <summary>
        /// UCC/EAN-128 with or without a leading 00: the 00 is added back and the check digit
        /// is supplied if the AI 00 value has 17 digits.
        /// </summary>
        private static string Ucc128(string raw)
        {
            // "00" + 17 digits loses the prefix, gains a computed check digit to make 18, and gets
            // "00" back; 18 digits are kept as given.
            string sscc = raw.StartsWith("00", StringComparison.Ordinal) ? raw[2..] : raw;
            if (sscc.Length == 17)
            {
                sscc += Gs1.CheckDigit(sscc).ToString(CultureInfo.InvariantCulture);
            }

            return Gs1.FromRaw("00" + sscc);
        }

        /// <summary>
        /// Reports that the check character was not added and returns the data unchanged.
        /// </summary>
        private string CheckDigitNotAdded(string raw, string what)
        {
            _b.Skip($"{what} (not added by welvaria)");
            return raw;
        }

        private int Qr(string line, string[] lines, int index)
        {
            // Wx,y,mode,model,error,mask,cellwidth,datalength,rotation; data on the following line(s)
            string[] p = line[1..].Split(',');
            // All nine fields must be present; otherwise only this line is consumed.
            if (p.Length < 9)
            {
                _b.Skip($"malformed QR '{Short(line)}'");
                return index;
            }

            // The data length in the eighth field limits how much of the following lines is read;
            // 0 or missing reads only the next line.
            var (payload, last) = DataLines(lines, index, Int(p, 7) ?? 0);
            int model = Int(p, 3) ?? 2;
            // In mode 3, four leading digits of the payload are dropped before the value is used.
            if (Int(p, 2) == 3 && payload.Length >= 4 && payload[..4].All(char.IsAsciiDigit))
            {
                payload = payload[4..];
            }

            // Still returns last, so the Micro QR data lines are not read as commands.
            if (model == 3)
            {
                _b.Skip("Micro QR codes");
                return last;
            }

            var (value, source) = Data(payload);
            // Error correction comes from the first letter of the fifth field, upper-cased; a
            // missing or unknown letter gives M.
            var qr = new BarcodeObject
            {
                Symbology = Symbology.QrCode,
                Value = value,
                ModuleWidthMm = _b.Mm(Math.Max(1, Int(p, 6) ?? 2)),
                QrErrorCorrection = (p[4].Length > 0 ? char.ToUpperInvariant(p[4][0]) : 'M') switch
                {
                    'L' => QrErrorCorrection.L,
                    'Q' => QrErrorCorrection.Q,
                    'H' => QrErrorCorrection.H,
                    _ => QrErrorCorrection.M,
                },
            };
            if (source is not null)
            {
                _b.Bind(qr, source, value);
            }

            // Rotation is taken from the ninth field, defaulting to 0.
            _b.Add(qr, (Int(p, 0) ?? 0) + _leftMargin, Int(p, 1) ?? 0, Int(p, 8) ?? 0);
            return last;
        }

        private int DataMatrix(string line, string[] lines, int index)
        {
            // XRBx,y,cellwidth,symbolconfiguration,datalength; data on the following line(s)
            string[] p = line[3..].Split(',');
            // x, y, cell width, configuration and data length must all be present.
            if (p.Length < 5)
            {
                _b.Skip($"malformed Data Matrix '{Short(line)}'");
                return index;
            }

            var (payload, last) = DataLines(lines, index, Int(p, 4) ?? 0);
            string config = p[3].Trim();
            if (config.Contains('R'))
            {
                _b.Skip("rectangular Data Matrix (imported as square)");
            }

            // The GS test runs on the raw payload, before a ^Vnn reference is resolved.
            bool gs1 = payload.StartsWith('\x1d');
            var (value, source) = Data(payload);
            var dm = new BarcodeObject
            {
                Symbology = gs1 ? Symbology.Gs1DataMatrix : Symbology.DataMatrix,
                Value = gs1 ? Gs1.FromRaw(value) : value,
                ModuleWidthMm = _b.Mm(Math.Max(1, Int(p, 2) ?? 2)),
            };
            if (source is not null)
            {
                // Binds the value after GS1 conversion, not the raw payload.
                _b.Bind(dm, source, dm.Value);
            }

            // The configuration's leading digit is used as the rotation.
            int turns = config.Length > 0 && char.IsAsciiDigit(config[0]) ? config[0] - '0' : 0;
            _b.Add(dm, (Int(p, 0) ?? 0) + _leftMargin, Int(p, 1) ?? 0, turns);
            return last;
        }

        private void LineBox(string line)
        {
            if (line[1] == 'e')
            {
                _b.Skip("exclusive (XOR) lines (Le), drawn normally");
            }

            // line[3..] skips "Lo," or "Le,", leaving x1, y1, x2, y2 in dots.
            string[] p = line[3..].Split(',');
            int x1 = Int(p, 0) ?? 0, y1 = Int(p, 1) ?? 0, x2 = Int(p, 2) ?? 0, y2 = Int(p, 3) ?? 0;
            int x = Math.Min(x1, x2) + _leftMargin, y = Math.Min(y1, y2);
            // Corners may come in either order; a zero extent is raised to 1 dot.
            int width = Math.Max(1, Math.Abs(x2 - x1)), height = Math.Max(1, Math.Abs(y2 - y1));

            // A box at most 8 dots thick is a line along its longer side; anything thicker
            // becomes a filled shape.
            if (height <= width && height <= 8)
            {
                _b.AddUnrotated(new LineObject
                {
                    X = _b.Mm(x), Y = _b.Mm(y), WidthMm = _b.Mm(width), HeightMm = 0, StrokeMm = _b.Mm(height),
                });
            }
            else if (width < height && width <= 8)
            {
                _b.AddUnrotated(new LineObject
                {
                    X = _b.Mm(x), Y = _b.Mm(y), WidthMm = 0, HeightMm = _b.Mm(height), StrokeMm = _b.Mm(width),
                });
            }
            else
            {
                // Lo,0,0,100,50 is too thick for a line on both sides, so it becomes a filled 100
                // × 50 shape.
                _b.AddUnrotated(new ShapeObject
                {
                    X = _b.Mm(x), Y = _b.Mm(y), WidthMm = _b.Mm(width), HeightMm = _b.Mm(height),
                    Filled = true, StrokeMm = _b.Mm(1), // filled, exactly as drawn
                });
            }
        }

        private void Diagonal(string line)
        {
            string[] p = line[3..].Split(',');
            // Field order is x1, y1, thickness, x2, y2; the thickness is at least 1 dot.
            int x1 = Int(p, 0) ?? 0, y1 = Int(p, 1) ?? 0, thickness = Math.Max(1, Int(p, 2) ?? 1), x2 = Int(p, 3) ?? 0, y2 = Int(p, 4) ?? 0;
            // Width and height are signed offsets from the start point, so a line running up or
            // left gets negative values.
            _b.AddUnrotated(new LineObject
            {
                X = _b.Mm(x1 + _leftMargin), Y = _b.Mm(y1), WidthMm = _b.Mm(x2 - x1), HeightMm = _b.Mm(y2 - y1), StrokeMm = _b.Mm(thickness),
            });
        }

        private void Rectangle(string line)
        {
            string[] p = line[1..].Split(',');
            int x = Int(p, 0) ?? 0, y = Int(p, 1) ?? 0, x2 = Int(p, 2) ?? 0, y2 = Int(p, 3) ?? 0;
            int sideBorder = Math.Max(1, Int(p, 4) ?? 1), topBottomBorder = Math.Max(1, Int(p, 5) ?? 1);
            if (sideBorder != topBottomBorder)
            {
                _b.Skip("rectangles with different side and top/bottom borders (one border width used)");
            }

            // Corners may be given in either order; the top-left one is used.
            int left = Math.Min(x, x2) + _leftMargin, top = Math.Min(y, y2);
            int width = Math.Abs(x2 - x), height = Math.Abs(y2 - y);
            // With differing borders the thicker one is used for the whole outline.
            int border = Math.Max(sideBorder, topBottomBorder);
            // A 100 × 20 box with a 10-dot border has 10 × 2 ≥ 20, so it is stored as filled.
            _b.AddUnrotated(new ShapeObject
            {
                X = _b.Mm(left), Y = _b.Mm(top), WidthMm = _b.Mm(width), HeightMm = _b.Mm(height),
                StrokeMm = _b.Mm(border),
                Filled = border * 2 >= Math.Min(width, height), // a border thick enough to close the middle is a fill
            });
        }

        private void Variable(string line)
        {
            // For "V00,C,Hello" the name is "V00" and the text "Hello"; the second field is not
            // used.
            string[] p = line.Split(',');
            string name = p[0];
            // A missing or blank third field makes the variable's text its own name.
            string text = p.Length > 2 && p[2].Trim().Length > 0 ? p[2].Trim() : name;
            _variables[name] = text;
        }

        /// <summary>
        /// Resolves reusable data: "^Vnn" references become their defined variable text (or
        /// the variable name); other ^ references (dates, times, serial numbers, calculations)
        /// are kept as typed.
        /// </summary>
        private (string Value, string Source) Data(string data)
        {
            // Only exactly four characters of the form ^V plus two digits count as a reference,
            // e.g. "^V00"; "^V0" or "^V001" are kept as typed.
            if (data.Length == 4 && data.StartsWith("^V", StringComparison.Ordinal)
                && char.IsAsciiDigit(data[2]) && char.IsAsciiDigit(data[3]))
            {
                string name = "V" + data[2..];
                string value = _variables.GetValueOrDefault(name, name);
                // The resolved text is returned as both value and source; an undefined variable
                // resolves to its name.
                return (value, value);
            }

            if (data.Contains('^'))
            {
                _b.Skip("date, time, serial or variable references inside text (kept as typed)");
            }

            // Literal data has no source, so callers do not bind it.
            return (data, null);
        }

        /// <summary>
        /// A multi-line data field: <paramref name="length"/> characters of data from the
        /// following lines, joined with CR LF, stopping before the end command E.
        /// Returns the data and the index of its last line.
        /// </summary>
        private static (string Value, int Index) DataLines(string[] lines, int index, int length)
        {
            // With no next line or an E directly after the command, the field is empty and no line
            // is consumed.
            if (index + 1 >= lines.Length || lines[index + 1].Trim() == "E")
            {
                return ("", index);
            }

            string collected = lines[index + 1];
            int last = index + 1;
            // With length 10, lines "ABCDEF" and "GHIJ" join to "ABCDEF\r\nGHIJ" (12 characters),
            // so reading stops; the CR LF counts toward the length.
            while (length > 0 && collected.Length < length && last + 1 < lines.Length && lines[last + 1].Trim() != "E")
            {
                collected += "\r\n" + lines[++last];
            }

            // The example is cut to its first 10 characters, "ABCDEF\r\nGH", with last pointing at
            // the second data line.
            return (length > 0 && collected.Length > length ? collected[..length] : collected, last);
        }

        private static string[] SplitData(string text, int n)
        {
            // With fewer than n fields the result is null, which the text and barcode handlers
            // report as malformed.
            string[] p = text.Split(',', n); // the data is last and may contain commas
            return p.Length == n ? p : null;
        }

        /// <summary>Rotation (0–3 quarter turns) and the inverse-print flag (“I”) of a style field.</summary>
        private static (int Rotation, bool Inverse) RotationInverse(string value)
        {
            string v = value.Trim();
            // "2I" gives (2, true) and "5" gives 5 % 4 = 1; a field without a leading digit means
            // no rotation.
            return ((v.Length > 0 && char.IsAsciiDigit(v[0]) ? v[0] - '0' : 0) % 4, v.EndsWith('I'));
        }

        /// <summary>
        /// Returns the comma-separated fields after the first skip characters, or an empty array
        /// when nothing follows them.
        /// </summary>
        private static string[] Args(string line, int skip) => line.Length <= skip ? [] : line[skip..].Split(',');

        /// <summary>
        /// Out-of-range indexes and unparsable text give null so callers can apply their own
        /// defaults; parsing ignores surrounding spaces and the current culture.
        /// </summary>
        private static int? Int(string[] p, int index)
            => index < p.Length && int.TryParse(p[index].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : null;

        private static decimal? Dec(string[] p, int index)
            => index < p.Length && decimal.TryParse(p[index].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v) ? v : null;

        /// <summary>
        /// Keeps messages short: text over 24 characters is cut and marked with an ellipsis.
        /// </summary>
        private static string Short(string s) => s.Length <= 24 ? s : s[..24] + "…";
    }
}
