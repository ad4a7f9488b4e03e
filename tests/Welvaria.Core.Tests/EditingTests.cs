/*
 * Checks editing on the label: moving with snapping, resizing by handle with or without keeping
 * aspect, rotating toward the pointer, dragging line ends, hit testing and marquee selection,
 * z-order, copy and paste between labels, duplicating, undo history, and adding, renaming and
 * removing fields. Geometry is in millimetres on ObjectBox(x, y, width, height, rotation),
 * compared by value.
 */
using Welvaria.Core.Editing;
using Welvaria.Core.Labels;

namespace Welvaria.Core.Tests;

public class EditingTests
{
    /// <summary>
    /// A 10 × 5 box at the origin, not rotated, shared by the geometry tests.
    /// </summary>
    private static readonly ObjectBox Box = new(0, 0, 10, 5, 0);

    [Fact]
    public void Move_snaps_to_the_grid()
        => Assert.Equal(new ObjectBox(1, -2.1m, 10, 5, 0), LabelEditing.Moved(Box, 1.04, -2.06));

    [Theory]
    [InlineData(EditHandle.SE, 14, 6, true, 0, 0, 14, 7)]
    [InlineData(EditHandle.SE, 14, 6, false, 0, 0, 14, 6)]
    [InlineData(EditHandle.NW, -4, -1, true, -4, -2, 14, 7)]
    [InlineData(EditHandle.E, 14, 6, true, 0, 0, 14, 5)]
    [InlineData(EditHandle.NW, 20, 20, false, 9.5, 4.5, 0.5, 0.5)]
    public void Resize_keeps_aspect_on_a_corner(EditHandle handle, double px, double py, bool keep,
        double x, double y, double w, double h)
        => Assert.Equal(new ObjectBox((decimal)x, (decimal)y, (decimal)w, (decimal)h, 0),
            LabelEditing.Resized(Box, handle, new PointMm(px, py), keep));

    [Theory]
    [InlineData(15, 1.5, false, 84)]
    [InlineData(15, 1.5, true, 90)]
    [InlineData(0, -2.5, false, 315)]
    public void Rotate_follows_the_pointer(double px, double py, bool snap, double degrees)
        => Assert.Equal((decimal)degrees, LabelEditing.Rotated(Box, new PointMm(px, py), snap).Rotation);

    [Fact]
    public void Line_ends_move()
    {
        var line = new ObjectBox(0, 0, 10, 0, 0);
        // Moving the start to (2, 2) keeps the end at (10, 0), so the vector is (8, −2). The
        // snapped end at (10, 3) becomes level, keeping the length √109 ≈ 10.4.
        Assert.Equal(new ObjectBox(2, 2, 8, -2, 0), LabelEditing.LineEndMoved(line, EditHandle.LineStart, new(2, 2), false));
        Assert.Equal(new ObjectBox(0, 0, 10.4m, 0, 0), LabelEditing.LineEndMoved(line, EditHandle.LineEnd, new(10, 3), true));
    }

    [Fact]
    public void Hit_test_and_band_select()
    {
        var doc = new LabelDocument();
        var under = new ShapeObject { WidthMm = 10, HeightMm = 10 };
        var over = new ShapeObject { X = 5, Y = 5, WidthMm = 10, HeightMm = 10 };
        // Rotated 90° about its centre (30, 1), this object covers x 29–31 and y −9–11.
        var turned = new ShapeObject { X = 20, Y = 0, WidthMm = 20, HeightMm = 2, Rotation = 90 };
        var line = new LineObject { Y = 30, WidthMm = 20, StrokeMm = 0.2m };
        doc.Objects.AddRange([under, over, turned, line]);

        // Where objects overlap, the later one in the list, the one on top, is hit.
        Assert.Same(over, LabelEditing.HitTest(doc, new(7, 7), 0.5));
        Assert.Same(under, LabelEditing.HitTest(doc, new(2, 2), 0.5));
        // (30, 9) is inside the turned shape; (38, 1) is inside its unrotated box but not the
        // rotated one.
        Assert.Same(turned, LabelEditing.HitTest(doc, new(30, 9), 0.5));
        Assert.Null(LabelEditing.HitTest(doc, new(38, 1), 0.5));
        // The line runs along y = 30. A point 0.4 from it is within the 0.5 tolerance; one 2 away
        // is not.
        Assert.Same(line, LabelEditing.HitTest(doc, new(10, 30.4), 0.5));
        Assert.Null(LabelEditing.HitTest(doc, new(10, 28), 0.5));

        // The corners may be given in any order. The second marquee catches the turned shape by
        // its rotated extent.
        Assert.Equal([under, over], LabelEditing.InMarquee(doc, new(16, 16), new(0, 0)));
        Assert.Equal([turned], LabelEditing.InMarquee(doc, new(28, -10), new(32, 12)));
    }

