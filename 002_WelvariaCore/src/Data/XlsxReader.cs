using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace Welvaria.Core.Data;

/// <summary>
/// Reads an Excel workbook (.xlsx, .xlsm) into a <see cref="DataTable"/>. Cells come back as the
/// text the sheet holds: shared and inline strings, numbers as stored, booleans as TRUE/FALSE and
/// blanks as empty, with gaps between cells kept in place and the sheet's own row numbers.
/// </summary>
/// <remarks>Formulas are read by their last saved result. A file that isn't a workbook, or a sheet
/// that isn't in it, throws FormatException.</remarks>
public static class XlsxReader
{
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>The workbook's sheet names, in the workbook's order.</summary>
    public static IReadOnlyList<string> SheetNames(Stream stream) =>
        Open(stream, zip => Sheets(zip).Select(s => s.Name).ToList());

    /// <summary>The named sheet's table; the first sheet when <paramref name="sheet"/> is null.</summary>
    public static DataTable Read(Stream stream, string? sheet, bool firstRowIsHeader) => Open(stream, zip =>
    {
        var sheets = Sheets(zip);
        // Excel keeps sheet names unique ignoring case, so a name is matched the same way.
        var (_, path) = sheet == null ? sheets.FirstOrDefault()
            : sheets.FirstOrDefault(s => string.Equals(s.Name, sheet, StringComparison.OrdinalIgnoreCase));
        if (path == null)
            throw new FormatException(sheet == null ? "The workbook has no sheets." : $"The workbook has no sheet named '{sheet}'.");
        var strings = zip.GetEntry("xl/sharedStrings.xml") == null ? new List<string>()
            : Part(zip, "xl/sharedStrings.xml").Root!.Elements(Main + "si").Select(Text).ToList();
        return DataTable.FromGrid(Rows(Part(zip, path), strings), firstRowIsHeader);
    });

    /// <summary>Runs <paramref name="read"/> on the workbook, turning a broken file's errors into
    /// FormatException. The caller's stream is left open.</summary>
    private static T Open<T>(Stream stream, Func<ZipArchive, T> read)
    {
        try
        {
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
            return read(zip);
        }
        catch (Exception error) when (error is InvalidDataException or XmlException)
        {
            throw new FormatException($"The file isn't an Excel workbook (.xlsx) that can be read: {error.Message}", error);
        }
    }

    /// <summary>Each sheet's name and the path of its part in the package.</summary>
    private static List<(string Name, string Path)> Sheets(ZipArchive zip)
    {
        var targets = Part(zip, "xl/_rels/workbook.xml.rels").Root!.Elements(PackageRelationships + "Relationship")
            .ToDictionary(r => (string?)r.Attribute("Id") ?? "", r => (string?)r.Attribute("Target") ?? "");
        return Part(zip, "xl/workbook.xml").Root!.Element(Main + "sheets")?.Elements(Main + "sheet")
            .Select(s => (Name: (string?)s.Attribute("name") ?? "",
                Target: targets.GetValueOrDefault((string?)s.Attribute(Relationships + "id") ?? "") ?? ""))
            // A target is relative to xl/, or absolute from the package's root.
            .Select(s => (s.Name, s.Target.StartsWith('/') ? s.Target[1..] : "xl/" + s.Target))
            .ToList() ?? [];
    }

    private static XDocument Part(ZipArchive zip, string path)
    {
        var entry = zip.GetEntry(path) ?? throw new FormatException($"The file isn't an Excel workbook (.xlsx): it has no {path}.");
        using var stream = entry.Open();
        return XDocument.Load(stream);
    }

    /// <summary>The sheet's rows by their own numbers, each cell at its column's place.</summary>
    private static IEnumerable<(int Row, IReadOnlyList<string> Cells)> Rows(XDocument sheet, List<string> strings)
    {
        var number = 0;
        foreach (var row in sheet.Root!.Element(Main + "sheetData")?.Elements(Main + "row") ?? [])
        {
            // Row and cell references may be left out; each then follows the one before.
            number = (int?)row.Attribute("r") ?? number + 1;
            var cells = new List<string>();
            foreach (var cell in row.Elements(Main + "c"))
            {
                var column = Column((string?)cell.Attribute("r")) ?? cells.Count;
                while (cells.Count < column) cells.Add("");
                var value = (string?)cell.Element(Main + "v") ?? "";
                cells.Add((string?)cell.Attribute("t") switch
                {
                    "s" => int.TryParse(value, out var index) && index >= 0 && index < strings.Count ? strings[index] : "",
                    "inlineStr" => cell.Element(Main + "is") is { } inline ? Text(inline) : "",
                    "b" => value == "1" ? "TRUE" : value == "0" ? "FALSE" : value,
                    _ => value,
                });
            }
            yield return (number, cells);
        }
    }

    /// <summary>The 0-based column of a reference such as "AB12"; null without one.</summary>
    private static int? Column(string? reference)
    {
        var letters = reference?.TakeWhile(char.IsAsciiLetter).ToList();
        if (letters is null or { Count: 0 }) return null;
        return letters.Aggregate(0, (n, c) => n * 26 + char.ToUpperInvariant(c) - 'A' + 1) - 1;
    }

    /// <summary>A string item's text: its runs joined, phonetic hints left out.</summary>
    private static string Text(XElement item) =>
        string.Concat(item.Descendants(Main + "t").Where(t => t.Parent?.Name != Main + "rPh").Select(t => t.Value));
}
