/*
 * Tests follow a print run from records to a printer. PrintPlan expands records into labels by
 * copy count, fills prompt answers and serial numbers, and composes labels across a row. It also
 * folds consecutive identical labels into one page with a copy count. PrintBatch.Check flags rows
 * whose barcode data can't be encoded. SerialCounters reserves numbers in a file before the pages
 * are rendered to ZPL and sent over TCP by NetworkPrinter.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Welvaria.Core.Data;
using Welvaria.Core.Labels;
using Welvaria.Core.Local;
using Welvaria.Core.Printing;

namespace Welvaria.Core.Tests;

public class PrintRunTests
{
    /// <summary>
    /// The label binds Item from the record and Lot from a prompt. No comes from a serial counter
    /// that steps by 10, repeats each number on two labels, and prints as S plus four digits. The
    /// EAN-8 barcode reads Item.
    /// </summary>
    private static LabelDocument Label(int columns = 1, AcrossFill fill = AcrossFill.NextRecord) => new()
    {
        Setup = { WidthMm = 50, HeightMm = 30, Across = new LabelsAcross { Columns = columns, GapMm = 2, Fill = fill } },
        Fields =
        {
            new DataField { Name = "Item" },
            new DataField { Name = "Lot", Source = FieldSource.Prompt, Prompt = new PromptSettings() },
            new DataField { Name = "No", Source = FieldSource.Serial, Serial = new SerialSettings { Step = 10, RepeatEach = 2, Digits = 4, Prefix = "S" } },
        },
        Objects =
        {
            new TextObject { X = 2, Y = 2, WidthMm = 40, HeightMm = 8, Value = "{Item} {Lot} {No}" },
            new BarcodeObject { X = 2, Y = 12, WidthMm = 40, HeightMm = 10, Symbology = Symbology.Ean8, FieldName = "Item" },
        },
    };

    /// <summary>
    /// Each tuple is a sheet row, its Item value, and its own copy count; null leaves the run's
    /// copy count in force.
    /// </summary>
    private static List<LabelRecord> Records(params (int Row, string Item, int? Copies)[] rows)
        => rows.Select(r => new LabelRecord(r.Row, new Dictionary<string, string> { ["Item"] = r.Item }, r.Copies)).ToList();

    private static readonly Dictionary<string, string> Asked = new() { ["Lot"] = "L7" };
    /// <summary>
    /// Serial start values, keyed by field name regardless of case.
    /// </summary>
    private static readonly Dictionary<string, long> First = new(StringComparer.OrdinalIgnoreCase) { ["No"] = 100 };

    [Fact]
    public void Pages_give_each_label_its_record_answer_and_serial_folding_alike_labels()
    {
        var records = Records((2, "1234567", null), (3, "7654321", null));
        // Three run copies of each of two records make six labels.
        var pages = PrintPlan.Pages(Label(), records, 3, Asked, First, false).ToList();

        // Six labels, a number every two: 100 100 110 | 110 120 120.
        Assert.Equal([(2, "1234567 L7 S0100", 2), (2, "1234567 L7 S0110", 1), (3, "7654321 L7 S0110", 1), (3, "7654321 L7 S0120", 2)],
            pages.Select(p => (p.Row, BindingResolver.Resolve(p.Doc, (TextObject)p.Doc.Objects[0], p.Values), p.Copies)));
        // With no record setting its own copies, the count is records × run copies: 2 × 3 = 6.
        Assert.Equal(6, PrintPlan.LabelCount(records, 3));
        // A record's own copies come before the run's.
        Assert.Equal(4, PrintPlan.LabelCount(Records((1, "1234567", 1), (2, "7654321", null)), 3));
    }

    [Theory]
    [InlineData(AcrossFill.NextRecord, new[] { "1234567|7654321", "1111116|" }, 3)]
    [InlineData(AcrossFill.Repeat, new[] { "1234567|1234567", "7654321|7654321", "1111116|1111116" }, 6)]
    public void Two_across_composes_rows_of_the_right_labels(AcrossFill fill, string[] rows, int printed)
    {
        // Three one-copy records, laid two across on a 50 mm label with a 2 mm gap.
        var doc = Label(2, fill);
        var records = Records((1, "1234567", 1), (2, "7654321", 1), (3, "1111116", 1));
        var pages = PrintPlan.Pages(doc, records, 1, Asked, new Dictionary<string, long>(), false).ToList();

        // Each column's objects carry an Id ending in -1 or -2. NextRecord fills a row with
        // successive records and leaves the last second column empty, while Repeat puts the same
        // record in both columns.
        Assert.Equal(rows, pages.Select(p => string.Join("|", Enumerable.Range(1, 2).Select(c =>
            p.Doc.Objects.OfType<BarcodeObject>().FirstOrDefault(b => b.Id.EndsWith($"-{c}"))?.Value))));
        // The composed page is 50 + 2 + 50 = 102 mm wide.
        Assert.All(pages, p => Assert.Equal(102, p.Doc.Setup.WidthMm));
        // The second column starts one label and one gap along.
        Assert.Equal(54, pages[0].Doc.Objects.Single(o => o is BarcodeObject && o.Id.EndsWith("-2")).X);
        // PrintedCount counts the labels actually printed: three with NextRecord, six when Repeat
        // fills both columns.
        Assert.Equal(printed, PrintPlan.PrintedCount(doc, records, 1));
        // Checking looks at one label a page.
        Assert.Equal(3, PrintPlan.Pages(doc, records, 1, Asked, First, true).Count());
    }

    [Fact]
    public void Check_reports_the_rows_whose_barcode_cant_be_encoded()
    {
        // Row 5 holds a letter, which EAN-8 can't encode; the seven- and eight-digit rows pass.
        var problems = PrintBatch.Check(Label(), Records((4, "1234567", null), (5, "12A4567", null), (6, "96385074", null))).ToList();

        var problem = Assert.Single(problems);
        Assert.Equal(5, problem.Row);
        Assert.Contains("Barcode", problem.Message);
    }

    [Fact]
    public async Task A_run_reaches_a_network_printer_with_its_reserved_serial_numbers()
    {
        var doc = Label();
        // Counters persist to a JSON file in a fresh temp folder, so the run starts from no stored
        // state.
        var serials = new SerialCounters(Path.Combine(Directory.CreateTempSubdirectory().FullName, "serials.json"));
        serials.Set(doc, doc.Fields[2], 500);
        var records = Records((1, "1234567", 2));
        // Reserve claims the run's two labels starting at 500. Each number repeats on two labels,
        // so both print S0500 and the next stored number becomes 510.
        var first = serials.Reserve(doc, PrintPlan.LabelCount(records, 1));
        var code = new StringBuilder();
        foreach (var page in PrintPlan.Pages(doc, records, 1, Asked, first, false))
            code.Append(PrinterCode.Render(PrinterOutputLanguage.Zpl, page.Doc, page.Values, page.Copies,
                new PrinterOptions(3, doc.Setup.Media, null)).Code);

        // Port 0 lets the system choose a free loopback port, which is then read back from the
        // endpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Reading to the end finishes only when the sender closes the connection, so the whole job
        // is in hand before the asserts.
        var received = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var reader = new StreamReader(client.GetStream());
            return await reader.ReadToEndAsync();
        });
        await new NetworkPrinter("127.0.0.1", port).SendAsync(RawBytes.ToBytes(code.ToString()));
        var sent = await received;
        listener.Stop();

        Assert.Contains("1234567 L7 S0500", sent);
        // The record's two copies fold into one page, sent as a quantity of 2.
        Assert.Contains("^PQ2", sent);
        Assert.Equal(510, serials.Next(doc, doc.Fields[2]));
        // With the listener stopped, a new send fails, and the failure surfaces as
        // PrinterException.
        await Assert.ThrowsAsync<PrinterException>(() => new NetworkPrinter("127.0.0.1", port).SendAsync([1]));
    }
}
