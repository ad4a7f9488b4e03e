using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Welvaria.Core.Barcodes;

/// <summary>One element of a GS1 element string, e.g. <c>01</c> → <c>09501101530003</c>.</summary>
public sealed record Gs1Element(string Ai, string Value);

/// <summary>
/// GS1 constraints (Application Identifiers) for GS1-128 / GS1 DataBar Expanded: each AI has a minimum length, a maximum
/// length and a data type. AIs are not self-delimiting, so the value is validated against its fixed length when there
/// is one, and otherwise against the minimum and maximum.
/// </summary>
public static partial class Gs1
{
    /// <summary>AIs whose total length (AI + value) is fixed, so no separator is needed after them.</summary>
    private static readonly HashSet<string> PredefinedLengthPrefixes =
        ["00", "01", "02", "03", "04", "11", "12", "13", "14", "15", "16", "17", "18", "19", "20",
         "31", "32", "33", "34", "35", "36", "41"];

    /// <summary>Constraints of one AI; a <see cref="Fixed"/> AI has a value of exactly one length.</summary>
    private sealed record AiRule(string Title, int MinLength, int MaxLength, Content Content, bool CheckDigit = false)
    {
        /// <summary>
        /// FromRaw reads a fixed AI by length alone; any other AI ends at a separator or at
        /// MaxLength.
        /// </summary>
        public bool Fixed => MinLength == MaxLength;
    }

    private static Dictionary<string, AiRule> BuildRules()
    {
        var rules = new Dictionary<string, AiRule>
        {
            ["00"] = new("SSCC", 18, 18, Content.Numeric, true),
            ["01"] = new("GTIN", 14, 14, Content.Numeric, true),
            ["02"] = new("CONTENT", 14, 14, Content.Numeric, true),
            ["10"] = new("BATCH/LOT", 1, 20, Content.Alphanumeric),
            ["11"] = new("PROD DATE", 6, 6, Content.Date),
            ["12"] = new("DUE DATE", 6, 6, Content.Date),
            ["13"] = new("PACK DATE", 6, 6, Content.Date),
            ["15"] = new("BEST BEFORE", 6, 6, Content.Date),
            ["16"] = new("SELL BY", 6, 6, Content.Date),
            ["17"] = new("USE BY / EXPIRY", 6, 6, Content.Date),
            ["20"] = new("VARIANT", 2, 2, Content.Numeric),
            ["21"] = new("SERIAL", 1, 20, Content.Alphanumeric),
            ["22"] = new("CPV", 1, 20, Content.Alphanumeric),
            ["240"] = new("ADDITIONAL ID", 1, 30, Content.Alphanumeric),
            ["241"] = new("CUST. PART No.", 1, 30, Content.Alphanumeric),
            ["250"] = new("SECONDARY SERIAL", 1, 30, Content.Alphanumeric),
            ["30"] = new("VAR. COUNT", 1, 8, Content.Numeric),
            ["37"] = new("COUNT", 1, 8, Content.Numeric),
            ["400"] = new("ORDER NUMBER", 1, 30, Content.Alphanumeric),
            ["401"] = new("GINC", 1, 30, Content.Alphanumeric),
            ["402"] = new("GSIN", 17, 17, Content.Numeric, true),
            ["403"] = new("ROUTE", 1, 30, Content.Alphanumeric),
            ["420"] = new("SHIP TO POST", 1, 20, Content.Alphanumeric),
            ["421"] = new("SHIP TO POST", 4, 12, Content.Alphanumeric),
            ["422"] = new("ORIGIN", 3, 3, Content.Numeric),
            ["7003"] = new("EXPIRY TIME", 10, 10, Content.Numeric),
            ["8004"] = new("GIAI", 1, 30, Content.Alphanumeric),
            ["8020"] = new("REF No.", 1, 25, Content.Alphanumeric),
            ["90"] = new("INTERNAL", 1, 30, Content.Alphanumeric),
        };

        // AIs 410–417 share one rule and need no separator because of the "41" prefix.
        for (var ai = 410; ai <= 417; ai++)
            rules[ai.ToString(CultureInfo.InvariantCulture)] = new("GLN", 13, 13, Content.Numeric, true);
        for (var ai = 91; ai <= 99; ai++)
            rules[ai.ToString(CultureInfo.InvariantCulture)] = new("INTERNAL", 1, 90, Content.Alphanumeric);

        // AI 310n–369n: logistic measures (fixed 6 digits), with the decimal place carried in "n".
        foreach (var family in new[] { 310, 311, 312, 313, 314, 315, 316, 320, 321, 322, 323, 324, 325, 326, 327, 328, 329, 330, 331, 332, 333, 334, 335, 336, 337, 340, 341, 342, 343, 344, 345, 346, 347, 348, 349, 350, 351, 352, 353, 354, 355, 356, 357, 360, 361, 362, 363, 364, 365, 366, 367, 368, 369 })
            for (var n = 0; n <= 5; n++)
                rules[$"{family}{n}"] = new("MEASURE", 6, 6, Content.Numeric);

        return rules;
    }

