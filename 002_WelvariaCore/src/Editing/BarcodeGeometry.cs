using Welvaria.Core.Barcodes;
using Welvaria.Core.Labels;

namespace Welvaria.Core.Editing;

/// <summary>
/// Eine ruhige Zone an einer Seite des Barcodes, rotiert um den Mittelpunkt des Objekts (alle vier Ecken in mm).
/// </summary>
public sealed record QuietZone(string Side, decimal WidthMm, IReadOnlyList<PointMm> Corners);

/// <summary>
/// Die Geometrie eines Barcodes, abgeleitet aus seiner Modulbreite.
///
/// Das Symbol ist eine Zahl von Modulen. Diese Klasse modelliert die Beziehung zwischen der
/// <b>Modulbreite</b> in mm (der Eigenschaft des Objekts) und seiner <b>Breite in mm</b> (die sich
/// daraus ergibt) — und das in beide Richtungen:
/// <list type="bullet">
///   <item><em>Modulbreite ändern → Breite folgt.</em> Macht der Designer die Strichdichte feiner,
///         wird der Code schmaler.</item>
///   <item><em>Breite ändern → Modulbreite folgt.</em> Zieht er den Code auf eine vorgegebene Breite,
///         wird sein Modul breiter und damit besser druckbar.</item>
/// </list>
/// </summary>
public static class BarcodeGeometry
{
    /// <summary>Ob die Breite nach der Modulbreite gerechnet werden kann — die Symbologie wird vom Encoder unterstützt.</summary>
    public static bool IsAutoWidth(BarcodeObject barcode) =>
        BarcodeEncoder.IsSupported(barcode.Symbology);

    /// <summary>
    /// Die Modulbreite auf ganze Druckerpunkte gerundet (Mitte weg von null, mindestens ein Punkt).
    /// Unterhalb der Auflösung des Druckers ist eine feinere Modulbreite wirkungslos.
    /// </summary>
    public static int ModuleDots(decimal moduleWidthMm, int dpi) =>
        Math.Max(1, (int)Math.Round(moduleWidthMm * dpi / Length.MmPerInch, MidpointRounding.AwayFromZero));

    /// <summary>Umrechnung von Punkten in mm, gerundet auf drei Nachkommastellen.</summary>
    public static decimal DotsToMm(int dots, int dpi) =>
        Math.Round(dots * Length.MmPerInch / dpi, 3);

    /// <summary>
    /// Das Symbol so, wie der Drucker es sieht — <c>null</c>, wenn die Symbologie nicht unterstützt wird,
    /// sich keine Daten auflösen lassen oder die Daten nicht kodierbar sind.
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
            // nicht kodierbare Daten enden wie der fehlende Code
            return null;
        }
    }

    /// <summary>Die Zahl der Modulspalten des Symbols.</summary>
    public static int? ModuleCount(
        LabelDocument doc, BarcodeObject barcode, IReadOnlyDictionary<string, string>? data = null) =>
        Symbol(doc, barcode, data)?.Columns;

    /// <summary>Die Breite in mm, die der Code mit seiner Modulbreite annimmt.</summary>
    public static decimal? SymbolWidthMm(
        LabelDocument doc, BarcodeObject barcode, IReadOnlyDictionary<string, string>? data = null) =>
        ModuleCount(doc, barcode, data) is { } modules
            ? DotsToMm(modules * ModuleDots(barcode.ModuleWidthMm, doc.Setup.Dpi), doc.Setup.Dpi)
            : null;

    /// <summary>Die Höhe in mm, die der Code mit der Modulbreite annimmt.</summary>
    public static decimal? SymbolHeightMm(LabelDocument doc, BarcodeObject barcode) =>
        Symbol(doc, barcode)?.Rows is { } rows
            ? DotsToMm(rows * ModuleDots(barcode.ModuleWidthMm, doc.Setup.Dpi), doc.Setup.Dpi)
            : null;

    /// <summary>Ob die Symbologie ein Matrixcode ist.</summary>
    public static bool IsMatrix(BarcodeObject barcode) =>
        BarcodeEncoder.IsMatrix(barcode.Symbology);

    /// <summary>
    /// Die Modulbreite in mm, mit der der Code eine gegebene Breite möglichst genau erreicht.
    ///
    /// Über die Punkte formuliert: die Modulbreite wird auf ganze Druckerpunkte gerundet, also entstehen
    /// genau die Module, die auch gedruckt werden.
    /// </summary>
    public static decimal? ModuleWidthForTarget(LabelDocument doc, BarcodeObject barcode, decimal targetWidthMm) =>
        ModuleCount(doc, barcode) is not { } modules ? null
            : DotsToMm(Math.Max(1, (int)Math.Round(
                targetWidthMm * doc.Setup.Dpi / Length.MmPerInch / modules,
                MidpointRounding.AwayFromZero)), doc.Setup.Dpi);

    /// <summary>
    /// Breite und Höhe nach der Modulbreite übernehmen. Die Anker bestimmen, welche Kante beim Schrumpfen
    /// oder Wachsen stehen bleibt. Gibt zurück, ob sich das Objekt geändert hat.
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
    /// Die an den Druckerpunkt gerastete Modulbreite in mm.
    /// </summary>
    public static decimal ModuleMm(LabelDocument doc, BarcodeObject barcode) =>
        DotsToMm(ModuleDots(barcode.ModuleWidthMm, doc.Setup.Dpi), doc.Setup.Dpi);

    /// <summary>
    /// Die um die Drehung des Objekts rotierten ruhigen Zonen — links und rechts immer, oben und unten nur,
    /// wo die Symbologie sie verlangt. Nur die Ecken, die Geometrie selbst, ohne Farbe und Anzeige.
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
    /// Die Breite und Höhe jedes Barcodes nach seiner Modulbreite rechnen. Gibt zurück, ob sich ein
    /// Objekt geändert hat.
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
