using Welvaria.Core.Barcodes;
using Welvaria.Core.Labels;

namespace Welvaria.Core.Editing;

/// <summary>
/// A quiet zone on one side of the barcode, turned about the object's centre (all four corners in mm).
/// </summary>
public sealed record QuietZone(string Side, decimal WidthMm, IReadOnlyList<PointMm> Corners);

/// <summary>
/// The geometry of a barcode, derived from its module width.
///
/// The symbol is a number of modules. This class models the relation between the
/// <b>module width</b> in mm (the object's property) and its <b>width in mm</b> (which
/// follows from it) — in both directions:
/// <list type="bullet">
///   <item><em>Change the module width → the width follows.</em> When the designer makes the bars finer,
///         the code gets narrower.</item>
///   <item><em>Change the width → the module width follows.</em> When the code is dragged to a given width,
///         its module gets wider and so prints better.</item>
/// </list>
/// </summary>
public static class BarcodeGeometry
{
    /// <summary>Whether the width can be worked out from the module width — the encoder supports the symbology.</summary>
    public static bool IsAutoWidth(BarcodeObject barcode) =>
        BarcodeEncoder.IsSupported(barcode.Symbology);

    /// <summary>
    /// The module width rounded to whole printer dots (midpoint away from zero, at least one dot).
    /// Below the printer's resolution a finer module width has no effect.
    /// </summary>
    public static int ModuleDots(decimal moduleWidthMm, int dpi) =>
        Math.Max(1, (int)Math.Round(moduleWidthMm * dpi / Length.MmPerInch, MidpointRounding.AwayFromZero));

    /// <summary>Dots converted to mm, rounded to three decimals.</summary>
    public static decimal DotsToMm(int dots, int dpi) =>
        Math.Round(dots * Length.MmPerInch / dpi, 3);

    /// <summary>
    /// The symbol as the printer sees it — <c>null</c> when the symbology is not supported,
    /// no data can be resolved or the data cannot be encoded.
    /// </summary>
    public static IEncodedSymbol? Symbol(
        LabelDocument doc, BarcodeObject barcode, IReadOnlyDictionary<string, string>? data = null)
    {
        // Unsupported symbologies and data that cannot be resolved both give null, so callers
        // treat them like a code that cannot be drawn.
        if (!IsAutoWidth(barcode) || BindingResolver.Resolve(doc, barcode, data) is not { } text)
            return null;
        try
        {
            // Only BarcodeDataException becomes null; any other exception from the encoder reaches
            // the caller.
            return BarcodeEncoder.Encode(barcode, text);
        }
        catch (BarcodeDataException)
        {
            // data that cannot be encoded ends like a missing code
            return null;
        }
    }

    /// <summary>The number of module columns of the symbol.</summary>
    public static int? ModuleCount(
        LabelDocument doc, BarcodeObject barcode, IReadOnlyDictionary<string, string>? data = null) =>
        Symbol(doc, barcode, data)?.Columns;

    /// <summary>The width in mm that the code takes with its module width.</summary>
    public static decimal? SymbolWidthMm(
        LabelDocument doc, BarcodeObject barcode, IReadOnlyDictionary<string, string>? data = null) =>
        ModuleCount(doc, barcode, data) is { } modules
            ? DotsToMm(modules * ModuleDots(barcode.ModuleWidthMm, doc.Setup.Dpi), doc.Setup.Dpi)
            : null;

    /// <summary>The height in mm that the code takes with the module width.</summary>
    public static decimal? SymbolHeightMm(LabelDocument doc, BarcodeObject barcode) =>
        Symbol(doc, barcode)?.Rows is { } rows
            ? DotsToMm(rows * ModuleDots(barcode.ModuleWidthMm, doc.Setup.Dpi), doc.Setup.Dpi)
            : null;

    /// <summary>Whether the symbology is a matrix code.</summary>
    public static bool IsMatrix(BarcodeObject barcode) =>
        BarcodeEncoder.IsMatrix(barcode.Symbology);

    /// <summary>
    /// The module width in mm with which the code comes as close as it can to a given width.
    ///
    /// Worked out in dots: the module width is rounded to whole printer dots, so it gives exactly
    /// the modules that are printed.
    /// </summary>
    public static decimal? ModuleWidthForTarget(LabelDocument doc, BarcodeObject barcode, decimal targetWidthMm) =>
        ModuleCount(doc, barcode) is not { } modules ? null
            : DotsToMm(Math.Max(1, (int)Math.Round(
                targetWidthMm * doc.Setup.Dpi / Length.MmPerInch / modules,
                MidpointRounding.AwayFromZero)), doc.Setup.Dpi);