    /// <summary>GS1 mod-10 check digit of a run of digits (the check digit itself is not passed in).</summary>
    public static int CheckDigit(string digits)
    {
        // HasValidCheckDigit checks for digits itself, so it never reaches this throw.
        if (digits.Length == 0 || !digits.All(char.IsAsciiDigit))
            throw new BarcodeDataException("A GS1 check digit can only be calculated for digits.");

        var sum = 0;
        for (var i = 0; i < digits.Length; i++)
        {
            // Weights alternate 3, 1 from the right, e.g. 0950110153000 sums to 47, giving check
            // digit 3 (GTIN 09501101530003).
            var weight = (digits.Length - i) % 2 == 1 ? 3 : 1; // rightmost digit is weighted 3
            sum += (digits[i] - '0') * weight;
        }

        // The outer % 10 turns a sum that is already a multiple of 10 into 0 rather than 10.
        return (10 - sum % 10) % 10;
    }

    /// <summary>True when the last digit is the GS1 check digit of the rest (SSCC, GTIN, GSIN, GLN).</summary>
    public static bool HasValidCheckDigit(string digitsWithCheck) =>
        digitsWithCheck.Length >= 2
        && digitsWithCheck.All(char.IsAsciiDigit)
        && CheckDigit(digitsWithCheck[..^1]) == digitsWithCheck[^1] - '0';

    /// <summary>Parses <c>(01)09501101530003(10)ABC123</c> into elements, validating every AI against its constraints.</summary>
    public static IReadOnlyList<Gs1Element> Parse(string elementString)
    {
        var input = elementString.Trim();
        if (input.Length == 0)
            throw new BarcodeDataException("GS1-128 needs at least one element, e.g. (01)09501101530003.");
        // The regex skips text it cannot match, so stray input is caught by the round-trip check
        // below.
        if (!input.StartsWith('('))
            throw new BarcodeDataException("GS1-128 data must start with an AI in brackets, e.g. (01)09501101530003(10)LOT1.");

        var matches = ElementPattern().Matches(input);
        var elements = new List<Gs1Element>();
        foreach (Match match in matches)
        {
            var ai = match.Groups[1].Value;
            var value = match.Groups[2].Value;
            // Each element is validated as it is found, so a bad AI or value is reported before a
            // bracket error or a duplicate.
            Validate(ai, value);
            elements.Add(new Gs1Element(ai, value));
        }

        // Rebuilding the string catches whatever the regex skipped: text before or between
        // elements, unmatched brackets, or an AI with other than 2–4 digits.
        if (string.Concat(elements.Select(e => $"({e.Ai}){e.Value}")) != input)
            throw new BarcodeDataException("GS1-128 data is not in the form (AI)value(AI)value…; check the brackets.");
        // Duplicates are checked only after every element has passed validation.
        if (elements.Select(e => e.Ai).Distinct().Count() != elements.Count)
            throw new BarcodeDataException("Each AI may appear only once.");

        return elements;
    }

    /// <summary>GS1-128 data: the FNC1 start character, then each element with an FNC1 separator after every
    /// element whose AI does not have a fixed length.</summary>
    public static string ToCode128Data(IReadOnlyList<Gs1Element> elements)
    {
        // 'ñ' stands for FNC1 in the Code 128 data, e.g. (01)09501101530003(10)LOT1(21)7 gives
        // ñ010950110153000310LOT1ñ217.
        var data = new StringBuilder().Append(MatrixEncoder.PrinterFnc1); // FNC1 in first position
        for (var i = 0; i < elements.Count; i++)
        {
            data.Append(elements[i].Ai);
            data.Append(elements[i].Value);
            // The last element gets no separator; the end of the symbol closes it.
            if (i < elements.Count - 1 && NeedsSeparator(elements[i].Ai))
                data.Append(MatrixEncoder.PrinterFnc1); // separator after a variable-length AI
        }

        return data.ToString();
    }

