namespace Welvaria.Core.Labels;

/// <summary>
/// Horizontal placement of text inside a field.
/// </summary>
public enum TextAlignment { Left, Center, Right, Justify }

/// <summary>What text does when it does not fit its box.</summary>
public enum TextOverflow { Wrap, ShrinkToFit, Clip }

/// <summary>Line style for <see cref="LineObject"/>.</summary>
public enum LineStyle { Solid, Dashed, Dotted }

/// <summary>The shape of a <see cref="ShapeObject"/>.</summary>
public enum ShapeKind { Rectangle, Ellipse }

/// <summary>How the labels across a row are filled.</summary>
public enum AcrossFill { NextRecord, Repeat }

/// <summary>How the label is turned in the printed image.</summary>
public enum PrintOrientation { Normal, Rotated90, Rotated180, Rotated270 }

/// <summary>
/// An empty FieldName means Value is printed as it stands.
/// </summary>
public interface IBindable
{
    /// <summary>What the object prints.</summary>
    string Value { get; }
    /// <summary>The data field bound to it, or <c>""</c> for a constant.</summary>
    string FieldName { get; }
}

/// <summary>The barcode symbologies a barcode object can be set to.</summary>
public enum Symbology
{
    /// <summary>
    /// Each member's value is its position, so inserting a member before another shifts the values
    /// of every later one.
    /// </summary>
    Code128, Code39, Ean13, Ean8, UpcA, UpcE, Itf14, Gs1_128,
    Gs1DataMatrix, DataMatrix, QrCode, Pdf417, Aztec, Gs1DataBar
}

/// <summary>QR Code error correction level.</summary>
public enum QrErrorCorrection { L, M, Q, H }

/// <summary>The kind of value a prompt asks for.</summary>
public enum PromptFormat { Text, Number, Date }

/// <summary>What the printer does with the media after a label.</summary>
public enum MediaFinish { PrinterSetting, TearOff, Peel, Cut, Rewind }

/// <summary>How the printer finds the start of a label.</summary>
public enum MediaSensing { PrinterSetting, Gap, BlackMark, Continuous }

/// <summary>
/// Warning is 0, so a default IssueSeverity is Warning.
/// </summary>
public enum IssueSeverity { Warning, Error }

/// <summary>How an image is turned into black and white.</summary>
public enum ImageConversion { Threshold, Dither }

/// <summary>Where a font comes from when printing.</summary>
public enum FontSource { PrinterResident, Downloaded, Graphic }

/// <summary>Where a field gets its value.</summary>
public enum FieldSource { Data, Prompt, Serial }

/// <summary>The kind of data source a label reads records from.</summary>
public enum DataSourceKind { File, SqlServer, Odbc }
