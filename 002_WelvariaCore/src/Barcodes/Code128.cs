namespace Welvaria.Core.Barcodes;

/// <summary>
/// A Code 128 symbol: the codewords from the start code to the stop code, and the bars and spaces
/// they draw (quiet zones not included).
/// </summary>
public sealed record Code128Symbol(IReadOnlyList<int> Codewords, IReadOnlyList<bool> Modules);

/// <summary>
/// Code 128: each codeword is eleven modules of three bars and three spaces, the stop code
/// thirteen. Set A holds ASCII 0–95, set B ASCII 32–127 and set C the digit pairs 00–99; digit runs
/// go to set C so the symbol stays short. 'ñ' in the value stands for FNC1, as in GS1-128 data.
/// </summary>
public static class Code128
{
    /// <summary>The character that stands for FNC1 (see <see cref="Gs1.ToCode128Data"/>).</summary>
    private const char Fnc1Char = MatrixEncoder.PrinterFnc1;

    private const int CodeC = 99, CodeB = 100, CodeA = 101, Fnc1 = 102, StartA = 103, Stop = 106;

    /// <summary>
    /// Bar and space widths of codewords 0–106, six digits each (the stop code has seven); from
    /// the symbology's character table.
    /// </summary>
    private static readonly string[] Widths =
    ("212222 222122 222221 121223 121322 131222 122213 122312 132212 221213 " +
     "221312 231212 112232 122132 122231 113222 123122 123221 223211 221132 " +
     "221231 213212 223112 312131 311222 321122 321221 312212 322112 322211 " +
     "212123 212321 232121 111323 131123 131321 112313 132113 132311 211313 " +
     "231113 231311 112133 112331 132131 113123 113321 133121 313121 211331 " +
     "231131 213113 213311 213131 311123 311321 331121 312113 312311 332111 " +
     "314111 221411 431111 111224 111422 121124 121421 141122 141221 112214 " +
     "112412 122114 122411 142112 142211 241211 221114 413111 241112 134111 " +
     "111242 121142 121241 114212 124112 124211 411212 421112 421211 212141 " +
     "214121 412121 111143 111341 131141 114113 114311 411113 411311 113141 " +
     "114131 311141 411131 211412 211214 211232 2331112").Split(' ');

    /// <summary>
    /// Codewords and modules for <paramref name="value"/>. Throws <see cref="BarcodeDataException"/>
    /// for an empty value or a character outside ASCII other than the FNC1 'ñ'.
    /// </summary>
    public static Code128Symbol Encode(string value)
    {
        if (value.Length == 0)
            throw new BarcodeDataException("Code 128 needs at least one character.");
        var bad = value.FirstOrDefault(c => c > 127 && c != Fnc1Char, '\0');
        if (bad != '\0')
            throw new BarcodeDataException($"Code 128 cannot encode '{bad}'; it carries ASCII characters only.");

        // Digits in a row from position i (FNC1 ends a run).
        int Digits(int i)
        {
            var n = 0;
            while (i + n < value.Length && char.IsAsciiDigit(value[i + n])) n++;
            return n;
        }
        // Set A when a control character comes before any lower-case one, else set B.
        char AOrB(int i)
        {
            for (; i < value.Length; i++)
            {
                if (value[i] < 32) return 'A';
                if (value[i] is >= '`' and <= (char)127) return 'B';
            }
            return 'B';
        }

        // A leading FNC1 is looked past: the digits after it decide whether to start in set C.
        var first = value[0] == Fnc1Char ? 1 : 0;
        var lead = Digits(first);
        var set = lead >= 4 || (lead == 2 && first + lead == value.Length) ? 'C' : AOrB(0);
        var words = new List<int> { StartA + (set - 'A') };
        for (var i = 0; i < value.Length;)
        {
            var c = value[i];
            if (c == Fnc1Char)
            {
                words.Add(Fnc1);
                i++;
                continue;
            }
            if (set == 'C')
            {
                if (Digits(i) >= 2)
                {
                    words.Add((c - '0') * 10 + value[i + 1] - '0');
                    i += 2;
                    continue;
                }
                set = AOrB(i);
                words.Add(set == 'A' ? CodeA : CodeB);
            }
            // Four or more digits in an even run go to set C; an odd run leaves its first digit here.
            var run = Digits(i);
            if (run >= 4 && run % 2 == 0)
            {
                set = 'C';
                words.Add(CodeC);
                continue;
            }
            if (set == 'A' ? c >= '`' : c < ' ')
            {
                set = set == 'A' ? 'B' : 'A';
                words.Add(set == 'A' ? CodeA : CodeB);
            }
            // Set A puts the control characters 0–31 after the printable ones at 64–95.
            words.Add(c < ' ' ? c + 64 : c - 32);
            i++;
        }

        // The check character: the start code plus each codeword times its position, modulo 103.
        var sum = words[0];
        for (var i = 1; i < words.Count; i++) sum += words[i] * i;
        words.Add(sum % 103);
        words.Add(Stop);

        // Widths alternate bar, space, bar…, starting with a bar.
        var modules = new List<bool>();
        foreach (var word in words)
            for (var e = 0; e < Widths[word].Length; e++)
                modules.AddRange(Enumerable.Repeat(e % 2 == 0, Widths[word][e] - '0'));
        return new Code128Symbol(words, modules);
    }
}
