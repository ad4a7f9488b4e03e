namespace Welvaria.Core.Labels;

/// <summary>Whether a barcode should try to encode GS1 Application Identifier syntax.</summary>
public enum ComplianceMode { Suggestions, Gs1 }
