namespace Welvaria.Core.Data;

/// <summary>One label's values to print: the row it came from (the data's own row number), its
/// values keyed by column name, and the copies its quantity column asks for (null when the
/// data has none).</summary>
public sealed record LabelRecord(int Row, IReadOnlyDictionary<string, string> Values, int? Copies);
