using Welvaria.Core.Barcodes;
using Welvaria.Core.Editing;

namespace Welvaria.Core.Labels;

/// <summary>
/// Static rule checks run before proofing and printing. Validation never throws; it returns
/// a list of issues the caller decides how to present or enforce.
/// </summary>
public static class LabelValidator
{
    /// <summary>Resolutions (DPI) the supported printer families offer.</summary>
    public static readonly int[] SupportedDpi = [203, 300, 600];

    /// <summary>
    /// A non-positive label size ends validation at once, because every later check compares
    /// against the label's bounds.
    /// </summary>
    public static IReadOnlyList<ValidationIssue> Validate(LabelDocument doc)
    {
        var issues = new List<ValidationIssue>();
        var setup = doc.Setup;

        if (setup.WidthMm <= 0 || setup.HeightMm <= 0)
        {
            issues.Add(Error("label.size", "Label width and height must be greater than zero."));
            return issues;
        }

        // An unsupported DPI is reported, but the remaining checks still run.
        if (!SupportedDpi.Contains(setup.Dpi))
            issues.Add(Error("label.dpi", $"DPI {setup.Dpi} is not supported; use 203, 300 or 600."));

        CheckUniqueIds(doc, issues);
        CheckParts(doc, issues);
        CheckObjects(doc, issues);
        CheckSymbols(doc, issues);
        CheckImages(doc, issues);
        return issues;
    }

    /// <summary>
    /// Characters above ASCII that the printer's own font may not draw, so such text prints
    /// blank or as a wrong character. Warned here so the user sees why their text is missing —
    /// but only for fonts that print as printer text, not design fonts converted to an image.
    /// The message names why and how to fix it.
    /// </summary>
    private static void CheckSymbols(LabelDocument doc, List<ValidationIssue> issues)
    {
        // Characters above '~' (0x7E) count, which covers DEL and all non-ASCII; whitespace such
        // as a no-break space is skipped. Each character is listed once, and a null binding result
        // adds nothing to the text.
        foreach (var text in doc.Objects.OfType<TextObject>().Where(t => t.Font.Source == FontSource.PrinterResident))
        {
            // Sample bindings too, so bound text is checked as well.
            var distinct = (text.Value + BindingResolver.Resolve(doc, text, null))
                .Where(c => c > '~' && !char.IsWhiteSpace(c))
                .Distinct()
                .ToArray();
            if (distinct.Length == 0) continue;
            issues.Add(Warning("text.symbols",
                $"Text '{text.Name ?? text.Id}' has {string.Join(" ", distinct)}, which a printer font may not have " +
                "(it prints blank or as a wrong character). Use a Windows font: such text is sent as a picture " +
                "and prints as designed (Windows driver and all printer languages).",
                text.Id));
        }
    }

    /// <summary>
    /// An image object with no picture behind it prints nothing and proofs blank. Checked
    /// so the user is told plainly.
    /// </summary>
    private static void CheckImages(LabelDocument doc, List<ValidationIssue> issues)
    {
        foreach (var image in doc.Objects.OfType<ImageObject>())
        {
            var name = image.Name ?? image.Id;
            if (string.IsNullOrWhiteSpace(image.AssetName))
                issues.Add(Error("image.none", $"Image '{name}' has no picture; choose one in its properties.", image.Id));
            else if (!doc.Images.ContainsKey(image.AssetName))
                issues.Add(Error("image.missing",
                    $"Image '{name}': its picture '{image.AssetName}' is not in the label; choose it again.",
                    image.Id));
        }
    }

    private static void CheckUniqueIds(LabelDocument doc, List<ValidationIssue> issues)
    {
        // Parts and objects share one id space, compared case-sensitively. Each duplicated id is
        // reported once.
        var duplicateIds = doc.Parts.Select(p => p.Id).Concat(doc.Objects.Select(o => o.Id))
                              .GroupBy(id => id).Where(g => g.Count() > 1).Select(g => g.Key);
        foreach (var id in duplicateIds)
            issues.Add(Error("id.duplicate", $"Id '{id}' is used more than once.", id));

        // Field names collide regardless of case, matching the case-insensitive lookup used for
        // bindings.
        var duplicateFields = doc.Fields.GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                                 .Where(g => g.Count() > 1).Select(g => g.Key);
        foreach (var name in duplicateFields)
            issues.Add(Error("field.duplicate", $"Data field '{name}' is defined more than once."));
    }

