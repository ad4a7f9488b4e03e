using System.Text.Json.Serialization;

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
/// A null FieldName means Value is printed as it stands.
/// </summary>
public interface IBindable
{
    /// <summary>What the object prints.</summary>
    string Value { get; }
    /// <summary>The data field bound to it, or <c>null</c> for a constant.</summary>
    string? FieldName { get; }
}

/// <summary>The barcode symbologies a barcode object can be set to.</summary>
public enum Symbology
{
    /// <summary>
    /// Each member's value is its position, so inserting a member before another shifts the values
    /// of every later one.
    /// </summary>
    Code128, Code39, Ean13, Ean8, UpcA, UpcE, Itf14, Gs1_128,
    Gs1DataMatrix, DataMatrix, QrCode, Pdf417, Aztec, Gs1DataBar, Gs1QrCode
}

/// <summary>QR Code error correction level.</summary>
public enum QrErrorCorrection { L, M, Q, H }

/// <summary>The kind of value a prompt asks for.</summary>
public enum PromptFormat { Text, Number, Date }

/// <summary>How an image is turned into black and white.</summary>
public enum ImageConversion { Threshold, Dither }

/// <summary>Where a font comes from when printing.</summary>
public enum FontSource { PrinterResident, Downloaded, Graphic }

/// <summary>Where a field gets its value.</summary>
public enum FieldSource { Data, Prompt, Serial }

/// <summary>The kind of data source a label reads records from.</summary>
public enum DataSourceKind { File, SqlServer, Odbc }

/// <summary>One label design: its size and media, its parts, fields, objects and pictures.</summary>
public sealed class LabelDocument
{
    /// <summary>The file format's version; a file of a newer schema is refused.</summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>Keys what is kept per label outside the file, such as its serial numbers.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    public string Name { get; set; } = "Untitled label";

    public LabelSetup Setup { get; init; } = new();

    /// <summary>The die-cut pieces of the label, if it has any.</summary>
    public List<LabelPart> Parts { get; init; } = [];

    public List<DataField> Fields { get; init; } = [];

    /// <summary>Back to front: the last object draws on top.</summary>
    public List<LabelObject> Objects { get; init; } = [];

    /// <summary>Name → picture bytes, for the image objects.</summary>
    public Dictionary<string, byte[]> Images { get; set; } = [];

    public LabelDataSource? DataSource { get; set; }
}

/// <summary>The label stock: size, resolution, orientation, media and how many labels across.</summary>
public sealed class LabelSetup
{
    public decimal WidthMm { get; set; } = 100;
    public decimal HeightMm { get; set; } = 50;
    public int Dpi { get; set; } = 203;
    public PrintOrientation Orientation { get; set; }
    public ComplianceMode Compliance { get; set; }
    public MediaSettings Media { get; set; } = new();
    public LabelsAcross Across { get; set; } = new();

    /// <summary>The whole label, from its top-left corner.</summary>
    [JsonIgnore]
    public Rect Bounds => new(0, 0, WidthMm, HeightMm);
}

/// <summary>Labels side by side on one row of the media, all of one design.</summary>
public sealed record LabelsAcross
{
    public int Columns { get; init; } = 1;
    public decimal GapMm { get; init; } = 2;
    public AcrossFill Fill { get; init; }

    /// <summary>The width of a row: every label and the gaps between them.</summary>
    public decimal RowWidthMm(decimal labelWidthMm)
        => Math.Max(1, Columns) * labelWidthMm + (Math.Max(1, Columns) - 1) * GapMm;

    /// <summary>Where a column's label starts on the row, counting from 0.</summary>
    public decimal ColumnX(int column, decimal labelWidthMm) => column * (labelWidthMm + GapMm);
}

/// <summary>One die-cut piece of a label, with a margin inside which printing is safe.</summary>
public sealed class LabelPart
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Name { get; init; } = "";
    public decimal X { get; init; }
    public decimal Y { get; init; }
    public decimal WidthMm { get; init; }
    public decimal HeightMm { get; init; }
    public decimal SafeMarginMm { get; init; }
    public decimal CornerRadiusMm { get; init; }

    [JsonIgnore]
    public Rect Bounds => new(X, Y, WidthMm, HeightMm);

    [JsonIgnore]
    public Rect SafeArea => Bounds.Deflate(SafeMarginMm);
}

/// <summary>A rectangle in millimetres.</summary>
public readonly record struct Rect(decimal X, decimal Y, decimal Width, decimal Height)
{
    public decimal Right => X + Width;
    public decimal Bottom => Y + Height;

    /// <summary>Whether <paramref name="other"/> lies wholly inside, edges included.</summary>
    public bool Contains(Rect other)
        => other.X >= X && other.Y >= Y && other.Right <= Right && other.Bottom <= Bottom;

    /// <summary>Whether the two overlap; rectangles that only touch do not.</summary>
    public bool Intersects(Rect other)
        => other.X < Right && X < other.Right && other.Y < Bottom && Y < other.Bottom;

    /// <summary>The rectangle shrunk by <paramref name="by"/> on every side.</summary>
    public Rect Deflate(decimal by) => new(X + by, Y + by, Width - 2 * by, Height - 2 * by);
}
