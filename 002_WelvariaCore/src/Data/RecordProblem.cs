namespace Welvaria.Core.Data;

/// <summary>A row that can't be printed as it stands, and why. Row 0 is a problem with the data as
/// a whole, such as a quantity column it lacks.</summary>
public sealed record RecordProblem(int Row, string Message);
