using Welvaria.Core.Labels;

namespace Welvaria.Core.Editing;

/// <summary>
/// Editing model for the 2-D designer: hit testing, handle geometry, and the pure geometry
/// helpers for moving, resizing, rotating and line ends, snapped to the 0.1 mm print grid.
///
/// Deliberately free of any drawing or mouse code — it works in millimetres on a
/// <see cref="LabelObject"/>'s own bounding box, so it is equally usable from a desktop
/// surface, a mobile one, or a test.
/// </summary>
public static class LabelEditing
{
    /// <summary>
    /// Smallest size a drag may shrink an object to (0.5 mm). Existing objects smaller than
    /// that are left alone until dragged.
    /// </summary>
    public const decimal MinSizeMm = 0.5m;

    /// <summary>
    /// Hit-tests a point against every object, topmost first. A tap anywhere inside a
    /// rectangle's bounds counts (design tools are far more forgiving than pixel-precise
    /// picking; on a tablet there is no fine pointer option anyway). A line is the
    /// exception: its bounding box is mostly empty, so it is hit on its stroke instead.
    /// </summary>
    public static LabelObject? HitTest(LabelDocument doc, PointMm point, double toleranceMm)
    {
        // Walks from the end because later objects draw on top, so the first hit is the topmost
        // one. An empty document returns null.
        for (var i = doc.Objects.Count - 1; i >= 0; i--)
        {
            var obj = doc.Objects[i];
            if (Hits(obj, point, toleranceMm)) return obj;
        }
        return null;
    }

    /// <summary>Whether one object is hit at <paramref name="point"/> (line-aware, with tolerance).</summary>
    public static bool Hits(LabelObject obj, PointMm point, double toleranceMm)
    {
        // Hit-test in the object's own frame: un-rotate the point about the centre first.
        var box = ObjectBox.Of(obj);
        // Un-rotating the point lets the tests below work against an axis-aligned box. At 0°
        // Rotate returns the point unchanged.
        var local = Rotate(point, box.Center, -(double)box.Rotation);

        // A line runs from (X, Y) to (X + Width, Y + Height). Width or Height may be negative, and
        // the stroke is that diagonal.
        if (obj is LineObject line)
        {
            // The hit band is half the stroke but never narrower than the tolerance, so hairlines
            // stay pickable. A 0.2 mm stroke with 1.5 mm tolerance hits within 1.5 mm.
            var half = Math.Max((double)line.StrokeMm / 2, toleranceMm);
            return DistanceToSegment(local, new PointMm((double)box.X, (double)box.Y),
                       new PointMm((double)(box.X + box.Width), (double)(box.Y + box.Height))) <= half;
        }

        // Min/Max keep the test correct for a negative Width or Height. The tolerance widens every
        // side by the same amount.
        return local.X >= Math.Min((double)box.X, (double)(box.X + box.Width)) - toleranceMm
            && local.X <= Math.Max((double)box.X, (double)(box.X + box.Width)) + toleranceMm
            && local.Y >= Math.Min((double)box.Y, (double)(box.Y + box.Height)) - toleranceMm
            && local.Y <= Math.Max((double)box.Y, (double)(box.Y + box.Height)) + toleranceMm;
    }

    /// <summary>
    /// The objects that count as selected after a band-select from <paramref name="a"/> to
    /// <paramref name="b"/>: those whose <b>every</b> corner — the true rotated outline, not
    /// the unrotated box — lies inside the marquee. Objects come back in document order.
    /// </summary>
    public static IReadOnlyList<LabelObject> InMarquee(LabelDocument doc, PointMm a, PointMm b)
    {
        // Normalises the two corners so the marquee works in any drag direction. Y grows downward,
        // so the larger Y is the bottom.
        var right = Math.Max(a.X, b.X);
        var left = Math.Min(a.X, b.X);
        var bottom = Math.Max(a.Y, b.Y);
        var top = Math.Min(a.Y, b.Y);
        // Comparisons are inclusive, so a corner on the marquee edge counts. An object sticking
        // out by any amount is not selected.
        return doc.Objects.Where(o => Corners(ObjectBox.Of(o))
            .All(c => c.X >= left && c.X <= right && c.Y >= top && c.Y <= bottom)).ToList();
    }

