/*
 * Checks loading label data: CSV and XLSX files, ODBC queries against a running PostgreSQL server,
 * the limits on what a query may be, copy counts per record, adding fields for new columns,
 * finding bound names the data lacks, and matching loosely written column names. Each test gets a
 * new temporary directory, deleted in Dispose. The label path points into that directory, so files
 * are looked up beside it. Workbook writes a small XLSX zip by hand.
 */
using System.IO.Compression;
using System.Text;
using Welvaria.Core.Data;
using Welvaria.Core.Labels;

namespace Welvaria.Core.Tests;

public sealed class DataTests : IDisposable
{
    /// <summary>The server tests/db/setup-postgres.sh starts (.ci/run runs it first).</summary>
    private static readonly string Odbc = Environment.GetEnvironmentVariable("WELVARIA_ODBC") ??
        "Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=55432;Database=welvaria;Uid=welvaria;Pwd=labels-pw";

    /// <summary>
    /// Created again for every test case, because xUnit builds a new instance for each one.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("welvaria-data-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// This file is never written; only its directory is used when finding data files.
    /// </summary>
    private string Label => Path.Combine(_dir, "shelf.wlabel");

    [Fact]
    public async Task Csv_is_found_beside_the_label_with_its_separator_and_quotes()
    {
        // Semicolon-separated values. A quoted field holds the separator and doubled quotes,
        // another holds a line break, and the decimal comma in 1,50 stays plain text.
        File.WriteAllText(Path.Combine(_dir, "items.csv"),
            "sku;name;price\r\nA-1;\"Jam; \"\"plum\"\"\";1,50\r\nA-2;\"two\nlines\";2\r\n");
        // The stored path does not exist, so the loader must fall back to the same file name
        // beside the label.
        var source = new LabelDataSource { Kind = DataSourceKind.File, FilePath = "/gone/old/items.csv" };

        var table = await LabelData.LoadAsync(source, Label);

        Assert.Equal(["sku", "name", "price"], table.Columns);
        Assert.Equal(["A-1", "Jam; \"plum\"", "1,50"], table.Rows[0].Values);
        Assert.Equal("two\nlines", table.Rows[1][1]);
        // SourceRow counts lines in the file: header 1, A-1 2, and the second record 3, although
        // its value spans two lines.
        Assert.Equal(3, table.Rows[1].SourceRow);
    }

    [Fact]
    public async Task Xlsx_reads_a_named_sheet_with_and_without_header()
    {
        var path = Workbook("items.xlsx");
        var source = new LabelDataSource { Kind = DataSourceKind.File, FilePath = path, Sheet = "Items" };

        var table = await LabelData.LoadAsync(source, Label);
        // The same source object is changed and loaded again, this time without a header row.
        source.FirstRowIsHeader = false;
        var plain = await LabelData.LoadAsync(source, Label);

        using (var stream = File.OpenRead(path)) Assert.Equal(["Summary", "Items"], XlsxReader.SheetNames(stream));
        // Header C2 is missing, so it is named by position. The rich-text runs "na" and "me" join
        // into "name". The data starts on sheet row 3 because the sheet begins at row 2, and E3's
        // boolean 1 reads as TRUE in a row wider than the header.
        Assert.Equal(["sku", "name", "Column 3", "qty"], table.Columns);
        Assert.Equal(3, table.Rows[0].SourceRow);
        Assert.Equal(["A-1", "Jam", "", "2.5", "TRUE"], table.Rows[0].Values);
        // Without a header, columns are named by position up to the widest row, which has five
        // cells.
        Assert.Equal(["Column 1", "Column 2", "Column 3", "Column 4", "Column 5"], plain.Columns);
        Assert.Equal(["sku", "name", "", "qty"], plain.Rows[0].Values);
    }

