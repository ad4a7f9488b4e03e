namespace Welvaria.Core.Labels;


/// <summary>
/// Works out what an element or an alternative will say when it is printed.
/// </summary>
public static class BindingResolver
{
    /// <summary>
    /// What is printed, or null when nothing is.
    /// </summary>
    public static string? Resolve(
        LabelDocument doc,
        IBindable obj,
        IReadOnlyDictionary<string, string>? data = null)
    {
        // With no data and no matching field, obj.Value is printed as it is.
        var text = obj.FieldName is { Length: > 0 } field
            // Simple binding: the object says exactly what it shows - the rest
            // of its own wording never applies to a value from a field.
            ? FieldValue(doc, field, data) ?? obj.Value
            : FieldTemplate.Fill(obj.Value, name =>
            {
                var value = FieldValue(doc, name, data);

                // A word between the symbols that is not a field of this label
                // is left as it is, so an object's own wording is not lost.
                if (value is null && !IsField(doc, name)) return null;

                // A field of this label that has no value prints as nothing in place of the word.
                return value ?? "";
            });

        // Empty text counts as nothing printed.
        return string.IsNullOrEmpty(text) ? null : text;
    }

    private static string? FieldValue(
        LabelDocument doc,
        string field,
        IReadOnlyDictionary<string, string>? data)
    {
        // Data given for the print wins over the field's preview value, and a null value falls
        // back to the preview. The data dictionary's own comparer decides case here, while fields
        // match ignoring case.
        if (data is not null && data.TryGetValue(field, out var value) && value is not null) return value;

        var found = doc.Fields.FirstOrDefault(
            f => string.Equals(f.Name, field, StringComparison.OrdinalIgnoreCase));

        return found?.PreviewValue();
    }

    private static bool IsField(LabelDocument doc, string name)
        => doc.Fields.Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
}
