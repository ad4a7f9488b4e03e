namespace Welvaria.Core.Labels;

/// <summary>
/// Declared from most to least severe, so sorting by value in ascending order puts errors first.
/// </summary>
public enum IssueSeverity
{
    /// <summary>Incorrect or contradictory; the caller should not print.</summary>
    Error,

    /// <summary>Almost certainly not what the user wants, but printable.</summary>
    Warning,

    /// <summary>Advisory; worth checking before approval, but not attention-worthy.</summary>
    Information,
}

/// <param name="ElementId">Offending element's id, if attributable.</param>
public sealed record ValidationIssue(
    IssueSeverity Severity,
    string Code,
    string Message,
    string? ElementId = null);
