namespace Welvaria.Core.Local;

using System.Text;
using System.Text.Json;

/// <summary>
/// A record of one thing that was printed.
/// </summary>
public sealed record PrintLogEntry(
    DateTime TimeUtc,
    string User,
    string Label,
    string LabelFile,
    string Printer,
    string Language,
    int Labels,
    string Data,
    string Serials,
    string Result);

/// <summary>
/// The printing log - one record per print, kept in a file that anyone in the
/// group can read.
/// </summary>
public sealed class PrintLog
{
    private static readonly JsonSerializerOptions Options =
        new(JsonSerializerDefaults.Web);

    private string file;

    public PrintLog(string path) => file = path;

    /// <summary>
    /// Add a record to the end of the file. The lock is taken by LockedFile.
    /// </summary>
    public void Add(PrintLogEntry entry)
    {
        using var stream = LockedFile.Open(file, FileAccess.Write, FileShare.Read);
        // Moving to the end makes every write an append, so earlier records are never overwritten.
        stream.Seek(0, SeekOrigin.End);
        // One JSON object per line, each ending in a newline, is what lets Read skip a single
        // damaged line and keep the rest.
        var line = JsonSerializer.Serialize(entry, Options) + "\n";
        stream.Write(Encoding.UTF8.GetBytes(line));
    }

    /// <summary>
    /// All the records, newest first. A line that cannot be read - half
    /// written, torn or damaged - is missed out rather than ending the whole
    /// log: if a write is interrupted, the next lines are fine to write, the
    /// earlier ones to keep reading.
    /// </summary>
    public IReadOnlyList<PrintLogEntry> Read()
    {
        if (!File.Exists(file)) return Array.Empty<PrintLogEntry>();

        var entries = new List<PrintLogEntry>();

        using var stream = LockedFile.Open(file, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream, Encoding.UTF8);

        while (reader.ReadLine() is { } line)
        {
            // A blank line holds no record and would only raise a JsonException.
            if (line.Length == 0) continue;

            try
            {
                var entry = JsonSerializer.Deserialize<PrintLogEntry>(line, Options);
                if (entry is not null) entries.Add(entry);
            }
            catch (JsonException)
            {
                // A damaged or half written line - leave it out.
            }
        }

        // Records are appended oldest first, so reversing the list gives newest first.
        entries.Reverse();
        return entries;
    }

    /// <summary>Comma separated, with a header, for a spreadsheet.</summary>
    public static string ToCsv(IEnumerable<PrintLogEntry> entries)
    {
        var csv = new StringBuilder(
            "Time,User,Label,Label file,Printer,Language,Labels,Data,Serial numbers,Result\r\n");

        foreach (var entry in entries)
        {
            csv.AppendJoin(',', new[]
                {
                    entry.TimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss",
                        System.Globalization.CultureInfo.InvariantCulture),
                    entry.User, entry.Label, entry.LabelFile, entry.Printer,
                    entry.Language,
                    entry.Labels.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    entry.Data, entry.Serials, entry.Result
                }
                .Select(Quote));
            // CRLF ends each row, the same as the header.
            csv.Append("\r\n");
        }

        return csv.ToString();
    }

    private static string Quote(string? value)
    {
        // A missing value is written as an empty cell.
        value ??= "";

        // Stop a value being read as part of a formula when it is opened: a
        // cell starting with one of these is evaluated.
        if (value.Length > 0 && "=+-@".Contains(value[0])) value = "'" + value;

        // The apostrophe is added before quoting, so it ends up inside the quotes. A quote inside
        // a quoted value is doubled, so a"b becomes "a""b".
        return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0
            ? value
            : "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
