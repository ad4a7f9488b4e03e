using Welvaria.Core.Labels;
using Welvaria.Core.Printing;

namespace Welvaria.Core.Data;

/// <summary>
/// Loading a label's data source and turning its rows into the printer's input. Shared by welvaria
/// and the printing service, which is why it holds no interface state: each asks for the columns that
/// match a label's fields (<see cref="SyncFields"/>), the fields with no column behind them
/// (<see cref="MissingColumns"/>), and the rows to print with their quantities (<see cref="Records"/>).
/// </summary>
public static class LabelData
{
    /// <summary>The copies one row can ask for. A row asking for more is reported rather than
    /// printed, so a typo can't tie up a printer for hours.</summary>
    public const int MaxCopiesPerRow = 99999;

    /// <summary>The file the source names: as it stands, or by its name in the folder the label it
    /// lives in is, which is how sources travel with the label file that points at them.
    /// Null when the file isn't found there either.</summary>
    public static string? ResolveFile(LabelDataSource source, string? labelPath)
    {
        if (string.IsNullOrWhiteSpace(source.FilePath)) return null;
        // An existing path is used as given. Only when it fails is the file looked for beside the
        // label.
        if (File.Exists(source.FilePath)) return source.FilePath;
        var beside = labelPath == null ? null : Path.GetDirectoryName(labelPath);
        // Only the file name is kept. A stored "old/data/items.csv" with the label in "labels" is
        // looked for as "labels/items.csv".
        if (beside != null && File.Exists(Path.Combine(beside, Path.GetFileName(source.FilePath))))
            return Path.Combine(beside, Path.GetFileName(source.FilePath));
        return null;
    }

    /// <summary>Reads this source's rows. A spreadsheet or delimited file is read off the caller's
    /// thread; a database's rows come from its query, capped at <paramref name="maxRows"/>.</summary>
    /// <param name="parameters">Values for @name markers (see <see cref="DatabaseSource.QueryAsync"/>);
    /// when absent, the ones the label document carries.</param>
    public static async Task<DataTable> LoadAsync(LabelDataSource source, string? labelPath,
        string? secret = null, int maxRows = DatabaseSource.DefaultMaxRows, CancellationToken cancellationToken = default,
        IReadOnlyDictionary<string, string?>? parameters = null)
    {
        if (source.Kind == DataSourceKind.File)
        {
            // A missing file is raised as FormatException, the same type as an unreadable one, so
            // callers handle both alike.
            var file = ResolveFile(source, labelPath)
                ?? throw new FormatException($"The data file '{source.FilePath}' wasn't found. Choose it again in Data source.");
            // The token only stops the load if it is cancelled before the task starts. A read
            // already running is not stopped.
            return await Task.Run(() =>
                DataTable.Load(file, source.Sheet, source.FirstRowIsHeader), cancellationToken);
        }
        // Every kind other than File and Odbc is queried as SQL Server.
        var kind = source.Kind == DataSourceKind.Odbc ? DatabaseKind.Odbc : DatabaseKind.SqlServer;
        // The secret is merged only for this connection. source.Connection keeps the string
        // without it.
        var connection = ConnectionSecrets.Merge(kind, source.Connection ?? "", secret);
        return await DatabaseSource.QueryAsync(kind, connection, source.Query ?? "",
            maxRows, cancellationToken, parameters ?? source.Parameters);
    }

