namespace Welvaria.Core.Editing;

/// <summary>A point in mm for the barcode geometry.</summary>
public readonly record struct PointMm(double X, double Y);
