/*
 * Tests cover three areas: barcode geometry, object creation, and label checks. BarcodeGeometry
 * turns a module width into a barcode's width at the label's dpi, and lays out quiet zones that
 * turn with the barcode. ObjectFactory turns a tap or a drag into a named, snapped object placed
 * inside the label. LabelValidator reports one coded issue per fault. The fault theory starts from
 * Clean() and applies exactly one change, so each issue code has to come out alone.
 */
using Welvaria.Core.Editing;
using Welvaria.Core.Labels;

namespace Welvaria.Core.Tests;

public class ObjectsAndChecksTests
{
    // "123456" is Code 128 start C, three pairs, check and stop: 68 modules.
    private static BarcodeObject Code128() =>
        new() { Symbology = Symbology.Code128, Value = "123456", X = 10, Y = 20, WidthMm = 30, HeightMm = 10 };

    [Fact]
    public void Barcode_width_follows_its_module_width()
    {
        // At 300 dpi, 0.254 mm is exactly 3 dots, so 68 modules are 204 dots, which is 204 × 25.4
        // / 300 = 17.272 mm.
        var doc = new LabelDocument { Setup = { Dpi = 300 } };
        var barcode = Code128();
        barcode.ModuleWidthMm = 0.254m; // 3 dots
        // SyncWidth reports whether it changed anything. It returns true on the first call and
        // false once the width already matches the module width.
        Assert.True(BarcodeGeometry.SyncWidth(doc, barcode));
        Assert.Equal(17.272m, barcode.WidthMm);
        Assert.False(BarcodeGeometry.SyncWidth(doc, barcode));

        // At 6 dots, 6 × 68 = 408 dots, which is 34.544 mm. With the right edge anchored, X moves
        // left by the growth, from 10 to 10 + 17.272 − 34.544.
        barcode.ModuleWidthMm = 0.5m; // 6 dots, the right edge held
        Assert.True(BarcodeGeometry.SyncWidth(doc, barcode, anchorRight: true));
        Assert.Equal((34.544m, 10m + 17.272m - 34.544m), (barcode.WidthMm, barcode.X));
    }

    [Fact]
    public void Dragging_out_a_barcode_sets_the_module_width_that_fits()
    {
        // The drag from (10, 10) to (40, 25) gives 30 mm to fit and a 15 mm height, which is kept.
        // The width becomes whole modules in whole dots, so it overshoots the dragged 30 mm.
        var doc = new LabelDocument();
        var barcode = (BarcodeObject)ObjectFactory.Create(NewObjectKind.Barcode, new(10, 10), new(40, 25), doc);
        // 30 mm over 68 modules at 203 dpi is 3.5 dots, so 4 dots: 0.5 mm, and 272 dots across.
        Assert.Equal((0.5m, 34.033m, 15m), (barcode.ModuleWidthMm, barcode.WidthMm, barcode.HeightMm));
    }

    [Theory]
    [InlineData(0, 7.5, 20, 10, 30)]
    [InlineData(90, 20, 7.5, 30, 10)]
    public void Quiet_zones_turn_with_the_barcode(decimal rotation, double left, double top, double right, double bottom)
    {
        var barcode = Code128();
        barcode.Rotation = rotation;
        // 10 modules of 0.25 mm left of the code; turned 90° about the centre (25, 25), above it.
        var zone = BarcodeGeometry.QuietZones(new LabelDocument(), barcode).Single(z => z.Side == "left").Corners;
        // Corners come from a rotation in floating point, so the bounding box is rounded to six
        // places before comparing.
        Assert.Equal((left, top, right, bottom),
            (Math.Round(zone.Min(c => c.X), 6), Math.Round(zone.Min(c => c.Y), 6), Math.Round(zone.Max(c => c.X), 6), Math.Round(zone.Max(c => c.Y), 6)));
    }

    [Theory]
    [InlineData(NewObjectKind.Text, 95, 48, "Text 4", 60, 44, 40, 6)]
    [InlineData(NewObjectKind.Rectangle, 95, 48, "Rectangle 1", 80, 40, 20, 10)]
    [InlineData(NewObjectKind.Ellipse, 95, 48, "Ellipse 1", 85, 35, 15, 15)]
    [InlineData(NewObjectKind.Barcode, 95, 48, "Barcode 1", 82.983, 35, 17.017, 15)]
    [InlineData(NewObjectKind.Line, 20.04, 30.96, "Line 1", 20, 31, 30, 0)]
    public void A_tap_adds_a_named_object_of_default_size_inside_the_label(
        NewObjectKind kind, double x, double y, string name, double ex, double ey, double ew, double eh)
    {
        // Existing names steer numbering. Text 1 and Text 3 give Text 4, the next after the
        // highest rather than the gap. A Rectangle suffix beyond int range and the Ellipse name
        // both leave number 1 free.
        var doc = new LabelDocument { Objects = { new TextObject { Name = "Text 1" }, new TextObject { Name = "Text 3" }, new TextObject { Name = "Rectangle 99999999999" }, new TextObject { Name = "Ellipse \u0663" } } };
        // A drag of half a millimetre counts as a tap, so default sizes apply. At (95, 48) on the
        // 100 × 50 mm label, a 40 × 6 text would overhang, so it is pushed back to 100 − 40 = 60
        // and 50 − 6 = 44; the other boxes are handled alike. The line has no height and is only
        // snapped, from (20.04, 30.96) to (20, 31).
        var obj = ObjectFactory.Create(kind, new(x, y), new(x + 0.5, y + 0.5), doc);
        Assert.Equal((name, (decimal)ex, (decimal)ey, (decimal)ew, (decimal)eh), (obj.Name, obj.X, obj.Y, obj.WidthMm, obj.HeightMm));
    }

