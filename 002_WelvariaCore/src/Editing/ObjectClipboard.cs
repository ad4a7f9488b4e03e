using Welvaria.Core.Labels;

namespace Welvaria.Core.Editing;

/// <summary>
/// Copy and paste for the label designer's objects, shared by all surfaces. A copied
/// fragment carries the data-field definitions and images its objects use, so a paste
/// restores whatever the target document lacks.
///
/// Duplicate is "copy + paste at a fixed offset". There is no system-clipboard access here.
/// </summary>
public static class ObjectClipboard
{
    /// <summary>Offset for paste and duplicate: 2 mm, enough to see the copies apart.</summary>
    public const decimal PasteOffsetMm = 2m;

    /// <summary>
    /// Copy the given objects — the whole selection, not one example — as one fragment.
    /// </summary>
    public static string Copy(LabelDocument owner, IEnumerable<LabelObject> objects) =>
        LabelSerializer.SerializeObjects(owner, objects);

    /// <summary>
    /// Paste: insert the fragment's objects into <paramref name="doc"/> with fresh
    /// ids and the given offset, restoring whatever they reference that the document does
    /// not already have. Returns the inserted objects for selection, in fragment order.
    /// </summary>
    public static IReadOnlyList<LabelObject> Paste(LabelDocument doc, string? copied, decimal offsetMm)
    {
        // When DeserializeObjects gives null, the document is unchanged and the result is empty.
        var fragment = LabelSerializer.DeserializeObjects(copied);
        if (fragment is null) return [];

        // Data fields arrive before the objects that bind to them, so the restored bindings
        // resolve. Missing ones are added; an existing same-name field is kept.
        foreach (var field in fragment.Fields.Where(f => LabelFields.Find(doc, f.Name) is null))
            doc.Fields.Add(field);

        // Fields a fragment's bindings name but neither the fragment nor the document
        // defines get a bare definition.
        foreach (var name in fragment.Objects.Select(LabelFields.FieldNameOf).OfType<string>())
            if (LabelFields.Find(doc, name) is null)
                doc.Fields.Add(new DataField { Name = name });

        // Images go into the document's own map; when one is stored under another name,
        // bindings in the fragment are rewritten to the name they will render under.
        foreach (var (name, bytes) in fragment.Images)
        {
            // The name Add returns can differ from the requested one. Only this fragment's image
            // objects are rewritten to it.
            var stored = LabelImages.Add(doc, name, bytes);
            if (stored != name)
                foreach (var image in fragment.Objects.OfType<ImageObject>()
                             .Where(i => i.AssetName == name))
                    image.AssetName = stored;
        }

        // New ids and the offset are applied before insertion. One offset on both X and Y moves
        // copies down and to the right.
        foreach (var obj in fragment.Objects)
        {
            obj.Id = Guid.NewGuid().ToString("N"); // a fresh id for every pasted object
            obj.X += offsetMm;
            obj.Y += offsetMm;
        }
        // Appending puts pasted objects on top of the stack, in fragment order.
        doc.Objects.AddRange(fragment.Objects);
        // These are the same instances now in the document, so the caller can select them
        // directly.
        return fragment.Objects;
    }

    /// <summary>Duplicate = copy + paste at the fixed offset: the selection's objects as one fragment.</summary>
    public static IReadOnlyList<LabelObject> Duplicate(LabelDocument doc,
        IEnumerable<LabelObject> objects) =>
        Paste(doc, Copy(doc, objects), PasteOffsetMm);
}
