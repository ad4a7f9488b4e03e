using Welvaria.Core.Labels;

namespace Welvaria.Core.Editing;

/// <summary>
/// Layer order for the label designer's objects: <b>Bring to front</b> lifts the
/// selection above everything and <b>Send to back</b> drops it below everything.
/// </summary>
public static class ZOrder
{
    /// <summary>
    /// Lift <paramref name="objects"/> above everything else, keeping their mutual order.
    /// False when the selection already fills the top of the stack (nothing moved).
    /// </summary>
    public static bool BringToFront(LabelDocument doc, IEnumerable<LabelObject> objects) =>
        Move(doc, objects, toFront: true);

    /// <summary>
    /// Drop <paramref name="objects"/> below everything else, keeping their mutual order.
    /// False when the selection already fills the bottom of the stack (nothing moved).
    /// </summary>
    public static bool SendToBack(LabelDocument doc, IEnumerable<LabelObject> objects) =>
        Move(doc, objects, toFront: false);

    private static bool Move(LabelDocument doc, IEnumerable<LabelObject> objects, bool toFront)
    {
        // Objects absent from the document are ignored, and duplicates collapse.
        var moving = objects.ToHashSet();
        // Filtering the document keeps the selection's stacking order, not the order it was passed
        // in.
        var selected = doc.Objects.Where(moving.Contains).ToList();
        var rest = doc.Objects.Where(o => !moving.Contains(o)).ToList();
        List<LabelObject> reordered = toFront ? [.. rest, .. selected] : [.. selected, .. rest];

        // An empty selection, or one already in place, leaves the list untouched.
        if (reordered.SequenceEqual(doc.Objects)) return false; // already there
        // The list is refilled in place, so anyone holding doc.Objects sees the new order.
        doc.Objects.Clear();
        doc.Objects.AddRange(reordered);
        return true;
    }
}
