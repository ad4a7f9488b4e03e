using Welvaria.Core.Editing;
using Welvaria.Core.Labels;

namespace Welvaria.Core.Import;

/// <summary>
/// Shared machinery for the printer-language importers: a document in
/// millimetres, dot→mm conversion, placement by rotation, and the report of
/// what was preserved, rebuilt and dropped.
/// </summary>
internal sealed class ImportBuilder
{
    public ImportBuilder(int dpi, string name)
    {
        Dpi = dpi;
        // A 1 × 1 mm setup holds until Finish sets the real size.
        Doc = new LabelDocument
        {
            Name = name,
            Setup = new LabelSetup { WidthMm = 1, HeightMm = 1, Dpi = dpi },
        };
    }

    public LabelDocument Doc { get; }
    public int Dpi { get; }

    private readonly Dictionary<string, int> _skipped = new();
    private readonly List<string> _notes = new();
    private readonly List<(LabelObject Object, decimal XMm, decimal YMm, int Turns, bool FromBottom)>
        _placements = new();
    private readonly List<(LabelObject Object, Action<LabelObject> Place)> _deferred = new();

    /// <summary>Dots → millimetres at the label's dot density.</summary>
    public decimal Mm(decimal dots) => Math.Round(dots * 25.4m / Dpi, 3);

    /// <summary>
    /// Place an upright object about its lower-left corner, rotated about it —
    /// the printed convention of both formats.
    /// </summary>
    public static void PlaceAboutLowerLeft(LabelObject obj, decimal pivotX, decimal pivotY, decimal degrees)
        => PlaceAbout(obj, pivotX, pivotY, degrees, fromTop: false);

    /// <summary>
    /// Place an upright object about its upper-left corner, rotated about it.
    /// </summary>
    public static void PlaceAboutTopLeft(LabelObject obj, decimal pivotX, decimal pivotY, decimal degrees)
        => PlaceAbout(obj, pivotX, pivotY, degrees, fromTop: true);

    private static void PlaceAbout(LabelObject obj, decimal pivotX, decimal pivotY,
                                   decimal degrees, bool fromTop)
    {
        var w = (double)obj.WidthMm;
        double h = (double)obj.HeightMm;
        var anchor = new PointMm((double)pivotX, (double)pivotY);
        // The centre of the upright object: half a width right of the anchor, and half a height
        // below it (top-left) or above it (lower-left).
        var uprightCentre = new PointMm(anchor.X + w / 2, fromTop ? anchor.Y + h / 2 : anchor.Y - h / 2);
        // Rotating that centre about the anchor gives the centre after the turn; the bounds stay
        // unrotated around it.
        var centre = LabelEditing.Rotate(uprightCentre, anchor, (double)degrees);
        obj.X = Math.Round((decimal)(centre.X - w / 2), 3);
        obj.Y = Math.Round((decimal)(centre.Y - h / 2), 3);
        // Decimal % keeps the dividend's sign, so this folds any angle into [0, 360), e.g. -90 →
        // 270.
        obj.Rotation = ((degrees % 360) + 360) % 360;
    }

    /// <summary>
    /// Add an object whose position the format's rotation anchor determines:
    /// the point is where the object's anchor is before its rotation, in dots,
    /// and <paramref name="turns"/> counts 90° clockwise quarter-turns. The
    /// bounds are fixed — the final pass below re-anchors each placement from
    /// them once the content's height is known, so that a 180° turn up from the
    /// bottom edge sits at the foot rather than wherever the tallest upright
    /// object happened to end. Pass <paramref name="fromBottom"/> for formats
    /// (ZPL) whose Y is measured from the label's bottom.
    /// </summary>
    public void Add(LabelObject obj, decimal xDots, decimal yDots, int turns, bool fromBottom = false)
    {
        obj.X = Mm(xDots);
        obj.Y = Mm(yDots);
        Doc.Objects.Add(obj);
        // Turns are folded into 0–3, e.g. -1 → 3. X and Y set above are provisional; Finish
        // re-places the object from these stored millimetres.
        _placements.Add((obj, Mm(xDots), Mm(yDots), ((turns % 4) + 4) % 4, fromBottom));
    }

    /// <summary>
    /// Add an object whose bounds and rotation the format states directly (an
    /// ELX scale element: a rectangle and an angle), rather than an anchor.
    /// </summary>
    public void AddUnrotated(LabelObject obj) => Doc.Objects.Add(obj);

    /// <summary>
    /// Add an object whose bounds depend on the document, counted after every
    /// other object — an ELX scale element, whose shape is the rest of the
    /// record over the label width. The callback is given the object once the
    /// content-derived height is known.
    /// </summary>
    public void AddDeferred(LabelObject obj, Action<LabelObject> place)
    {
        Doc.Objects.Add(obj);
        _deferred.Add((obj, place));
    }

    /// <summary>
    /// Bind an object to a named data field, creating the field (with the
    /// format's value, if one is given, as its sample) if it has none yet; two objects bound to
    /// the same name share one field.
    /// </summary>
    public void Bind(LabelObject obj, string fieldName, string? sample = null)
    {
        // Only the first binding's sample is kept; later binds to the same name leave it
        // unchanged.
        if (LabelFields.Find(Doc, fieldName) is null)
            Doc.Fields.Add(new DataField
            {
                Name = fieldName,
                SampleValue = string.IsNullOrEmpty(sample) ? null : sample,
            });
        LabelFields.SetFieldName(obj, fieldName);
    }

