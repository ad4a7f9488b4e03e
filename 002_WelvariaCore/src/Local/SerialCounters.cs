namespace Welvaria.Core.Local;

using System.Text.Json;
using Welvaria.Core.Labels;

/// <summary>
/// The next number to print for each serial number field - shared by the
/// whole group, and read and advanced under one lock, so that two people
/// printing at once cannot get the same number.
/// </summary>
public sealed class SerialCounters
{
    private string file;

    public SerialCounters(string path) => file = path;

    /// <summary>The next number to print for one field.</summary>
    public long Next(LabelDocument doc, DataField field)
    {
        // This read is not under the exclusive lock, so the number shown may already be taken by
        // the time it prints. Only Reserve hands numbers out.
        var counters = Read();
        return counters.TryGetValue(Key(doc, field),
            out var next) ? next : Settings(field).Start;
    }

    /// <summary>The next numbers to print, for every serial number field
    /// in the label.</summary>
    public IReadOnlyDictionary<string, long> NextAll(LabelDocument doc)
    {
        var counters = Read();
        return doc.Fields
            .Where(f => f.Source == FieldSource.Serial)
            .ToDictionary(f => f.Name,
                f => counters.TryGetValue(Key(doc, f),
                    out var next) ? next : Settings(f).Start,
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reserve the numbers for a print and set the next free number now, so
    /// that anyone printing starts from after the labels about to be printed.
    /// </summary>
    public IReadOnlyDictionary<string, long> Reserve(
        LabelDocument doc,
        int labels)
    {
        var first = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        Update(counters =>
        {
            foreach (var field in doc.Fields
                .Where(f => f.Source == FieldSource.Serial))
            {
                var settings = Settings(field);
                var key = Key(doc, field);

                var next = counters.TryGetValue(key,
                    out var n) ? n : settings.Start;

                // The caller gets the first number of this print, and the counter keeps the number
                // after the last one.
                first[field.Name] = next;

                // This is the count of numbers needed, rounded up, because each number covers
                // RepeatEach labels. A RepeatEach of 0 or less counts as 1. For example, 10 labels
                // with each number repeated 3 times need 4 numbers, so with Step 5 the counter
                // moves on by 20.
                var numbers = (labels + Math.Max(1, settings.RepeatEach) - 1)
                    / Math.Max(1, settings.RepeatEach);

                counters[key] = next + settings.Step * numbers;
            }
        });

        return first;
    }

    /// <summary>Set the next number to print for one field - only for an
    /// administrator, as it can give the same number out twice.</summary>
    public void Set(LabelDocument doc, DataField field, long next)
    {
        Update(counters => counters[Key(doc, field)] = next);
    }

    private static SerialSettings Settings(DataField field)
        => field.Serial ?? new SerialSettings();

    private static string Key(LabelDocument doc, DataField field)
        => $"{doc.Id:N}/{field.Name.ToUpperInvariant()}";

    private Dictionary<string, long> Read()
    {
        if (!File.Exists(file)) return new Dictionary<string, long>();

        using var stream = LockedFile.Open(file, FileAccess.Read, FileShare.ReadWrite);
        return Parse(stream);
    }

    /// <summary>
    /// Read and write the file with it locked, so that two people printing at
    /// once cannot both read the same number.
    /// </summary>
    private void Update(Action<Dictionary<string, long>> change)
    {
        using var stream = LockedFile.Open(file, FileAccess.ReadWrite, FileShare.None);

        var counters = Parse(stream);
        change(counters);

        // The old text is cut before writing, so a shorter result leaves none of it behind. The
        // read, the change and the write all use the one open stream, so no one reads in between.
        stream.SetLength(0);
        JsonSerializer.Serialize(stream, counters,
            new JsonSerializerOptions { WriteIndented = true });
    }

    private static Dictionary<string, long> Parse(FileStream file)
    {
        if (file.Length == 0) return new Dictionary<string, long>();

        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, long>>(file)
                ?? new Dictionary<string, long>();
        }
        catch (JsonException ex)
        {
            // A damaged file stops the print instead of being read as empty. Reading it as empty
            // would restart every counter at Start and give numbers out twice.
            throw new IOException(
                $"The serial number file '{file.Name}' is damaged: {ex.Message}", ex);
        }
    }
}

/// <summary>
/// Open a shared file with waiting - when someone else has it open, this
/// waits a moment and tries again rather than giving an error.
/// </summary>
internal static class LockedFile
{
    public static FileStream Open(string path, FileAccess access, FileShare share)
    {
        // OpenOrCreate cannot create a file in a missing folder, so the folder is made first. A
        // folder that already exists is left as it is.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

        const int attempts = 40;  // 40 × 50 ms = 2 seconds.

        // There are up to 41 tries, the first plus 40 retries. Only a failure on a file that
        // exists is retried. Any other failure, or one after the last retry, is thrown.
        for (var tried = 0; ; tried++)
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, access, share);
            }
            catch (IOException) when (tried < attempts && File.Exists(path))
            {
                Thread.Sleep(50);
            }
        }
    }
}