    /// <summary>
    /// Makes a label's fields agree with the opened data's columns: a column the label has no field
    /// for becomes one, and a field with no sample value takes the first row's. Returned are the
    /// columns that got a new field, so the caller can say what the data brought along.
    /// </summary>
    public static IReadOnlyList<string> SyncFields(LabelDocument doc, DataTable table)
    {
        var added = new List<string>();
        // With no rows, new fields are still added, just without a sample value.
        var first = table.Rows.Count > 0 ? table.Rows[0] : null;
        for (var column = 0; column < table.Columns.Count; column++)
        {
            var name = table.Columns[column];
            // The row trimmed, so a defaulted field carries the value printing would show rather
            // than the cell's raw padding.
            var sample = first?[column].Trim();
            // Matching here is exact apart from case, unlike DataMapping's looser key. A
            // "Unit_Price" column therefore adds a field beside an existing "Unit Price".
            var existing = doc.Fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                doc.Fields.Add(new DataField { Name = name, SampleValue = string.IsNullOrEmpty(sample) ? null : sample });
                added.Add(name);
            }
            else if (existing.SampleValue == null && !string.IsNullOrEmpty(sample)) existing.SampleValue = sample;
        }
        return added;
    }

    /// <summary>Bindings the opened data can't fill: fields are read from the data by name, so
    /// columns it lacks print empty. The check shows a binding mistake while the picture is on
    /// screen instead of after a print run has gone wrong.
    ///
    /// A name is met when some column of the data gives it. Fields not fed from the data are
    /// excluded whatever the data holds.</summary>
    public static IReadOnlyList<string> MissingColumns(LabelDocument doc, DataTable table) =>
        doc.Objects.OfType<IBindable>()
            .SelectMany(o => o.FieldName is { Length: > 0 } f ? new[] { f }
                : FieldTemplate.Names(o.Value).Where(n => IsField(doc, n)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(f => !doc.Fields.Any(d => d.Source != FieldSource.Data &&
                string.Equals(d.Name, f, StringComparison.OrdinalIgnoreCase)))
            .Where(f => table.ColumnIndex(f) < 0)
            .ToList();

    /// <summary>
    /// Only names declared as fields count. A template name with no field behind it is never
    /// reported as missing.
    /// </summary>
    private static bool IsField(LabelDocument doc, string name) =>
        doc.Fields.Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// One printer record per row of a data file, trimming every column so sloppy spreadsheets don't
    /// carry stray spaces into the printer. The quantity column, when there is one, decides how many
    /// copies a row prints: zero skips the row, and a value that isn't a whole number is reported as a
    /// problem rather than printed. <paramref name="rows"/>, when given, are printed instead of all of
    /// the table's. Without a quantity column, the copies are left to the printing service.
    /// </summary>
    public static (List<LabelRecord> Records, List<RecordProblem> Problems) Records(DataTable table,
        string? quantityColumn, IEnumerable<DataRow>? rows = null)
    {
        var records = new List<LabelRecord>();
        var problems = new List<RecordProblem>();
        // A null quantity column gives -1, so every record's copies stay null.
        var quantityIndex = table.ColumnIndex(quantityColumn);
        if (quantityColumn != null && quantityIndex < 0)
            problems.Add(new RecordProblem(0, $"The quantity column '{quantityColumn}' isn't in the data."));
        foreach (var row in rows ?? table.Rows)
        {
            int? copies = null;
            if (quantityIndex >= 0)
            {
                // Invariant Number style accepts "1,000" as 1000 and "2.0" as 2. A blank cell
                // fails to parse, so it is reported rather than skipped.
                var text = row[quantityIndex].Trim();
                if (!decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out var amount) ||
                    amount != Math.Floor(amount) || amount < 0)
                {
                    problems.Add(new RecordProblem(row.SourceRow, $"Quantity '{text}' isn't a whole number."));
                    continue;
                }
                // Zero skips the row without a problem.
                if (amount == 0) continue;
                // A typo like "999999" is a real number, but converting it to int would throw and lose
                // every other selected row's quantity with it.
                if (amount > MaxCopiesPerRow)
                {
                    problems.Add(new RecordProblem(row.SourceRow,
                        $"Quantity {amount:0} is more than {MaxCopiesPerRow:N0}."));
                    continue;
                }
                // Safe cast: amount is a whole number from 1 to 99999 here.
                copies = (int)amount;
            }
            // Values are keyed by the table's column names, not by field names, and every column
            // is trimmed.
            records.Add(new LabelRecord(row.SourceRow, table.Values(row), copies));
        }
        return (records, problems);
    }
}
