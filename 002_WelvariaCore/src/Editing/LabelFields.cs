using Welvaria.Core.Labels;

namespace Welvaria.Core.Editing;

/// <summary>
/// Document-side operations on the data fields the designer manages, shared by the
/// desktop and mobile surfaces:
/// <list type="bullet">
/// <item><description>Adding a field under the next free name.</description></item>
/// <item><description>Renaming — the definition's name and every object bound to it move
/// together, so the mapping the user placed never silently breaks.</description></item>
/// <item><description>Removing a definition — its bound objects are unbound.</description></item>
/// </list>
/// Names compare case-insensitively and stay unique.
/// </summary>
public static class LabelFields
{
    /// <summary>Add a manual field under the next free "Field N" name.</summary>
    public static DataField Add(LabelDocument doc)
    {
        // Takes the lowest free number, so gaps are reused. With "Field 1" and "Field 3" present,
        // the result is "Field 2".
        var n = 1;
        while (Find(doc, $"Field {n}") is not null) n++;
        var field = new DataField { Name = $"Field {n}" };
        doc.Fields.Add(field);
        return field;
    }

    /// <summary>
    /// Add a field of the given source under the source's own next-free name (Asked,
    /// Serial or Field, then "… 2", "… 3" and so on). A prompt field gets default prompt
    /// settings; a serial field gets default serial settings.
    /// </summary>
    public static DataField Add(LabelDocument doc, FieldSource source)
    {
        // Every source other than Prompt and Serial shares the "Field" base.
        var baseName = source == FieldSource.Prompt ? "Asked" :
            source == FieldSource.Serial ? "Serial" : "Field";
        var name = baseName;
        // The first field takes the bare name and the next starts at 2: "Serial", then "Serial 2".
        var n = 2;
        while (Find(doc, name) is not null)
        {
            name = $"{baseName} {n}"; n++;
        }
        var field = new DataField
        {
            Name = name,
            Source = source,
            Serial = source == FieldSource.Serial ? new SerialSettings() : null,
            Prompt = source == FieldSource.Prompt ? new PromptSettings() : null,
        };
        doc.Fields.Add(field);
        return field;
    }


    /// <summary>
    /// Rename a definition, moving every object bound to it. Returns false — and changes
    /// nothing — when the new name is blank or already taken by another definition.
    /// </summary>
    public static bool Rename(LabelDocument doc, DataField field, string newName)
    {
        // The trimmed name is both checked and stored.
        newName = newName.Trim();
        if (newName.Length == 0) return false;
        // The field itself is excluded, so a case-only rename such as "sku" → "SKU" succeeds.
        if (doc.Fields.Any(f => !ReferenceEquals(f, field) &&
                                string.Equals(f.Name, newName, StringComparison.OrdinalIgnoreCase)))
            return false;

        // Bindings match case-insensitively, so an object bound as "SKU" follows a field named
        // "sku".
        var oldName = field.Name;
        field.Name = newName;
        foreach (var obj in doc.Objects)
        {
            var bound = FieldNameOf(obj);
            if (bound is not null && string.Equals(bound, oldName, StringComparison.OrdinalIgnoreCase))
                SetFieldName(obj, newName);
        }
        return true;
    }

    /// <summary>
    /// Remove a definition and unbind every object bound to it.
    /// </summary>
    public static void Remove(LabelDocument doc, DataField field)
    {
        // Matching below uses field.Name, which removal leaves unchanged. Objects are unbound even
        // when the field was not in the list.
        doc.Fields.Remove(field);
        foreach (var obj in doc.Objects)
        {
            var bound = FieldNameOf(obj);
            if (bound is not null && string.Equals(bound, field.Name, StringComparison.OrdinalIgnoreCase))
                SetFieldName(obj, null);
        }
    }

    /// <summary>Case-insensitive lookup by name, or null.</summary>
    public static DataField? Find(LabelDocument doc, string name) =>
        doc.Fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The field name a text or barcode object binds to, or null.</summary>
    public static string? FieldNameOf(LabelObject obj) =>
        obj is IBindable b ? b.FieldName : null;

    /// <summary>Bind (or unbind, with null) a text or barcode object to a field.</summary>
    public static void SetFieldName(LabelObject obj, string? name)
    {
        // Other object types carry no binding and are left unchanged.
        switch (obj)
        {
            case TextObject t: t.FieldName = name; break;
            case BarcodeObject b: b.FieldName = name; break;
        }
    }
}