    [Theory]
    [InlineData("missing.csv", null)]
    [InlineData("items.xlsx", "Nope")]
    [InlineData("broken.xlsx", null)]
    public async Task An_unreadable_source_is_a_FormatException(string file, string? sheet)
    {
        // The workbook is written in every case, so that the "Nope" case fails on the sheet and
        // not on the file.
        Workbook("items.xlsx");
        File.WriteAllText(Path.Combine(_dir, "broken.xlsx"), "sku,name\n");
        var source = new LabelDataSource { Kind = DataSourceKind.File, FilePath = Path.Combine(_dir, file), Sheet = sheet };

        await Assert.ThrowsAsync<FormatException>(() => LabelData.LoadAsync(source, Label));
    }

    [Fact]
    public async Task Odbc_query_binds_parameters_with_the_password_merged_back()
    {
        // Split takes the password out of the connection string into secret; LoadAsync gets it
        // back as its third argument.
        var (connection, secret) = ConnectionSecrets.Split(DatabaseKind.Odbc, Odbc);
        var source = new LabelDataSource
        {
            Kind = DataSourceKind.Odbc, Connection = connection,
            Query = "SELECT sku, name, qty, expiry FROM items WHERE (batch = @Batch OR sku = @sku) AND name <> '@x' ORDER BY sku",
            Parameters = new() { ["batch"] = "B2", ["SKU"] = "A-200" },
        };

        var table = await LabelData.LoadAsync(source, Label, secret);

        Assert.DoesNotContain("labels-pw", connection);
        Assert.Contains("labels-pw", secret);
        Assert.Equal(["sku", "name", "qty", "expiry"], table.Columns);
        // An expiry with no value comes back as empty text.
        Assert.Equal(["A-200", "Pear juice", "0", ""], table.Rows[0].Values);
        Assert.Equal(["A-300", "Plum jam", "5", "2027-01-15"], table.Rows[1].Values);
        Assert.Equal(2, table.Rows.Count);
    }

    [Theory]
    [InlineData("DELETE FROM items")]
    [InlineData("SELECT sku FROM items; DROP TABLE items")]
    [InlineData("SELECT '--' AS a; DROP TABLE items")]
    [InlineData("SELECT sku FROM items WHERE sku = @sku")]
    public async Task Only_a_single_select_with_all_its_values_runs(string query)
    {
        await Assert.ThrowsAsync<FormatException>(() => DatabaseSource.QueryAsync(DatabaseKind.Odbc, Odbc, query));
    }

    [Fact]
    public void Records_take_copies_from_the_quantity_column()
    {
        // Rows 2–6 hold A–E. A asks for 2 copies, B for 0, C is not a number, D asks for too many,
        // and E's "1.0" means 1.
        var table = CsvReader.Read("sku,qty\nA,2\nB,0\nC,x\nD,100000\nE,1.0\n");

        // The quantity column is found regardless of case ("Qty" against "qty").
        var (records, problems) = LabelData.Records(table, "Qty");
        var (chosen, chosenProblems) = LabelData.Records(table, "qty", table.Rows.Where(r => r[0] is "A" or "C"));
        var (_, noColumn) = LabelData.Records(table, "count");

        // Row B with 0 copies is skipped without becoming a problem; only rows 4 (x) and 5
        // (100000) are reported.
        Assert.Equal([(2, 2), (6, 1)], records.Select(r => (r.Row, r.Copies!.Value)));
        // Record values are looked up by column name regardless of case.
        Assert.Equal("E", records[1].Values["SKU"]);
        Assert.Equal([4, 5], problems.Select(p => p.Row));
        Assert.Contains("100000", problems[1].Message);
        Assert.Equal(["A"], chosen.Select(r => r.Values["sku"]));
        // When rows are passed, records and problems come only from those rows: A gives a record,
        // C a problem.
        Assert.Equal(4, Assert.Single(chosenProblems).Row);
        // A missing quantity column is a single problem at row 0.
        Assert.Equal(0, Assert.Single(noColumn).Row);
    }

