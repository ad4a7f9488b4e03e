namespace Welvaria.Core.Editing;

/// <summary>Ein Punkt in mm für die Barcode-Geometrie.</summary>
public readonly record struct PointMm(double X, double Y);