    [Fact]
    public void Z_order_brings_to_front_and_sends_to_back()
    {
        LabelObject a = new ShapeObject(), b = new ShapeObject(), c = new ShapeObject();
        var doc = new LabelDocument { Objects = [a, b, c] };

        // The result says whether the order changed, so moving a front object to the front again
        // returns false.
        Assert.True(ZOrder.BringToFront(doc, [a]));
        Assert.Equal([b, c, a], doc.Objects);
        Assert.False(ZOrder.BringToFront(doc, [a]));
        // Several objects sent back keep their order in the document (c before a), not the order
        // in which they were passed.
        Assert.True(ZOrder.SendToBack(doc, [a, c]));
        Assert.Equal([c, a, b], doc.Objects);
    }

    [Fact]
    public void Paste_into_another_label_brings_fields_and_pictures()
    {
        var source = LabelModelTests.Sample();
        var target = new LabelDocument();
        // The target already has a picture named logo.png with other bytes, so the pasted one must
        // be renamed.
        target.Images["logo.png"] = [9];
        var copied = source.Objects.Take(3).ToList();

        // The last argument offsets the pasted objects: the barcode at X 5 lands at 7.
        var pasted = ObjectClipboard.Paste(target, ObjectClipboard.Copy(source, copied), 2);

        // Only fields the copied objects use come along; Lot is not used by them.
        Assert.Equal(["Sku", "No"], target.Fields.Select(f => f.Name));
        // The serial settings travel with the field, so the preview stays N007.
        Assert.Equal("N007", target.Fields[1].PreviewValue());
        Assert.Equal("logo 2.png", ((ImageObject)pasted[2]).AssetName);
        Assert.Equal([1, 2, 3], target.Images["logo 2.png"]);
        Assert.Equal(7, pasted[1].X);
        Assert.NotEqual(copied[0].Id, pasted[0].Id);
        // Clipboard text of another format pastes nothing instead of failing.
        Assert.Empty(ObjectClipboard.Paste(target, "{\"format\": \"other\"}", 2));
    }

    [Fact]
    public void Duplicate_adds_objects_but_no_fields_or_pictures()
    {
        var doc = LabelModelTests.Sample();
        var copies = ObjectClipboard.Duplicate(doc, doc.Objects.Take(3).ToList());

        // Five objects plus three copies make 8. The fields and the one picture are reused, not
        // added.
        Assert.Equal(8, doc.Objects.Count);
        Assert.Equal(3, doc.Fields.Count);
        Assert.Single(doc.Images);
        Assert.Equal("logo.png", ((ImageObject)copies[2]).AssetName);
        Assert.Equal(ObjectClipboard.PasteOffsetMm, copies[0].Y);
    }

    [Fact]
    public void Undo_redo_and_dirty_mark()
    {
        var doc = LabelModelTests.Sample();
        // The history starts from the document's state at construction.
        var history = new UndoHistory(doc);
        doc.Name = "Box";
        doc.Images["extra.png"] = [4];

        // Record returns true only when the document differs from the last snapshot.
        Assert.True(history.Record(doc));
        Assert.False(history.Record(doc));
        Assert.True(history.IsDirty);
        var undone = history.Undo();
        // Undo gives back the earlier state, including its images, so extra.png is gone.
        Assert.Equal(("Crate", 1, 5), (undone.Name, undone.Images.Count, undone.Objects.Count));
        Assert.False(history.IsDirty);
        Assert.Equal("Box", history.Redo().Name);
        // MarkSaved makes the current state the clean point; moving away from it by undo makes the
        // history dirty again.
        history.MarkSaved();
        Assert.False(history.IsDirty);
        history.Undo();
        Assert.True(history.IsDirty);
    }

    [Fact]
    public void Fields_add_rename_and_remove_with_bound_objects()
    {
        var doc = new LabelDocument();
        var first = LabelFields.Add(doc);
        LabelFields.Add(doc);
        var serial = LabelFields.Add(doc, FieldSource.Serial);
        var text = new TextObject { FieldName = "field 1" };
        var barcode = new BarcodeObject { FieldName = "Field 1" };
        doc.Objects.AddRange([text, barcode]);

        // New fields are named Field 1, Field 2, …; a serial field is named Serial and gets serial
        // settings.
        Assert.Equal(["Field 1", "Field 2", "Serial"], doc.Fields.Select(f => f.Name));
        Assert.NotNull(serial.Serial);
        // Renaming fails when another field already has the name in any case. Surrounding spaces
        // are trimmed, and objects bound under any case of the old name follow the rename.
        Assert.False(LabelFields.Rename(doc, first, "FIELD 2"));
        Assert.True(LabelFields.Rename(doc, first, " Sku "));
        Assert.Equal(("Sku", "Sku"), (text.FieldName, barcode.FieldName));
        // Removing a field unbinds the objects that used it.
        LabelFields.Remove(doc, first);
        Assert.Equal(["Field 2", "Serial"], doc.Fields.Select(f => f.Name));
        Assert.Null(text.FieldName);
        Assert.Null(barcode.FieldName);
    }
}