    [Theory]
    [InlineData(NewObjectKind.Text, 30.2, 25.04, 40.02, 12.96, 30.2, 13, 9.8, 12.1)]
    [InlineData(NewObjectKind.Ellipse, 30.2, 25.04, 31.4, 25.1, 30.2, 25, 1.2, 0.5)]
    [InlineData(NewObjectKind.Line, 30.2, 25.04, 10.02, 12.96, 30.2, 25, -20.2, -12)]
    public void A_drag_gives_the_snapped_box(
        NewObjectKind kind, double x0, double y0, double x1, double y1, double ex, double ey, double ew, double eh)
    {
        // Boxes take the snapped corners in either order and keep a positive size. A line keeps
        // its direction, so dragging up and left gives a negative width and height: 10 − 30.2 =
        // −20.2 and 13 − 25 = −12. A near-flat ellipse drag still comes out 0.5 mm tall.
        var obj = ObjectFactory.Create(kind, new(x0, y0), new(x1, y1), new LabelDocument());
        Assert.Equal(((decimal)ex, (decimal)ey, (decimal)ew, (decimal)eh), (obj.X, obj.Y, obj.WidthMm, obj.HeightMm));
    }

    /// <summary>A 100 × 50 mm label at 203 dpi with nothing wrong on it.</summary>
    private static LabelDocument Clean() => new()
    {
        Fields = { new DataField { Name = "Lot", SampleValue = "LOT42" } },
        Objects =
        {
            new TextObject { Name = "Title", Value = "Hello", X = 5, Y = 5, WidthMm = 40, HeightMm = 6 },
            new BarcodeObject { Name = "Code", Symbology = Symbology.Code128, FieldName = "Lot", X = 10, Y = 20, WidthMm = 30, HeightMm = 10 },
            new ShapeObject { Name = "Box", X = 60, Y = 5, WidthMm = 20, HeightMm = 10 },
            new LineObject { Name = "Rule", X = 60, Y = 30, WidthMm = 30 },
            new ImageObject { Name = "Logo", AssetName = "logo", X = 5, Y = 35, WidthMm = 10, HeightMm = 10 },
        },
        Images = { ["logo"] = [1] },
    };

    [Fact]
    public void A_clean_label_gives_no_issues() => Assert.Empty(LabelValidator.Validate(Clean()));

    [Theory]
    [InlineData("label.size")]
    [InlineData("label.dpi")]
    [InlineData("id.duplicate")]
    [InlineData("field.duplicate")]
    [InlineData("object.outside")]
    [InlineData("object.crossesCut")]
    [InlineData("object.safeMargin")]
    [InlineData("object.unknownField")]
    [InlineData("barcode.invalidData")]
    [InlineData("barcode.quietZone")]
    [InlineData("barcode.quietZoneEdge")]
    [InlineData("image.missing")]
    public void Each_fault_is_reported(string code)
    {
        var doc = Clean();
        var (text, barcode, box) = ((TextObject)doc.Objects[0], (BarcodeObject)doc.Objects[1], doc.Objects[2]);
        // Cut and safe-margin faults need parts: two 50 × 50 mm parts side by side, with the cut
        // at X = 50 and a 1 mm margin each.
        if (code.StartsWith("object.c") || code.StartsWith("object.s"))
            doc.Parts.AddRange([new LabelPart { Name = "A", WidthMm = 50, HeightMm = 50, SafeMarginMm = 1 },
                                new LabelPart { Name = "B", X = 50, WidthMm = 50, HeightMm = 50, SafeMarginMm = 1 }]);
        // Each change breaks one rule: a zero height, a 150 dpi setting, a shared Id, a field name
        // differing only in case, or text running to 110 mm on the 100 mm label. The rest: the 20
        // mm box spanning 45–65 across the cut, text inside the 1 mm margin, an unknown field, or
        // the LOT42 sample used as EAN-13 data. Also: the box put just right of the barcode's edge
        // at 40, the barcode at X = 1 with its left quiet zone past the label edge, or the image
        // asset removed.
        Action change = code switch
        {
            "label.size" => () => doc.Setup.HeightMm = 0,
            "label.dpi" => () => doc.Setup.Dpi = 150,
            "id.duplicate" => () => box.Id = text.Id,
            "field.duplicate" => () => doc.Fields.Add(new DataField { Name = "LOT" }),
            "object.outside" => () => text.X = 70,
            "object.crossesCut" => () => box.X = 45,
            "object.safeMargin" => () => text.X = 0.5m,
            "object.unknownField" => () => text.FieldName = "Nope",
            "barcode.invalidData" => () => barcode.Symbology = Symbology.Ean13,
            "barcode.quietZone" => () => (box.X, box.Y) = (41, 20),
            "barcode.quietZoneEdge" => () => barcode.X = 1,
            _ => () => doc.Images.Clear(),
        };
        change();
        // Assert.Single ensures the change raises this issue and no other.
        Assert.Equal(code, Assert.Single(LabelValidator.Validate(doc)).Code);
    }

    [Fact]
    public void Scanning_advice_blocks_only_under_gs1_compliance()
    {
        var doc = Clean();
        // Moving the barcode to X = 1 raises only the quiet-zone-edge issue. It stays a warning
        // until GS1 compliance turns it into an error.
        doc.Objects[1].X = 1;
        Assert.Equal(IssueSeverity.Warning, Assert.Single(LabelValidator.Validate(doc)).Severity);
        doc.Setup.Compliance = ComplianceMode.Gs1;
        Assert.Equal(IssueSeverity.Error, Assert.Single(LabelValidator.Validate(doc)).Severity);
    }
}
