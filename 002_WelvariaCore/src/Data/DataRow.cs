namespace Welvaria.Core.Data;

/// <summary>A row of data. Every value is held as the text the data source gave us: a spreadsheet
/// cell's value, or a delimited file's field.</summary>
public sealed record DataRow(int SourceRow, IReadOnlyList<string> Values)
{
    /// <summary>A column's value as it stands. Columns past the end of the row read as
    /// empty.</summary>
    public string this[int column] => column >= 0 && column < Values.Count ? Values[column] : "";
}