    [Fact]
    public void SyncFields_adds_fields_for_new_columns()
    {
        var doc = new LabelDocument { Fields = [new DataField { Name = "SKU" }, new DataField { Name = "name", SampleValue = "kept" }] };
        var table = CsvReader.Read("sku,name,batch\n A-1 ,Jam,B1\n");

        // Only the added field names are returned. The existing fields match their columns
        // regardless of case.
        Assert.Equal(["batch"], LabelData.SyncFields(doc, table));
        // The spaces around A-1 are trimmed into the sample, an existing sample ("kept") is left
        // alone, and the new field takes B1.
        Assert.Equal(["A-1", "kept", "B1"], doc.Fields.Select(f => f.SampleValue));
    }

    [Fact]
    public void MissingColumns_names_bound_fields_the_data_lacks()
    {
        var doc = new LabelDocument
        {
            Fields = [new DataField { Name = "name" }, new DataField { Name = "lot", Source = FieldSource.Serial }],
            Objects =
            [
                new TextObject { FieldName = "sku" }, new BarcodeObject { FieldName = "gtin" },
                new TextObject { Value = "{name} {free} {lot}" }, new TextObject { FieldName = "LOT" },
            ],
        };

        // gtin is bound but has no column, and the template uses name without a column. sku
        // matches SKU regardless of case, lot is a serial field that needs no column, and {free}
        // names no field, so it is ignored.
        Assert.Equal(["gtin", "name"], LabelData.MissingColumns(doc, CsvReader.Read("SKU,qty\n")));
    }

    [Fact]
    public void Match_pairs_loosely_written_names()
    {
        // "Unit Price" pairs with "unit_price" and "Batch No" with "batch-no" despite case and
        // separators. "colour" has no partner, so it is left out of the map.
        var mapping = DataMapping.Match(["Unit Price", "sku", "Batch No", "colour"], ["SKU", "unit_price", "batch-no"]);

        Assert.Equal(new Dictionary<string, int> { ["Unit Price"] = 1, ["sku"] = 0, ["Batch No"] = 2 }, mapping);
    }

    /// <summary>A workbook of two sheets. "Items" starts on row 2, leaves C blank, and holds
    /// a shared string, an inline string, a number and a boolean.</summary>
    private string Workbook(string name)
    {
        const string ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
        const string r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        var path = Path.Combine(_dir, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Add(string part, string xml)
        {
            using var writer = new StreamWriter(zip.CreateEntry(part).Open(), Encoding.UTF8);
            writer.Write(xml);
        }
        Add("xl/workbook.xml", $"<workbook {ns} xmlns:r=\"{r}\"><sheets><sheet name=\"Summary\" sheetId=\"1\" r:id=\"rId1\"/>" +
            "<sheet name=\"Items\" sheetId=\"2\" r:id=\"rId2\"/></sheets></workbook>");
        // rId1 has a relative target and rId2 an absolute one from the package root; the reader
        // must resolve both.
        Add("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            "<Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/><Relationship Id=\"rId2\" Target=\"/xl/worksheets/sheet2.xml\"/></Relationships>");
        // The second shared string is split into rich-text runs.
        Add("xl/sharedStrings.xml", $"<sst {ns}><si><t>sku</t></si><si><r><t>na</t></r><r><t>me</t></r></si><si><t>Jam</t></si></sst>");
        Add("xl/worksheets/sheet1.xml", $"<worksheet {ns}><sheetData><row r=\"1\"><c r=\"A1\"><v>1</v></c></row></sheetData></worksheet>");
        // t="s" points into the shared strings, inlineStr holds its own text, t="b" is a boolean,
        // and a cell without t is a number. Column C is left out.
        Add("xl/worksheets/sheet2.xml", $"<worksheet {ns}><sheetData>" +
            "<row r=\"2\"><c r=\"A2\" t=\"s\"><v>0</v></c><c r=\"B2\" t=\"s\"><v>1</v></c><c r=\"D2\" t=\"inlineStr\"><is><t>qty</t></is></c></row>" +
            "<row r=\"3\"><c r=\"A3\" t=\"inlineStr\"><is><t>A-1</t></is></c><c r=\"B3\" t=\"s\"><v>2</v></c><c r=\"D3\"><v>2.5</v></c>" +
            "<c r=\"E3\" t=\"b\"><v>1</v></c></row></sheetData></worksheet>");
        return path;
    }
}
