namespace Welvaria.Core.Barcodes;

/// <summary>Code 39: nine elements per character (five bars and four spaces, three of them wide), separated by narrow spaces. The human-readable text shows the message between the '*' delimiters.</summary>
public static class Code39
{
    private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";
    private const string StartStop = "010010100";

    /// <summary>
    /// Patterns[i] encodes Alphabet[i], so the two tables must keep the same order and length.
    /// </summary>
    private static readonly string[] Patterns =
    [
        "000110100", "100100001", "001100001", "101100000", "000110001", "100110000", "001110000", "000100101", "100100100", "001100100",
        "100001001", "001001001", "101001000", "000011001", "100011000", "001011000", "000001101", "100001100", "001001100", "000011100",
        "100000011", "001000011", "101000010", "000010011", "100010010", "001010010", "000000111", "100000110", "001000110", "000010110",
        "110000001", "011000001", "111000000", "010010001", "110010000", "011010000", "010000101", "110000100", "011000100", "010101000",
        "010100010", "010001010", "000101010"
    ];

    /// <summary>Every character pattern, followed by the start/stop pattern.</summary>
    internal static IReadOnlyList<string> AllPatterns => [.. Patterns, StartStop];

    public static LinearSymbol Encode(string value)
    {
        var t = value.Trim().ToUpperInvariant();
        if (t.Length == 0)
            throw new BarcodeDataException("Code 39 needs at least one character.");

        // '\0' stands for "no bad character"; otherwise this is the first character outside
        // Alphabet.
        var bad = t.FirstOrDefault(c => !Alphabet.Contains(c), '\0');
        if (bad != '\0')
            throw new BarcodeDataException($"Code 39 cannot encode '{bad}'; it supports A–Z, 0–9, space and - . $ / + %.");

        var modules = new List<bool>();
        void Add(string pattern)
        {
            // The gap goes before every pattern but the first, so the symbol starts and ends with
            // a bar.
            if (modules.Count > 0) modules.Add(false); // inter-character space
            // Even positions are bars and odd ones spaces; a '1' element is three modules wide, a
            // '0' one. With three wide elements a character is 15 modules, so n characters give
            // 16(n + 2) − 1 modules, e.g. 47 for "A".
            for (var i = 0; i < 9; i++)
                modules.AddRange(Enumerable.Repeat(i % 2 == 0, pattern[i] == '1' ? BarcodeEncoder.Code39WideRatio : 1));
        }

        // '*' is the start/stop character; the display text shows it around the message.
        Add(StartStop);
        foreach (var c in t) Add(Patterns[Alphabet.IndexOf(c)]);
        Add(StartStop);

        // Data holds the message without the '*' delimiters.
        return new LinearSymbol(modules, $"*{t}*", t, []);
    }
}