    /// <summary>
    /// Takes the width and height from the module width. The anchors decide which edge stays put when
    /// the code shrinks or grows. Returns whether the object changed.
    /// </summary>
    public static bool SyncWidth(
        LabelDocument doc, BarcodeObject barcode, bool anchorRight = false, bool anchorBottom = false)
    {
        // Without a module count the object is left untouched and the call reports no change.
        if (SymbolWidthMm(doc, barcode) is not { } width)
            return false;
        // When the symbol gives no row count, the current height is kept.
        var height = SymbolHeightMm(doc, barcode) ?? barcode.HeightMm;
        // Both sizes come from DotsToMm with three decimals, so syncing an unchanged code again
        // compares equal and writes nothing.
        if (width == barcode.WidthMm && height == barcode.HeightMm)
            return false;

        var box = ObjectBox.Of(barcode);
        // Height is applied first and width to the resulting box, so both changes reach the object
        // in one ApplyTo.
        if (height != barcode.HeightMm)
            box = LabelEditing.WithHeight(box, height, anchorBottom);
        LabelEditing.WithWidth(box, width, anchorRight).ApplyTo(barcode);
        return true;
    }

    /// <summary>
    /// The module width snapped to printer dots, in mm.
    /// </summary>
    public static decimal ModuleMm(LabelDocument doc, BarcodeObject barcode) =>
        DotsToMm(ModuleDots(barcode.ModuleWidthMm, doc.Setup.Dpi), doc.Setup.Dpi);

    /// <summary>
    /// The quiet zones, turned with the object — left and right always, top and bottom only where
    /// the symbology asks for them. Only the corners, the geometry itself, with no colour or display.
    /// </summary>
    public static IReadOnlyList<QuietZone> QuietZones(LabelDocument doc, BarcodeObject barcode)
    {
        if (ModuleCount(doc, barcode) is null)
            return [];

        // Zones use the module snapped to printer dots, not the stored width: 0.33 mm at 203 dpi
        // is 2.64 dots, rounded to 3, giving 0.375 mm.
        var module = ModuleMm(doc, barcode);
        var (left, right, top, bottom) = BarcodeEncoder.QuietZoneModules(barcode.Symbology);
        var box = ObjectBox.Of(barcode);
        var center = box.Center;
        var angle = (double)box.Rotation;

        double Mm(int modules) => (double)(modules * module);

        // Corners run (x0,y0), (x1,y0), (x1,y1), (x0,y1) and all turn about the object's centre,
        // so every zone follows the code's rotation.
        PointMm[] Zone(double x0, double y0, double x1, double y1) =>
        [
            LabelEditing.Rotate(new(x0, y0), center, angle),
            LabelEditing.Rotate(new(x1, y0), center, angle),
            LabelEditing.Rotate(new(x1, y1), center, angle),
            LabelEditing.Rotate(new(x0, y1), center, angle),
        ];

        var x = (double)box.X;
        var y = (double)box.Y;
        var w = (double)box.Width;
        var h = (double)box.Height;
        List<QuietZone> zones =
        [
            new("left", left * module, Zone(x - Mm(left), y, x, y + h)),
            new("right", right * module, Zone(x + w, y, x + w + Mm(right), y + h)),
        ];
        // Top and bottom zones reach from the outer edge of the left zone to that of the right
        // one, covering the corners; left and right zones only span the code's height.
        if (top > 0)
            zones.Add(new("top", top * module, Zone(x - Mm(left), y - Mm(top), x + w + Mm(right), y)));
        if (bottom > 0)
            zones.Add(new("bottom", bottom * module, Zone(x - Mm(left), y + h, x + w + Mm(right), y + h + Mm(bottom))));
        return zones;
    }

    /// <summary>
    /// Works out the width and height of every barcode from its module width. Returns whether any
    /// object changed.
    /// </summary>
    public static bool SyncAll(LabelDocument doc)
    {
        var changed = false;
        // Uses |= rather than || so every barcode is synced even after one has changed;
        // anchorRight and anchorBottom stay false here.
        foreach (var barcode in doc.Objects.OfType<BarcodeObject>())
            changed |= SyncWidth(doc, barcode);
        return changed;
    }
}
