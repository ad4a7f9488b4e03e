namespace Welvaria.Core.Data;

/// <summary>The contents of a data file (a spreadsheet, or a delimited file of comma, tab, or
/// semicolon) as they are, with no column held to a declared type.</summary>
public sealed record DataTable(IReadOnlyList<string> Columns, IReadOnlyList<DataRow> Rows)
{
    /// <summary>Whether rows were kept back because the load stopped at its cap.</summary>
    public bool Truncated { get; init; }

    /// <summary>A table from a grid of rows, with the first used row as the column names when
    /// asked. The XLSX reader and the ODBC query both read to a grid.</summary>
    /// <remarks>Empty rows are dropped. Blank and repeated names are numbered, because the fields
    /// a label binds to need names and the Fields panel matches them by name.</remarks>
    public static DataTable FromGrid(IEnumerable<(int Row, IReadOnlyList<string> Cells)> grid,
        bool firstRowIsHeader = true)
    {
        IReadOnlyList<string>? columns = null;
        var rows = new List<DataRow>();
        foreach (var (number, cells) in grid)
        {
            // Blank rows are skipped before the header test, so blank rows above the data never
            // become the column names. Kept rows retain their grid number, so problems can point
            // at the sheet's own row.
            if (cells.All(string.IsNullOrWhiteSpace)) continue;
            if (columns == null && firstRowIsHeader)
                columns = cells.Select((c, i) =>
                    string.IsNullOrWhiteSpace(c) ? $"Column {i + 1}" : c.Trim()).ToList();
            else
                rows.Add(new DataRow(number, cells));
        }
        // Without a header, the widest row sets the column count: rows of 3 and 5 cells give
        // Column 1 to Column 5. Shorter rows read the rest as empty.
        if (!firstRowIsHeader)
            columns = Enumerable.Range(1, rows.Count == 0 ? 0 : rows.Max(r => r.Values.Count))
                .Select(i => $"Column {i}").ToList();
        // Columns stay null when a header was asked for but every row was blank. The table then
        // has no columns.
        return new DataTable(Unique(columns ?? Array.Empty<string>()), rows);
    }

    private static List<string> Unique(IReadOnlyList<string> names)
    {
        // Names are compared ignoring case, because Values keys its dictionary the same way and
        // would throw on "Name" and "name".
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        foreach (var name in names)
        {
            var unique = name;
            // "Name", "name", "Name" become "Name", "name (2)", "Name (3)". A taken suffix moves
            // on to the next number.
            for (var n = 2; !seen.Add(unique); n++) unique = $"{name} ({n})";
            result.Add(unique);
        }
        return result;
    }
    /// <summary>The file at <paramref name="path"/>'s table. A spreadsheet's first sheet is read
    /// unless a name is given; any other file is read as delimited text.</summary>
    public static DataTable Load(string path, string? sheet = null, bool firstRowIsHeader = true)
    {
        // This check must come before IsExcel, which rejects .xls; otherwise an .xls file would
        // fall through and be read as delimited text.
        if (Path.GetExtension(path).ToLowerInvariant() == ".xls")
            throw new FormatException("Old Excel files (.xls) can't be read. Open the file in Excel and save it as .xlsx or .csv.");
        if (IsExcel(path))
        {
            using var stream = File.OpenRead(path);
            return XlsxReader.Read(stream, sheet, firstRowIsHeader);
        }
        // Every extension other than .xlsx or .xlsm is read as delimited text.
        return CsvReader.Read(File.ReadAllText(path), firstRowIsHeader);
    }

    /// <summary>Whether the file is a spreadsheet that can be read. Old <c>.xls</c> files don't
    /// count; <see cref="Load"/> reports those.</summary>
    public static bool IsExcel(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".xlsx" or ".xlsm";

    /// <summary>The index of the named column, -1 when there's none by that name.</summary>
    public int ColumnIndex(string name) =>
        name == null ? -1 : Columns.ToList().FindIndex(c =>
            string.Equals(c, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>A row keyed by column name, with each value trimmed of the spaces and blank lines
    /// sloppy spreadsheets carry along.</summary>
    public Dictionary<string, string> Values(DataRow row) =>
        Columns.Select((c, i) => (Name: c, Index: i))
            .ToDictionary(x => x.Name, x => row[x.Index].Trim(), StringComparer.OrdinalIgnoreCase);
}
