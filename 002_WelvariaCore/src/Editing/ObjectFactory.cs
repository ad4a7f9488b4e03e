using System.Text.RegularExpressions;
using Welvaria.Core.Labels;

namespace Welvaria.Core.Editing;

/// <summary>
/// Makes new <see cref="LabelObject"/>s the way a designer's tool palette does: a sensible size,
/// placed where the label is tapped (or dragged out over it), with a name that doesn't
/// collide with the document's other objects. GUI-free - a front-end turns a press-drag-release on
/// the canvas into the two points.
/// </summary>
public static partial class ObjectFactory
{
    /// <summary>
    /// How far apart, in millimetres, press and release have to be (on either axis) before the
    /// gesture counts as a rubber band and not a tap.
    /// </summary>
    public const double ClickThresholdMm = 1.0;

    /// <summary>
    /// A new object of the given kind: a default payload, a unique name, and either the
    /// dragged-out box or, for a tap, the default size at <paramref name="start"/>.
    /// </summary>
    /// <remarks>
    /// A tap – <paramref name="start"/> and <paramref name="end"/> closer together than
    /// <see cref="ClickThresholdMm"/> on both axes - gets the default size (capped at the label's
    /// dimensions) with its top-left corner at the tap, shifted left and up only far enough to
    /// fit inside the label. A drag goes corner to corner, snapped, each side at least 0.5mm;
    /// a barcode gets the module width that fits the dragged width. A line runs from
    /// <paramref name="start"/> to <paramref name="end"/>; a tap gives a horizontal line of the
    /// default length.
    /// </remarks>
    public static LabelObject Create(NewObjectKind kind, PointMm start, PointMm end, LabelDocument doc)
    {
        // An unknown kind throws here, before any naming or sizing.
        LabelObject obj = kind switch
        {
            NewObjectKind.Text => new TextObject
            {
                Value = "Text",
                Font = new FontSpec(FontSource.PrinterResident, "0", 10m, false, false)
            },
            NewObjectKind.Barcode => new BarcodeObject { Symbology = Symbology.Code128, Value = "123456" },
            NewObjectKind.Rectangle => new ShapeObject { Kind = ShapeKind.Rectangle },
            NewObjectKind.Ellipse => new ShapeObject { Kind = ShapeKind.Ellipse },
            NewObjectKind.Line => new LineObject(),
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
        obj.Name = NextName(kind.ToString(), doc.Objects);

        // Strict less-than on both axes is a tap: press at (10, 10) and release at (10.6, 10.9) is
        // a tap, while release at (11, 10) is a drag.
        bool band = Math.Abs(end.X - start.X) >= ClickThresholdMm
                 || Math.Abs(end.Y - start.Y) >= ClickThresholdMm;
        (decimal dw, decimal dh) = DefaultSize(kind);
        if (kind == NewObjectKind.Line)
        {
            // start-end is the line; the stored extent keeps the drag's own direction.
            if (!band) end = new PointMm(start.X + (double)dw, start.Y);
            obj.X = LabelEditing.Snap(start.X);
            obj.Y = LabelEditing.Snap(start.Y);
            // Width and height may be negative here. A line dragged up and left stores its start
            // as X/Y with a negative extent, and a horizontal line has height 0.
            obj.WidthMm = LabelEditing.Snap(end.X) - obj.X;
            obj.HeightMm = LabelEditing.Snap(end.Y) - obj.Y;
            return obj;
        }
        LabelSetup setup = doc.Setup;
        if (band)
        {
            // Drag corners, snapped; sizes floored at 0.5mm so a snap can't make a zero-size piece.
            obj.X = LabelEditing.Snap(Math.Min(start.X, end.X));
            obj.Y = LabelEditing.Snap(Math.Min(start.Y, end.Y));
            obj.WidthMm = Math.Max(LabelEditing.Snap(Math.Abs(end.X - start.X)), LabelEditing.MinSizeMm);
            obj.HeightMm = Math.Max(LabelEditing.Snap(Math.Abs(end.Y - start.Y)), LabelEditing.MinSizeMm);
            // A barcode's module width follows the dragged width.
            if (obj is BarcodeObject dragBarcode && BarcodeGeometry.ModuleWidthForTarget(doc, dragBarcode, obj.WidthMm) is { } moduleWidth)
                dragBarcode.ModuleWidthMm = moduleWidth;
        }
        else
        {
            // Tap: the default size at the tap, capped at the label's size.
            obj.WidthMm = Math.Min(dw, setup.WidthMm);
            obj.HeightMm = Math.Min(dh, setup.HeightMm);
            obj.X = LabelEditing.Snap(start.X);
            obj.Y = LabelEditing.Snap(start.Y);
        }
        // This runs before the tap clamp below, so the clamp sees whatever width the sync leaves.
        if (obj is BarcodeObject sized) BarcodeGeometry.SyncWidth(doc, sized);
        // Only a tap is clamped. A dragged box keeps its corners even where they lie past the
        // label edge.
        if (!band)
        {
            // A tap near the right or bottom edge shifts the object back inside the label.
            obj.X = Math.Max(0, Math.Min(obj.X, setup.WidthMm - obj.WidthMm));
            // Example: on a label 100mm wide, a text 40mm wide tapped at X 80 ends up at X 60. An
            // object still wider than the label after the barcode sync is pinned at 0 by the outer
            // Max.
            obj.Y = Math.Max(0, Math.Min(obj.Y, setup.HeightMm - obj.HeightMm));
        }
        return obj;
    }

    /// <summary>The default size of a new object of this kind, in millimetres, width then height.</summary>
    public static (decimal Width, decimal Height) DefaultSize(NewObjectKind kind)
    {
        (int w, int h) = kind switch
        {
            NewObjectKind.Text => (40, 6),
            NewObjectKind.Barcode => (50, 15),
            NewObjectKind.Rectangle => (20, 10),
            NewObjectKind.Ellipse => (15, 15),
            NewObjectKind.Line => (30, 0),
            _ => (10, 10),
        };
        return (w, h);
    }

    /// <summary>
    /// The next numbered name "prefix N" after the highest N already in use with that prefix,
    /// so a new object's name doesn't collide with an existing one.
    /// </summary>
    public static string NextName(string prefix, IEnumerable<LabelObject> existing)
    {
        // Only names of the form "word number" with exactly this prefix count. "Text 1" and "Text
        // 3" give "Text 4", so gaps aren't reused; with no match the result is "Text 1". A number
        // that isn't a plain int (too large, or in other digits) counts as 0.
        int highest = existing
            .Select(o => o.Name is { } n ? NumberedName().Match(n) : null)
            .Where(m => m is { Success: true } && m.Groups[1].Value == prefix)
            .Select(m => int.TryParse(m!.Groups[2].Value, out int n) ? n : 0)
            .DefaultIfEmpty(0)
            .Max();
        return $"{prefix} {highest + 1}";
    }

    [GeneratedRegex(@"^(\w+) (\d+)$")]
    private static partial Regex NumberedName();
}
