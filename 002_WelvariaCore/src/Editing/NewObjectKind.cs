namespace Welvaria.Core.Editing;

/// <summary>The kinds of object that can be added to a label.</summary>
public enum NewObjectKind { Text, Barcode, Rectangle, Ellipse, Line }