    /// <summary>
    /// The four corners of a box, rotated about its centre — the true outline of a rotated
    /// object. Order: top-left, top-right, bottom-right, bottom-left.
    /// </summary>
    public static PointMm[] Corners(ObjectBox box) =>
    [
        Rotate(new PointMm((double)box.X, (double)box.Y), box.Center, (double)box.Rotation),
        Rotate(new PointMm((double)(box.X + box.Width), (double)box.Y), box.Center, (double)box.Rotation),
        Rotate(new PointMm((double)(box.X + box.Width), (double)(box.Y + box.Height)), box.Center, (double)box.Rotation),
        Rotate(new PointMm((double)box.X, (double)(box.Y + box.Height)), box.Center, (double)box.Rotation),
    ];

    /// <summary>
    /// Where each handle sits, in document coordinates (rotation folded in — the rotate knob
    /// follows a turned object). <paramref name="rotateHandleOffsetMm"/> is the distance from
    /// the top-edge midpoint to the rotate knob, measured along the object's own normal.
    /// </summary>
    public static IReadOnlyDictionary<EditHandle, PointMm> HandlePositions(
        LabelObject obj, double rotateHandleOffsetMm = 0)
    {
        var box = ObjectBox.Of(obj);
        var c = box.Center;
        var theta = (double)box.Rotation;
        PointMm At(double px, double py) => Rotate(new PointMm(px, py), c, theta);

        var (x, y, w, h) = ((double)box.X, (double)box.Y, (double)box.Width, (double)box.Height);

        // A line gets only its two end handles, with no resize or rotate knob.
        if (obj is LineObject)
            return new Dictionary<EditHandle, PointMm>
            {
                [EditHandle.LineStart] = Rotate(new PointMm(x, y), c, theta),
                [EditHandle.LineEnd] = Rotate(new PointMm(x + w, y + h), c, theta),
            };

        // The rotate knob sits the offset above the top-edge midpoint and turns with the object.
        // At 90° it lands to the right of the centre.
        var (left, top, right, bottom, cx, cy) = (x, y, x + w, y + h, x + w / 2, y + h / 2);
        return new Dictionary<EditHandle, PointMm>
        {
            [EditHandle.NW] = At(left, top), [EditHandle.N] = At(cx, top), [EditHandle.NE] = At(right, top),
            [EditHandle.E] = At(right, cy), [EditHandle.SE] = At(right, bottom), [EditHandle.S] = At(cx, bottom),
            [EditHandle.SW] = At(left, bottom), [EditHandle.W] = At(left, cy),
            [EditHandle.Rotate] = At(cx, top - rotateHandleOffsetMm),
        };
    }

    /// <summary>Translate by whole offsets, snapped to the print grid.</summary>
    public static ObjectBox Moved(ObjectBox box, double dxMm, double dyMm) =>
        box with { X = Snap((double)box.X + dxMm), Y = Snap((double)box.Y + dyMm) };

    /// <summary>
    /// Resize by dragging one handle to the pointer. The opposite edges stay put; sizes are
    /// rounded to the 0.1 mm grid and never shrink below <see cref="MinSizeMm"/>.
    /// <paramref name="keepAspect"/> keeps the old shape on a corner drag, growing on the
    /// dragged corner.
    ///
    /// All of it is in the object's <i>own</i> frame: the pointer is rotated back about the
    /// centre first and the new centre is rotated forward after, so a turned object keeps its
    /// rotation.
    /// </summary>
    public static ObjectBox Resized(ObjectBox box, EditHandle handle, PointMm pointer,
        bool keepAspect)
    {
        // Same 0.5 mm as MinSizeMm, as a double. The clamps below keep each dragged edge at least
        // this far from the fixed one.
        const double min = 0.5;
        var center = box.Center;
        var theta = (double)box.Rotation;
        var local = Rotate(pointer, center, -theta);

        var (w, h) = ((double)box.Width, (double)box.Height);
        double ax = (double)box.X, ay = (double)box.Y, bx = ax + w, by = ay + h;
        // Edge handles set one flag and corners set two. Rotate and line handles set none, so the
        // size is kept, though X/Y are still re-snapped.
        var top = handle is EditHandle.NW or EditHandle.N or EditHandle.NE;
        var bottom = handle is EditHandle.SW or EditHandle.S or EditHandle.SE;
        var left = handle is EditHandle.NW or EditHandle.W or EditHandle.SW;
        var right = handle is EditHandle.NE or EditHandle.E or EditHandle.SE;

        // Dragging past the opposite edge stops at the minimum instead of flipping the box.
        if (left) ax = Math.Min(local.X, bx - min);
        if (right) bx = Math.Max(local.X, ax + min);
        if (top) ay = Math.Min(local.Y, by - min);
        if (bottom) by = Math.Max(local.Y, ay + min);

        // Only corners keep the aspect ratio. A zero width or height skips it to avoid dividing by
        // zero.
        if (keepAspect && (left || right) && (top || bottom) && w > 0 && h > 0)
        {
            // The larger ratio wins, so the box grows to reach the pointer. From 10×5, a drag to
            // 14×6 gives scale 1.4 and 14×7.
            var scale = Math.Max((bx - ax) / w, (by - ay) / h); // corner drag: grow on the dragged corner
            var nw = w * scale;
            var nh = h * scale;
            // The corner opposite the handle stays fixed and the scaled size is laid out from it.
            if (left) ax = bx - nw; else bx = ax + nw;
            if (top) ay = by - nh; else by = ay + nh;
        }

        // Both sizes are snapped first, and X/Y are then derived from the snapped size around the
        // new centre.
        var size = (Snap(bx - ax), Snap(by - ay));
        // Only the centre is rotated back to document coordinates. The box stays stored unrotated
        // about its centre, so Rotation carries over.
        var c = Rotate(new PointMm((ax + bx) / 2, (ay + by) / 2), center, theta);
        return box with
        {
            X = Snap(c.X - (double)size.Item1 / 2),
            Y = Snap(c.Y - (double)size.Item2 / 2),
            Width = size.Item1, Height = size.Item2,
        };
    }