    private static void CheckParts(LabelDocument doc, List<ValidationIssue> issues)
    {
        var labelBounds = doc.Setup.Bounds;
        foreach (var part in doc.Parts)
        {
            // A part with no size is not also checked against the label bounds.
            if (part.WidthMm <= 0 || part.HeightMm <= 0)
                issues.Add(Error("part.size", $"Part '{part.Name}' must have a positive size.", part.Id));
            else if (!labelBounds.Contains(part.Bounds))
                issues.Add(Error("part.outside", $"Part '{part.Name}' extends beyond the label.", part.Id));

            if (part.SafeMarginMm < 0 || part.SafeArea.Width <= 0 || part.SafeArea.Height <= 0)
                issues.Add(Error("part.margin", $"Part '{part.Name}' safe margin leaves no printable area.", part.Id));
        }

        // Each pair is tested once, and the overlap is attributed to the later part.
        for (var i = 0; i < doc.Parts.Count; i++)
            for (var j = i + 1; j < doc.Parts.Count; j++)
                if (doc.Parts[i].Bounds.Intersects(doc.Parts[j].Bounds))
                    issues.Add(Error("part.overlap", $"Parts '{doc.Parts[i].Name}' and '{doc.Parts[j].Name}' overlap.", doc.Parts[j].Id));
    }

