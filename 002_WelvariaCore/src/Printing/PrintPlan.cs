using Welvaria.Core.Data;
using Welvaria.Core.Labels;

namespace Welvaria.Core.Printing;

/// <summary>
/// What the printer gets at once, printed <paramref name="Copies"/> times: one label, or a row of
/// labels composed side by side for a label printed several across.
/// </summary>
/// <param name="Row">The data row of the (first) label on the page.</param>
public sealed record PrintPage(int Row, LabelDocument Doc, IReadOnlyDictionary<string, string> Values, int Copies);

/// <summary>
/// Lays a print run out as pages: each label with its record's values, the answers asked at print
/// time and its serial numbers, with labels that print alike folded into one page's copies.
/// </summary>
public static class PrintPlan
{
    /// <summary>The run's pages, in order.</summary>
    /// <param name="firstSerials">The first number of each serial field for this run.</param>
    /// <param name="single">One label a page, as each label is checked; otherwise a label printed
    /// several across is composed into rows.</param>
    public static IEnumerable<PrintPage> Pages(LabelDocument doc, List<LabelRecord> records, int copies,
        IReadOnlyDictionary<string, string> asked, IReadOnlyDictionary<string, long> firstSerials, bool single)
    {
        var labels = Labels(doc, records, copies, asked, firstSerials);
        var across = doc.Setup.Across;
        var composed = !single && across.Columns > 1;
        // Each page's labels, left to right.
        var pages = !composed
            ? labels.Select(l => new[] { l })
            : across.Fill == AcrossFill.Repeat
                ? labels.Select(l => Enumerable.Repeat(l, across.Columns).ToArray())
                : labels.Chunk(across.Columns);

        (int Row, IReadOnlyDictionary<string, string>[] Labels, int Copies)? pending = null;
        foreach (var page in pages)
        {
            var row = (page[0].Row, Labels: page.Select(l => l.Values).ToArray(), Copies: 1);
            if (pending is { } last && Alike(last.Labels, row.Labels))
            {
                pending = last with { Copies = last.Copies + 1 };
                continue;
            }
            if (pending is { } done) yield return Page(doc, done, composed);
            pending = row;
        }
        if (pending is { } end) yield return Page(doc, end, composed);
    }

    /// <summary>The labels of the run, which the serial numbers must cover.</summary>
    public static int LabelCount(List<LabelRecord> records, int copies)
        => records.Sum(r => r.Copies ?? copies);

    /// <summary>The labels that come out: a label repeated across prints once in every column.</summary>
    public static int PrintedCount(LabelDocument doc, List<LabelRecord> records, int copies)
        => LabelCount(records, copies)
           * (doc.Setup.Across is { Columns: > 1, Fill: AcrossFill.Repeat } across ? across.Columns : 1);

    private static IEnumerable<(int Row, IReadOnlyDictionary<string, string> Values)> Labels(LabelDocument doc,
        List<LabelRecord> records, int copies, IReadOnlyDictionary<string, string> asked,
        IReadOnlyDictionary<string, long> firstSerials)
    {
        var serials = doc.Fields.Where(f => f.Source == FieldSource.Serial && firstSerials.ContainsKey(f.Name)).ToList();
        var label = 0L;
        foreach (var record in records)
            for (var copy = 0; copy < (record.Copies ?? copies); copy++, label++)
            {
                var values = new Dictionary<string, string>(record.Values, StringComparer.OrdinalIgnoreCase);
                foreach (var (name, value) in asked) values[name] = value;
                foreach (var field in serials)
                {
                    var serial = field.Serial ?? new SerialSettings();
                    values[field.Name] = serial.Format(
                        firstSerials[field.Name] + serial.Step * (label / Math.Max(1, serial.RepeatEach)));
                }
                yield return (record.Row, values);
            }
    }

    /// <summary>
    /// A page as wide as the row, holding each label's objects at its column with the label's own
    /// values written in, so the page needs no values of its own.
    /// </summary>
    private static LabelDocument Compose(LabelDocument doc, IReadOnlyDictionary<string, string>[] row)
    {
        var setup = doc.Setup;
        var page = new LabelDocument
        {
            Id = doc.Id,
            Name = doc.Name,
            Setup = new LabelSetup
            {
                WidthMm = setup.Across.RowWidthMm(setup.WidthMm), HeightMm = setup.HeightMm, Dpi = setup.Dpi,
                Orientation = setup.Orientation, Compliance = setup.Compliance, Media = setup.Media,
            },
            Fields = doc.Fields,
            Images = doc.Images,
        };
        for (var column = 0; column < row.Length; column++)
            foreach (var obj in doc.Objects)
            {
                var copy = LabelSerializer.CloneObject(obj);
                copy.Id = $"{obj.Id}-{column + 1}";
                copy.X += setup.Across.ColumnX(column, setup.WidthMm);
                if (obj is IBindable bindable)
                {
                    // Braces are doubled so the written value is not read as a placeholder again.
                    var value = (BindingResolver.Resolve(doc, bindable, row[column]) ?? "")
                        .Replace("{", "{{").Replace("}", "}}");
                    switch (copy)
                    {
                        case TextObject text: text.Value = value; text.FieldName = null; break;
                        case BarcodeObject barcode: barcode.Value = value; barcode.FieldName = null; break;
                    }
                }
                page.Objects.Add(copy);
            }
        return page;
    }

    private static PrintPage Page(LabelDocument doc,
        (int Row, IReadOnlyDictionary<string, string>[] Labels, int Copies) page, bool composed)
        => composed
            ? new PrintPage(page.Row, Compose(doc, page.Labels), new Dictionary<string, string>(), page.Copies)
            : new PrintPage(page.Row, doc, page.Labels[0], page.Copies);

    private static bool Alike(IReadOnlyDictionary<string, string>[] a, IReadOnlyDictionary<string, string>[] b)
        => a.Length == b.Length && a.Zip(b).All(p => p.First.Count == p.Second.Count
            && p.First.All(v => p.Second.TryGetValue(v.Key, out var other) && other == v.Value));
}

/// <summary>The checks a run's records must pass to print as designed.</summary>
public static class PrintBatch
{
    /// <summary>
    /// The records that can't print right, each with what is wrong: a barcode whose value for the
    /// record can't be encoded.
    /// </summary>
    public static IEnumerable<RecordProblem> Check(LabelDocument doc, IEnumerable<LabelRecord> records)
    {
        foreach (var record in records)
            foreach (var barcode in doc.Objects.OfType<BarcodeObject>()
                         .Where(b => Barcodes.BarcodeEncoder.IsSupported(b.Symbology)))
            {
                if (BindingResolver.Resolve(doc, barcode, record.Values) is not { } value) continue;
                string? problem = null;
                try { Barcodes.BarcodeEncoder.Encode(barcode, value); }
                catch (Barcodes.BarcodeDataException ex) { problem = ex.Message; }
                if (problem is not null)
                    yield return new RecordProblem(record.Row, $"Barcode '{barcode.Name ?? barcode.Id}': {problem}");
            }
    }
}