    /// <summary>
    /// Set a box's width (mm) from one edge, the other edge held: the left edge when
    /// <paramref name="anchorRight"/> is false. Rotation-aware — the held edge stays put
    /// for a turned object too. No grid rounding: the caller's width is stored exactly and
    /// the position is rounded to 0.001 mm. This is the properties form's scalar edit.
    /// </summary>
    public static ObjectBox WithWidth(ObjectBox box, decimal width, bool anchorRight)
    {
        var theta = (double)box.Rotation;
        var c0 = box.Center;
        // The anchor is the midpoint of the held vertical edge, in document coordinates.
        var anchor = Rotate(new PointMm(
            (double)box.X + (anchorRight ? (double)box.Width : 0), (double)box.Y + (double)box.Height / 2),
            c0, theta);
        // The sign points from the anchor toward the centre along the object's own x axis.
        var half = (double)width / 2 * (anchorRight ? 1 : -1);
        var u = theta * Math.PI / 180;
        // The centre sits half the new width from the held edge. At 0°, a left edge at X = 10 with
        // width 20 gives centre 20, so X stays 10.
        var c = new PointMm(anchor.X - half * Math.Cos(u), anchor.Y - half * Math.Sin(u));
        // Rounding to 0.001 mm keeps double round-off out of the stored decimals.
        return box with
        {
            X = Math.Round((decimal)(c.X - (double)width / 2), 3),
            Y = Math.Round((decimal)(c.Y - (double)box.Height / 2), 3),
            Width = width,
        };
    }

    /// <summary>
    /// Set a box's height (mm) from one edge, the other edge held: the top edge when
    /// <paramref name="anchorBottom"/> is false. Rotation-aware and grid-exact — see
    /// <see cref="WithWidth"/>.
    /// </summary>
    public static ObjectBox WithHeight(ObjectBox box, decimal height, bool anchorBottom)
    {
        var theta = (double)box.Rotation;
        var c0 = box.Center;
        var anchor = Rotate(new PointMm(
            (double)box.X + (double)box.Width / 2,
            (double)box.Y + (anchorBottom ? (double)box.Height : 0)), c0, theta);
        // Same signed half as WithWidth, along the object's own y axis.
        var half = (double)height / 2 * (anchorBottom ? 1 : -1);
        var u = theta * Math.PI / 180;
        // The object's y axis in document coordinates is (−sin, cos) for this rotation direction.
        var c = new PointMm(anchor.X + half * Math.Sin(u), anchor.Y - half * Math.Cos(u));
        return box with
        {
            X = Math.Round((decimal)(c.X - (double)box.Width / 2), 3),
            Y = Math.Round((decimal)(c.Y - (double)height / 2), 3),
            Height = height,
        };
    }

    /// <summary>
    /// Rotate so the object's top follows the pointer about its centre. With
    /// <paramref name="snapTo15"/> the angle snaps to 15° steps — the familiar locked-rotation
    /// feel of design tools.
    /// </summary>
    public static ObjectBox Rotated(ObjectBox box, PointMm pointer, bool snapTo15) =>
        Rotated(box, pointer, snapTo15 ? 15 : 1);