    /// <summary>Renders raw GS1-128 data (leading FNC1 and variable-length separators) in the readable
    /// <c>(ai)value</c> form.</summary>
    public static string FromRaw(string raw)
    {
        // Both 'ñ' and GS (U+001D) are taken as separators.
        var data = raw.Replace(MatrixEncoder.PrinterFnc1, '\u001D').TrimStart('\u001D'); // leading FNC1 not displayed
        var readable = new StringBuilder();
        var position = 0;
        while (position < data.Length)
        {
            // An AI is 2 to 4 digits; recognise it by its prefix in the rule map.
            var ai = new[] { 2, 3, 4 }
                .Select(size => position + size <= data.Length ? data.Substring(position, size) : null)
                .FirstOrDefault(candidate => candidate is not null && Rules.ContainsKey(candidate));
            // Candidates are tried shortest first, so a two-digit AI in Rules hides any longer AI
            // that starts with it; the map must never hold both.
            if (ai is null)
                throw new BarcodeDataException($"Unknown GS1 Application Identifier at '{data[position..Math.Min(data.Length, position + 4)]}'.");

            var rule = Rules[ai];
            position += ai.Length;
            // Values are not validated here; a fixed AI cut short by the end of the data is shown
            // with what remains.
            var end = rule.Fixed
                ? Math.Min(data.Length, position + rule.MaxLength)
                : Math.Min(data.IndexOf('\u001D', position) < 0 ? data.Length : data.IndexOf('\u001D', position), position + rule.MaxLength);
            readable.Append('(').Append(ai).Append(')').Append(data, position, end - position);
            position = end;
            // A separator after a fixed-length element is skipped too.
            if (position < data.Length && data[position] == '\u001D') position++; // variable-length AI ended
        }

        return readable.ToString();
    }

    /// <summary>The readable form of the elements, e.g. <c>(01)09501101530003(10)LOT1</c>.</summary>
    public static string HumanReadable(IReadOnlyList<Gs1Element> elements) =>
        string.Concat(elements.Select(e => $"({e.Ai}){e.Value}"));

    /// <summary>
    /// Only the first two digits decide, so 410–417 and 3103 need no separator while 240 does.
    /// </summary>
    public static bool NeedsSeparator(string ai) => !PredefinedLengthPrefixes.Contains(ai[..2]);

    private static readonly Dictionary<string, AiRule> Rules = BuildRules();

    private static void Validate(string ai, string value)
    {
        if (!Rules.TryGetValue(ai, out var rule))
            throw new BarcodeDataException($"AI ({ai}) is not a known GS1 Application Identifier.");

        var lengthText = rule.Fixed ? $"exactly {rule.MinLength}" : $"{rule.MinLength} to {rule.MaxLength}";
        if (value.Length < rule.MinLength || value.Length > rule.MaxLength)
            throw new BarcodeDataException($"AI ({ai}) {rule.Title} must be {lengthText} characters (has {value.Length}).");

        switch (rule.Content)
        {
            case Content.Numeric or Content.Date when !value.All(char.IsAsciiDigit):
                throw new BarcodeDataException($"AI ({ai}) {rule.Title} may only contain digits.");
            // '\0' means every character is allowed; otherwise bad holds the first character
            // outside the GS1 set.
            case Content.Alphanumeric when value.FirstOrDefault(c => !IsGs1Character(c), '\0') is var bad and not '\0':
                throw new BarcodeDataException($"AI ({ai}) {rule.Title} contains '{bad}', which GS1 does not allow.");
        }

        if (rule.Content == Content.Date)
        {
            // int.Parse cannot fail here: date rules are exactly six characters and have passed
            // the digit check above.
            var month = int.Parse(value[2..4], CultureInfo.InvariantCulture); // YYMMDD
            var day = int.Parse(value[4..6], CultureInfo.InvariantCulture);
            // Only ranges are checked: the year is not checked, day 00 passes, and 31 passes in
            // any month, e.g. 250231.
            if (month is < 1 or > 12 || day > 31)
                throw new BarcodeDataException($"AI ({ai}) {rule.Title} must be a date YYMMDD (got {value}).");
        }

        // Every check-digit rule is fixed-length numeric, so the value is all digits and the
        // CheckDigit call in the message cannot throw.
        if (rule.CheckDigit && !HasValidCheckDigit(value))
            throw new BarcodeDataException($"AI ({ai}) {rule.Title} has a wrong check digit; the last digit should be {CheckDigit(value[..^1])}.");
    }

    /// <summary>Characters allowed in an alphanumeric GS1 value: letters, digits and the listed punctuation.</summary>
    private static bool IsGs1Character(char c) => char.IsAsciiLetterOrDigit(c) || "!\"%&'()*+,-./:;<=>?_".Contains(c);

    /// <summary>An AI in brackets followed by its value, up to the next bracket.</summary>
    [GeneratedRegex(@"\((\d{2,4})\)([^()]*)")]
    private static partial Regex ElementPattern();

    private enum Content { Numeric, Alphanumeric, Date }
}
