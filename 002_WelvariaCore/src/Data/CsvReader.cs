using System.Text;

namespace Welvaria.Core.Data;

/// <summary>
/// Reads CSV text into a <see cref="DataTable"/> (header names are the column names). The field
/// separator is auto-detected from the first line: comma, semicolon or tab - whichever is most
/// frequent outside quotes; ties and nothing-at-all mean comma.
/// </summary>
/// <remarks>
/// Fields are RFC 4180-ish: a field may be wrapped in double quotes (it may then contain the
/// separator, line breaks and `""` for a quote); CRLF and LF end a row, a CR outside quotes is
/// dropped; a text that's a number keeps the exact wording it had (no culture re-formatting -
/// this tool doesn't edit the data). Every row comes back - blank and ragged - for the table to
/// normalize. Text past a closing quote ("a"x,b) and a quote inside a field (ab"cd) are kept as
/// literal text, and an unclosed quoted field runs to the end of the input; nothing is thrown.
/// </remarks>
public static class CsvReader
{
    /// <summary>`text` parsed as CSV.</summary>
    public static DataTable Read(string text, bool firstRowIsHeader = true)
    {
        char separator = Separator(text);
        return DataTable.FromGrid(Rows(text, separator), firstRowIsHeader);
    }

    private static char Separator(string text)
    {
        // candidates in tie-break order (comma wins a tie and an all-zero line)
        (char Char, int Count) best = new[] { ',', ';', '\t' }
            .Select(c => (Char: c, Count: CountOutsideQuotes(text.Split('\n', 2)[0], c)))
            .MaxBy(x => x.Count);
        // An all-zero count only happens when none of the candidates appears, so a single-column
        // file reads as comma-separated.
        return best.Count > 0 ? best.Char : ',';
    }

    private static int CountOutsideQuotes(string line, char c)
    {
        int count = 0;
        bool quoted = false;
        foreach (char ch in line)
        {
            // Toggling on every quote also copes with "" escapes, since two toggles leave the
            // state unchanged.
            if (ch == '"') quoted = !quoted;
            else if (ch == c && !quoted) count++;
        }
        return count;
    }

    private static IEnumerable<(int LineNumber, IReadOnlyList<string> Fields)> Rows(string text, char separator)
    {
        var current = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;
        int row = 1;        // the input line `i` is on
        int rowStart = 1;   // the input line `current`'s row starts at
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (quoted)
            {
                if (ch == '"')
                {
                    // A doubled quote inside a quoted field is one literal quote. Any other quote
                    // closes the field, and text after it is appended as it stands.
                    if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else quoted = false;
                }
                else
                {
                    if (ch == '\n') row++;
                    cell.Append(ch);
                }
            }
            else
            {
                // This only applies outside quotes; a CR inside a quoted field is kept as part of
                // the value.
                if (ch == '\r') continue;
                if (ch == '\n')
                {
                    // the row's own start line, not the end: a quoted field can span lines
                    current.Add(cell.ToString()); cell.Clear(); yield return (rowStart, current); current = [];
                    rowStart = ++row;
                }
                else if (ch == '"' && cell.Length == 0) quoted = true;
                else if (ch == separator) { current.Add(cell.ToString()); cell.Clear(); }
                else cell.Append(ch);
            }
        }
        // a final line without its own terminator still counts (CRLF-ended text gives no
        // trailing empty row back)
        if (cell.Length > 0 || current.Count > 0)
        {
            // Input ending in a separator, like "a,", still yields an empty last field.
            current.Add(cell.ToString());
            yield return (rowStart, current);
        }
    }
}
