using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welvaria.Core.Labels;

/// <summary>JSON (de)serialization of label documents (.lwl).</summary>
public static class LabelSerializer
{
    /// <remarks>Distinct from label.lwl so a clipboard blob is never mistaken for a file.</remarks>
    public const string ObjectsFormat = "welvaria.objects";

    /// <summary>
    /// Web defaults read property names case-insensitively and write them in camelCase. A type
    /// discriminator is accepted even when it is not the first property, null properties are left
    /// out of the file, and enums are written as camelCase strings.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        AllowOutOfOrderMetadataProperties = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static string Serialize(LabelDocument document)
        => JsonSerializer.Serialize(document, Options);

    /// <exception cref="LabelFormatException">The file is not a valid label.</exception>
    public static LabelDocument Deserialize(string json)
    {
        LabelDocument? doc;
        try
        {
            // A JSON literal null deserializes to null rather than throwing, which is why the null
            // check below is needed.
            doc = JsonSerializer.Deserialize<LabelDocument>(json, Options);
        }
        catch (JsonException ex)
        {
            throw new LabelFormatException("Label file is not valid: " + ex.Message);
        }
        catch (NotSupportedException ex)
        {
            // Both failure types become one LabelFormatException, so callers only handle a single
            // type.
            throw new LabelFormatException("Label file is not valid: " + ex.Message);
        }

        if (doc is null) throw new LabelFormatException("Label file is empty.");
        // Only newer schemas are refused; schema 1 and anything below it load.
        if (doc.SchemaVersion > 1)
            throw new LabelFormatException(
                $"Label was saved by a newer version of welvaria (schema {doc.SchemaVersion}); " +
                "this version supports up to 1.");
        return doc;
    }

    /// <summary>Deep copy of one object via the serializer (for copy/paste and duplicate).</summary>
    public static LabelObject CloneObject(LabelObject obj)
        => JsonSerializer.Deserialize<LabelObject>(
            JsonSerializer.Serialize(obj, Options), Options)!;

    /// <summary>
    /// The portable clipboard form of objects: geometry, styling, field bindings, plus the
    /// pictures behind any image objects. Fields travel too, so pasting into another label
    /// brings the data they bind to along. Positions are as on this label.
    /// </summary>
    public static string SerializeObjects(ObjectsEnvelope envelope)
        => JsonSerializer.Serialize(envelope, Options);

    /// <summary>The objects of <paramref name="owner"/> in clipboard form, with the fields they
    /// print and the pictures they show.</summary>
    public static string SerializeObjects(LabelDocument owner, IEnumerable<LabelObject> objects)
    {
        var list = objects.ToList();
        var names = list.OfType<IBindable>()
            .SelectMany(b => b.FieldName is { Length: > 0 } f ? [f] : FieldTemplate.Names(b.Value))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return SerializeObjects(new ObjectsEnvelope
        {
            Fields = owner.Fields.Where(f => names.Contains(f.Name)).ToList(),
            Objects = list,
            Images = list.OfType<ImageObject>()
                .Where(i => i.AssetName is not null && owner.Images.ContainsKey(i.AssetName))
                .DistinctBy(i => i.AssetName)
                .ToDictionary(i => i.AssetName!, i => owner.Images[i.AssetName!]),
        });
    }

    /// <returns>The envelope, or null when the text is not a valid objects clipboard.</returns>
    public static ObjectsEnvelope? DeserializeObjects(string json)
    {
        try
        {
            var env = JsonSerializer.Deserialize<ObjectsEnvelope>(json, Options);
            // JsonException, and NotSupportedException for an object without its type, become null
            // here. Text that parses but has another Format or a newer schema is also rejected as
            // null.
            return env is not null && env.Format == ObjectsFormat
                && env.SchemaVersion <= 1
                    ? env : null;
        }
        catch (Exception e) when (e is JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>The copied selection, in clipboard form.</summary>
    public sealed class ObjectsEnvelope
    {
        public string Format { get; set; } = ObjectsFormat;
        /// <summary>
        /// These defaults match what DeserializeObjects accepts, so a freshly built envelope
        /// round-trips.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public List<DataField> Fields { get; set; } = [];
        public List<LabelObject> Objects { get; set; } = [];

        /// <summary>Name → PNG bytes, for each copied image object's picture.</summary>
        public Dictionary<string, byte[]> Images { get; set; } = [];
    }
}

/// <summary>The saved label file is unreadable or from an unsupported schema version.</summary>
public sealed class LabelFormatException : Exception
{
    public LabelFormatException(string message) : base(message) { }
}