    private static void CheckObjects(LabelDocument doc, List<ValidationIssue> issues)
    {
        var labelBounds = doc.Setup.Bounds;
        var knownFields = doc.Fields.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var obj in doc.Objects)
        {
            // The diamond corners bound rotated objects.
            var box = PrintedExtent(obj);
            var name = DisplayName(obj);

            // Being outside the label takes precedence. Part checks apply only to objects within
            // the label, and only when the label has parts.
            if (!labelBounds.Contains(box))
            {
                issues.Add(Error("object.outside", $"Object '{name}' extends beyond the label.", obj.Id));
            }
            else if (doc.Parts.Count > 0 && !doc.Parts.Any(p => p.SafeArea.Contains(box)))
            {
                // Touching two or more parts, or lying fully inside none, is a cut error. Inside
                // exactly one part but outside its safe area is only a warning.
                var crossesCut = doc.Parts.Count(p => p.Bounds.Intersects(box)) > 1
                                 || !doc.Parts.Any(p => p.Bounds.Contains(box));
                issues.Add(crossesCut
                    ? Error("object.crossesCut", $"Object '{name}' is not inside a single part and would be cut.", obj.Id)
                    : Warning("object.safeMargin", $"Object '{name}' is inside the safe margin of its part.", obj.Id));
            }

            if (obj is IBindable { FieldName: { } fieldName } && !knownFields.Contains(fieldName))
                issues.Add(Error("object.unknownField", $"Object '{name}' is bound to undefined field '{fieldName}'.", obj.Id));

            if (obj is BarcodeObject barcode)
                CheckBarcode(doc, barcode, name, issues);
        }
    }

    /// <summary>Best-effort human label for an object in issue text (name, else kind and position).</summary>
    private static string DisplayName(LabelObject obj)
    {
        if (!string.IsNullOrEmpty(obj.Name)) return obj.Name;
        return obj switch
        {
            TextObject t => "text \"" + (t.Value.Length > 20 ? t.Value[..20] + "…" : t.Value) + "\"",
            BarcodeObject b => SymbologyNames.DisplayName(b.Symbology) + " barcode",
            ShapeObject s => $"{s.Kind.ToString().ToLowerInvariant()} at {Mm.Format(s.X)},{Mm.Format(s.Y)} mm",
            LineObject l => $"line at {Mm.Format(l.X)},{Mm.Format(l.Y)} mm",
            _ => $"object at {Mm.Format(obj.X)},{Mm.Format(obj.Y)} mm",
        };
    }

    private static void CheckBarcode(LabelDocument doc, BarcodeObject barcode, string name, List<ValidationIssue> issues)
    {
        // An unsupported symbology stops here, so its data and quiet zones go unchecked.
        if (!BarcodeEncoder.IsSupported(barcode.Symbology))
        {
            issues.Add(Warning("barcode.unsupported",
                $"Barcode '{name}': {SymbologyNames.DisplayName(barcode.Symbology)} is shown but can't be printed yet.",
                barcode.Id));
            return;
        }

        var data = BindingResolver.Resolve(doc, barcode, null);
        var bound = barcode.FieldName is null ? "" : $" (sample value of field '{barcode.FieldName}')";
        // Only null counts as no value; an empty string still goes to the encoder.
        if (data is null)
        {
            issues.Add(Error("barcode.noValue", $"Barcode '{name}' has no value{bound}.", barcode.Id));
            return;
        }

        try
        {
            BarcodeEncoder.Encode(barcode, data);
        }
        catch (BarcodeDataException ex)
        {
            issues.Add(Error("barcode.invalidData", $"Barcode '{name}'{bound}: {ex.Message}", barcode.Id));
            return;
        }

        CheckScanning(doc, barcode, name, issues);
    }

    /// <summary>
    /// Whether a barcode would scan: its rotation, the GS1 human-readable text and its quiet zones.
    /// </summary>
    private static void CheckScanning(LabelDocument doc, BarcodeObject barcode, string name, List<ValidationIssue> issues)
    {
        var gs1 = doc.Setup.Compliance == ComplianceMode.Gs1;
        // Under GS1 compliance every scanning issue is an error; otherwise each one is a warning.
        ValidationIssue Issue(string code, string message) =>
            new(gs1 ? IssueSeverity.Error : IssueSeverity.Warning, code, message, barcode.Id);

        // Decimal remainder: 45 % 90 = 45 fails, while -90 and 270 give 0 and pass.
        if (barcode.Rotation % 90m != 0)
            issues.Add(Issue("barcode.rotation",
                $"Barcode '{name}' is rotated {barcode.Rotation}°. Printers rotate barcodes only in 90° steps (it will print unrotated), " +
                "and angled bars scan poorly. Use 0, 90, 180 or 270°."));

        if (gs1 && !barcode.ShowHumanReadable && BarcodeEncoder.Gs1RequiresText(barcode.Symbology))
            issues.Add(Issue("barcode.gs1Text",
                $"Barcode '{name}': GS1 requires the human-readable text under {SymbologyNames.DisplayName(barcode.Symbology)}; turn on Show text."));

        var (left, right, top, bottom) = BarcodeEncoder.QuietZoneModules(barcode.Symbology);
        var barcodeExtent = PrintedExtent(barcode);
        // Without parts, the whole label is the container. With parts, it is the first part fully
        // holding the barcode, or null when none does, which skips the edge check below.
        var container = doc.Parts.Count == 0 ? doc.Setup.Bounds : doc.Parts.FirstOrDefault(p => p.Bounds.Contains(barcodeExtent))?.Bounds;

        foreach (var zone in BarcodeGeometry.QuietZones(doc, barcode))
        {
            // The zone follows the barcode's rotation.
            var zoneExtent = Extent(zone.Corners);
            // Any side other than left, right or top is treated as bottom.
            var modules = zone.Side switch
            {
                "left" => left,
                "right" => right,
                "top" => top,
                _ => bottom
            };
            // The width is rounded to one decimal before formatting, so a 2.54 mm zone with 10
            // modules reports 2.5 mm.
            var metric = $"{Mm.Format(Math.Round(zone.WidthMm, 1))} mm ({modules}× {(BarcodeEncoder.IsMatrix(barcode.Symbology) ? "module size" : "bar width")})";

            // Cross the cut into another part and the barcode prints without its zone there.
            if (container is { } parent && !parent.Contains(zoneExtent))
                issues.Add(Issue("barcode.quietZoneEdge",
                    $"Barcode '{name}': the {zone.Side} quiet zone runs {(doc.Parts.Count > 0 ? "past the cut" : "off the label")}. " +
                    $"Leave {metric} clear so scanners find the barcode quickly."));

            // Any other object drawn inside the zone.
            foreach (var other in doc.Objects.Where(o => o != barcode && IntrudesInto(o, zoneExtent)))
                issues.Add(Issue("barcode.quietZone",
                    $"Barcode '{name}': '{DisplayName(other)}' is in the {zone.Side} quiet zone. " +
                    $"Keep {metric} clear so scanners find the barcode quickly."));
        }
    }

    /// <summary>Whether an object's drawn ink overlaps a quiet-zone rectangle placed on the label.</summary>
    private static bool IntrudesInto(LabelObject obj, Rect zone)
    {
        // A hollow shape shows no ink in its middle, so the zone may pass through it; a line
        // is checked as its segment widened by half its stroke.
        if (obj is LineObject line)
        {
            // A line counts when its centre segment meets the zone grown by half the stroke on
            // each side; a 0.4 mm stroke grows it by 0.2 mm.
            var handles = LabelEditing.HandlePositions(line);
            var half = (double)line.StrokeMm / 2d;
            return SegmentHitsRect(
                handles[EditHandle.LineStart], handles[EditHandle.LineEnd],
                (double)zone.X - half, (double)zone.Y - half,
                (double)zone.Right + half, (double)zone.Bottom + half);
        }
        if (obj is ShapeObject shape && !shape.Filled)
        {
            var extent = PrintedExtent(shape);
            if (!Overlaps(extent, zone)) return false;
            var hole = extent.Deflate(shape.StrokeMm);
            // If the stroke fills the shape there is no hole, so any overlap counts. Otherwise the
            // zone intrudes unless it lies wholly within the hole.
            return hole.Width <= 0 || hole.Height <= 0 || !hole.Contains(zone);
        }
        return Overlaps(PrintedExtent(obj), zone);
    }

    private static bool Overlaps(Rect a, Rect b)
        => a.Intersects(b);

    /// <summary>Whether a segment passes through the inside of a rectangle (Liang–Barsky).</summary>
    private static bool SegmentHitsRect(PointMm a, PointMm b, double left, double top, double right, double bottom)
    {
        // t0..t1 is the stretch of the segment still inside the rectangle, as a fraction from a
        // (0) to b (1). Each of the four edges narrows it.
        var t0 = 0d;
        var t1 = 1d;
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        foreach (var (dir, offset) in new[] { (-dx, a.X - left), (dx, right - a.X), (-dy, a.Y - top), (dy, bottom - a.Y) })
        {
            // A segment parallel to an edge and on or outside it can never enter.
            if (dir == 0d) { if (offset <= 0d) return false; continue; }
            var t = offset / dir;
            if (dir < 0d) t0 = Math.Max(t0, t); else t1 = Math.Min(t1, t);
            // An empty or single-point range means the segment at most touches the rectangle,
            // which is not a hit.
            if (t0 >= t1) return false;
        }
        return true;
    }

    private static Rect Extent(IReadOnlyList<PointMm> corners)
    {
        // Coordinates are rounded to 0.001 mm, so rotation noise such as 50.0000000001 compares
        // equal to an exact edge at 50.
        var x = RoundMm(corners.Min(c => c.X));
        var y = RoundMm(corners.Min(c => c.Y));
        return new Rect(x, y, RoundMm(corners.Max(c => c.X)) - x, RoundMm(corners.Max(c => c.Y)) - y);
    }

    /// <summary>Where an object is actually drawn — the bounds of its corners for a rotated object.</summary>
    private static Rect PrintedExtent(LabelObject obj) => Extent(LabelEditing.Corners(ObjectBox.Of(obj)));

    private static ValidationIssue Error(string code, string message, string? id = null)
        => new(IssueSeverity.Error, code, message, id);

    private static ValidationIssue Warning(string code, string message, string? id = null)
        => new(IssueSeverity.Warning, code, message, id);

    /// <summary>
    /// Decimal rounding defaults to banker's rounding: 0.0005 becomes 0.000, and 0.0015 becomes
    /// 0.002.
    /// </summary>
    internal static decimal RoundMm(double v) => Math.Round((decimal)v, 3);
}
