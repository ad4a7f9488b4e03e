namespace Welvaria.Core.Data;

/// <summary>Matching variable data to a data file's fields.</summary>
public static class DataMapping
{
    /// <summary>The column each field maps to. Data maps to a field of the same name once case and
    /// the spaces and separators sloppy spreadsheets carry along are set aside: "Unit Price" finds
    /// "Unit_Price" and "unitPrice".</summary>
    public static Dictionary<string, int> Match(IEnumerable<string> fields, IReadOnlyList<string> columns)
    {
        // Fields that differ only in case share one entry, and the last one written wins.
        var mapping = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in fields)
        {
            // The first column with a matching key wins. A field with no match is left out of the
            // mapping rather than given -1.
            var column = columns.ToList().FindIndex(c => Key(c) == Key(field));
            if (column >= 0) mapping[field] = column;
        }
        return mapping;
    }

    /// <summary>The name with its case, spaces (and tabs and no-break spaces), and the separators
    /// welvaria writes inside field names (<c>_</c> <c>-</c>) set aside, so free text compares to a
    /// field by its words and an author's spacing can't defeat the match.</summary>
    private static string Key(string name) =>
        new(name.Where(c => !char.IsWhiteSpace(c) && c is not '-' and not '_')
            .Select(char.ToUpperInvariant).ToArray());

    /// <summary>A row keyed by field name, for an object's field values.</summary>
    public static Dictionary<string, string> Values(DataRow row,
        IReadOnlyDictionary<string, int> mapping) =>
        mapping.ToDictionary(m => m.Key, m => row[m.Value].Trim(), StringComparer.OrdinalIgnoreCase);
}