    /// <summary>
    /// Repeats are counted per description and reported once each, sorted, by Finish.
    /// </summary>
    public void Skip(string what) => _skipped[what] = _skipped.GetValueOrDefault(what) + 1;
    public void Note(string message) => _notes.Add(message);

    public ImportResult Finish(decimal? widthMm, decimal? heightMm, string widthSource, string heightSource,
                               Action<LabelDocument>? beforeNaming = null, bool originAtBottom = false)
    {
        var height = heightMm;
        // Runs before the placement pass, which reads every object's WidthMm and HeightMm.
        BarcodeGeometry.SyncAll(Doc);

        // Place each object by its rotation about its anchor. The rotation may
        // change its extent, so the bounds go on only after the rotation is set.
        foreach (var (obj, x, y, turns, fromBottom) in _placements)
        {
            obj.Rotation = turns * 90;
            // With fromBottom, y is the visual bottom edge, so the visual height is subtracted. A
            // quarter turn shows WidthMm as height. E.g. y = 50 and HeightMm = 10 upright give
            // yTop = 40.
            var yTop = fromBottom ? y - (turns % 2 == 0 ? obj.HeightMm : obj.WidthMm) : y;
            if (turns % 2 == 0)
            {
                obj.X = x;
                obj.Y = yTop;
            }
            else
            {
                // a quarter turn swaps the bounds: keep the centre the anchor implies
                var centreX = x + obj.HeightMm / 2;
                // The turned box spans HeightMm across and WidthMm down from (x, yTop). E.g. 20 ×
                // 5 at (10, 0) has centre (12.5, 10), so its bounds start at (2.5, 7.5).
                var centreY = yTop + obj.WidthMm / 2;
                obj.X = Math.Round(centreX - obj.WidthMm / 2, 3);
                obj.Y = Math.Round(centreY - obj.HeightMm / 2, 3);
            }
        }

        // Objects that place themselves against the document's finished bounds.
        foreach (var (obj, place) in _deferred)
            place(obj);

        // Size the label to its content where the file does not, then shift the
        // content so nothing falls below the top edge.
        if (originAtBottom)
        {
            // Here Y grows negative above the bottom origin, so the lowest visual top is the
            // furthest point up. An empty document falls back to -10, giving a 12 mm length.
            var low = Doc.Objects.Select(VisualTop).DefaultIfEmpty(-10).Min();
            // an explicitly set length (a .prw header field) stays as set
            height ??= Math.Ceiling(-low + 2);
            // The shift applies even to an explicit length, turning bottom-relative Y into
            // top-relative Y.
            foreach (var o in Doc.Objects)
                o.Y = Math.Round(o.Y + height.Value, 3);
        }

        // Callers whose names are positional (the .prw field columns) rename
        // here, before the default accounting of unnamed objects below.
        beforeNaming?.Invoke(Doc);

        // Every object gets a readable default name, so the layers panel can
        // identify an imported label exactly as it does a hand-made one.
        foreach (var o in Doc.Objects.Where(o => o.Name is null))
        {
            var kind = o switch
            {
                TextObject => "Text",
                BarcodeObject => "Barcode",
                ShapeObject { Kind: ShapeKind.Ellipse } => "Ellipse",
                ShapeObject => "Rectangle",
                LineObject => "Line",
                _ => "Object",
            };
            o.Name = ObjectFactory.NextName(kind, Doc.Objects);
        }

        // Negative extents count as zero. An empty document falls back to 10, giving 12 mm.
        // Content reaching 47.3 gives ceil(49.3) = 50.
        var used = Doc.Objects.Select(o => o.X + Math.Max(o.WidthMm, 0)).DefaultIfEmpty(10).Max();
        var reached = Doc.Objects.Select(o => o.Y + Math.Max(o.HeightMm, 0)).DefaultIfEmpty(10).Max();
        Doc.Setup.WidthMm = widthMm ?? Math.Ceiling(used + 2);
        Doc.Setup.HeightMm = height ?? Math.Ceiling(reached + 2);

        // This tests the argument, so the note appears even when the bottom-origin pass derived
        // the length.
        if (widthMm == null)
            _notes.Add($"No label width ({widthSource}) in the file; width taken from the content.");
        if (heightMm == null)
            _notes.Add($"No label length ({heightSource}) in the file; length taken from the content.");

        BarcodeGeometry.SyncAll(Doc);

        foreach (var (what, count) in _skipped.OrderBy(s => s.Key))
            _notes.Add(count == 1 ? $"Skipped: {what}." : $"Skipped: {what} (×{count}).");

        return new ImportResult(Doc, _notes);
    }

    /// <summary>The top edge an object presents once its rotation is applied.</summary>
    private static decimal VisualTop(LabelObject obj)
    {
        // Only exact quarter turns count as sideways; 45° is handled as upright.
        bool sideways = obj.Rotation % 180 == 90;
        // A negative height puts the visual top at Y + HeightMm.
        if (!sideways) return obj.Y + Math.Min(obj.HeightMm, 0);
        // a quarter turn swaps the extent: the visible top is half a width
        // above the bounds' centre
        return obj.Y + obj.HeightMm / 2 - Math.Abs(obj.WidthMm) / 2;
    }

    /// <summary>
    /// The rendered height a barcode of this bar height has: the bar dots, plus
    /// a quarter more for the human-readable line of a linear symbol.
    /// </summary>
    public decimal LinearBarcodeHeight(BarcodeObject barcode, int barDots)
        => Mm(barcode.ShowHumanReadable && Barcodes.BarcodeEncoder.IsLinear(barcode.Symbology)
            ? barDots * 5m / 4 : barDots);
}