    /// <summary>
    /// Like <see cref="Rotated(ObjectBox, PointMm, bool)"/> with a constraint for any step: round
    /// the angle to the nearest <paramref name="stepDegrees"/>, so 90 gives a snap at 90/180/270
    /// and finer values give a softer magnetic pull.
    /// </summary>
    public static ObjectBox Rotated(ObjectBox box, PointMm pointer, double stepDegrees)
    {
        var c = box.Center;
        // Atan2 measures from +X. Adding 90 makes a pointer straight above the centre read 0° and
        // one to the right read 90°.
        var degrees = Math.Atan2(pointer.Y - c.Y, pointer.X - c.X) * 180 / Math.PI + 90;
        // The step must be non-zero: zero gives NaN, and the decimal cast then throws
        // OverflowException.
        var snapped = Math.Round(degrees / stepDegrees) * stepDegrees;
        // C# % keeps the sign, so this folds into [0, 360): −30 becomes 330, and 360 becomes 0.
        return box with { Rotation = (decimal)((snapped % 360 + 360) % 360) };
    }

    /// <summary>
    /// Move one end of a line to the pointer; the result is stored unrotated, from start to
    /// end, on the print grid. With <paramref name="constrain"/> the end snaps to a 45° angle
    /// from the anchor (shift-constrain).
    /// </summary>
    public static ObjectBox LineEndMoved(ObjectBox box, EditHandle end, PointMm pointer, bool constrain)
    {
        var c = box.Center;
        var theta = (double)box.Rotation;
        // Both ends are taken as drawn, so a rotated line gives its visible endpoints.
        var start = Rotate(new PointMm((double)box.X, (double)box.Y), c, theta);
        var stop = Rotate(new PointMm((double)(box.X + box.Width), (double)(box.Y + box.Height)), c, theta);
        // The end not being dragged is the anchor and stays where it appears.
        var (anchor, tip) = end == EditHandle.LineStart ? (stop, pointer) : (start, pointer);

        if (constrain)
        {
            var (dx, dy) = (tip.X - anchor.X, tip.Y - anchor.Y);
            var length = Math.Sqrt(dx * dx + dy * dy);
            // Rounds to the nearest multiple of 45° and keeps the length. A drag of (10, 3)
            // becomes (≈10.44, 0).
            var snapped = Math.Round(Math.Atan2(dy, dx) / (Math.PI / 4)) * (Math.PI / 4);
            tip = new PointMm(anchor.X + length * Math.Cos(snapped), anchor.Y + length * Math.Sin(snapped));
        }

        // Restores start/stop order so the stored direction matches the line.
        var (pStart, pStop) = end == EditHandle.LineStart ? (tip, anchor) : (anchor, tip);
        // Both endpoints are snapped, then width and height come from the snapped points, so each
        // end lands on the grid. Negative sizes are kept.
        var startX = Snap(pStart.X);
        var startY = Snap(pStart.Y);
        // Rotation resets to 0 because the endpoints are now absolute document positions.
        return new ObjectBox(startX, startY,
            Snap(pStop.X) - startX, Snap(pStop.Y) - startY, 0m);
    }

    /// <summary>Rotate <paramref name="p"/> by <paramref name="degrees"/> (clockwise in screen coords) about <paramref name="centre"/>.</summary>
    public static PointMm Rotate(PointMm p, PointMm centre, double degrees)
    {
        if (degrees == 0) return p;
        var r = degrees * Math.PI / 180;
        var (cos, sin) = (Math.Cos(r), Math.Sin(r));
        var (dx, dy) = (p.X - centre.X, p.Y - centre.Y);
        // A standard rotation matrix. With Y pointing down, a positive angle turns clockwise on
        // screen.
        return new PointMm(centre.X + dx * cos - dy * sin, centre.Y + dx * sin + dy * cos);
    }

    /// <summary>
    /// Round to the nearest 0.1 mm, halves away from zero.
    /// </summary>
    public static decimal Snap(double mm) =>
        (decimal)Math.Round(mm, 1, MidpointRounding.AwayFromZero);

    private static double DistanceToSegment(PointMm p, PointMm a, PointMm b)
    {
        var (dx, dy) = (b.X - a.X, b.Y - a.Y);
        var lengthSquared = dx * dx + dy * dy;
        // The projection is clamped to [0, 1], so points past an end measure to that end. A
        // zero-length segment measures to its single point.
        var t = lengthSquared == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0, 1);
        var (cx, cy) = (a.X + t * dx - p.X, a.Y + t * dy - p.Y);
        return Math.Sqrt(cx * cx + cy * cy);
    }
}
