namespace Welvaria.Core.Labels;

/// <summary>The pictures a label carries for its image objects.</summary>
public static class LabelImages
{
    /// <summary>
    /// Store a picture in the label under <paramref name="name"/>, or under a free name like it
    /// when another picture has that name. Returns the name it is stored under.
    /// </summary>
    public static string Add(LabelDocument doc, string name, byte[] bytes)
    {
        var stored = name;
        for (var n = 2; doc.Images.TryGetValue(stored, out var existing); n++)
        {
            if (existing.AsSpan().SequenceEqual(bytes)) return stored;
            stored = $"{Path.GetFileNameWithoutExtension(name)} {n}{Path.GetExtension(name)}";
        }
        doc.Images[stored] = bytes;
        return stored;
    }

    /// <summary>The label file's text, pictures included.</summary>
    public static string Serialize(LabelDocument doc) => LabelSerializer.Serialize(doc);
}
