/*
 * Checks the label model: saving and reopening a label, refusing newer or broken files, checking
 * prompt answers, formatting serial numbers, and resolving field references in text and barcodes.
 * Sample builds a label that uses every object kind and every field source; the editing tests
 * reuse it.
 */
using Welvaria.Core.Labels;

namespace Welvaria.Core.Tests;

public class LabelModelTests
{
    /// <summary>A label with each object kind, fields of each source, a picture and a data source.</summary>
    internal static LabelDocument Sample()
    {
        var doc = new LabelDocument
        {
            Name = "Crate",
            DataSource = new LabelDataSource
            {
                Kind = DataSourceKind.SqlServer, Connection = "Server=.", Query = "select * from t where a = @a",
                Parameters = new() { ["a"] = "1" }, QuantityColumn = "Qty",
            },
        };
        doc.Setup.Across = new LabelsAcross { Columns = 2, GapMm = 3, Fill = AcrossFill.Repeat };
        doc.Setup.Media = doc.Setup.Media with { Sensing = MediaSensing.BlackMark, Finish = MediaFinish.Cut };
        doc.Parts.Add(new LabelPart { Name = "Top", WidthMm = 50, HeightMm = 20, SafeMarginMm = 1 });
        doc.Fields.Add(new DataField { Name = "Sku", SampleValue = "A1" });
        doc.Fields.Add(new DataField
        {
            Name = "Lot", Source = FieldSource.Prompt,
            Prompt = new PromptSettings { Required = true, Choices = ["x", "y"], Default = "x" },
        });
        doc.Fields.Add(new DataField
        {
            Name = "No", Source = FieldSource.Serial, Serial = new SerialSettings { Start = 7, Digits = 3, Prefix = "N" },
        });
        // Add returns the name the picture is stored under, and the image object refers to it.
        var picture = LabelImages.Add(doc, "logo.png", [1, 2, 3]);
        doc.Objects.AddRange([
            new TextObject { Value = "{Sku}", Font = new FontSpec(FontSource.Downloaded, "Arial", 12, bold: true) },
            new BarcodeObject { Symbology = Symbology.QrCode, FieldName = "No", X = 5, Rotation = 90 },
            new ImageObject { AssetName = picture, WidthMm = 10, HeightMm = 10 },
            new ShapeObject { Kind = ShapeKind.Ellipse, Filled = true },
            new LineObject { WidthMm = -5, HeightMm = 3, Style = LineStyle.Dashed },
        ]);
        return doc;
    }

    [Fact]
    public void Saved_label_opens_equal()
    {
        // Serialising the reopened label must give the same text, so nothing is lost on the way.
        var json = LabelImages.Serialize(Sample());
        var back = LabelSerializer.Deserialize(json);

        Assert.Equal(json, LabelImages.Serialize(back));
        Assert.Equal([typeof(TextObject), typeof(BarcodeObject), typeof(ImageObject), typeof(ShapeObject), typeof(LineObject)],
            back.Objects.Select(o => o.GetType()));
        Assert.True(((TextObject)back.Objects[0]).Font.Bold);
        Assert.Equal([1, 2, 3], back.Images["logo.png"]);
        // Start 7, three digits and prefix N give N007.
        Assert.Equal("N007", back.Fields[2].PreviewValue());
        Assert.Equal("1", back.DataSource!.Parameters!["a"]);
    }

    [Theory]
    [InlineData("{\"schemaVersion\": 2}")]
    [InlineData("{\"objects\": [{\"type\": \"star\"}]}")]
    [InlineData("{\"name\": ")]
    [InlineData("null")]
    public void Newer_or_broken_file_is_refused(string json)
        => Assert.Throws<LabelFormatException>(() => LabelSerializer.Deserialize(json));

    [Theory]
    [InlineData(PromptFormat.Text, "", "", "Enter Lot.")]
    [InlineData(PromptFormat.Text, "", "12345678901", "Lot can be at most 10 characters (11 entered).")]
    [InlineData(PromptFormat.Text, "A,B", "a", "Choose Lot from the list.")]
    [InlineData(PromptFormat.Text, "A,B", "B", null)]
    [InlineData(PromptFormat.Number, "", "12.5", null)]
    [InlineData(PromptFormat.Number, "", "12x", "Lot must be a number.")]
    [InlineData(PromptFormat.Date, "", "31/12/2024", null)]
    [InlineData(PromptFormat.Date, "", "2024-12-31", "Lot must be a date written dd/MM/yyyy.")]
    public void Prompt_answer_is_checked(PromptFormat format, string choices, string value, string? problem)
    {
        var field = new DataField
        {
            Name = "L", Source = FieldSource.Prompt,
            Prompt = new PromptSettings
            {
                Question = " Lot ", Required = true, MaxLength = 10, Format = format,
                Choices = choices.Length == 0 ? null : [.. choices.Split(',')],
            },
        };
        Assert.Equal(problem, PromptRules.Check(field, value));
    }

    [Fact]
    public void Serial_number_is_formatted()
    {
        Assert.Equal("A-0042/X", new SerialSettings { Prefix = "A-", Digits = 4, Suffix = "/X" }.Format(42));
        // Digits pads with zeros but does not shorten a longer number.
        Assert.Equal("1234", new SerialSettings { Digits = 2 }.Format(1234));
    }

    [Fact]
    public void Resolver_prints_field_values()
    {
        var doc = Sample();
        doc.Fields.Add(new DataField { Name = "Empty" });
        // {{ and }} are literal braces; a name that is no field stays as written.
        var text = new TextObject { Value = "{{{sku}}}/{Lot}/{No}/{Empty}/{Other} }}" };

        // "{{" and "}}" give single braces, and {sku} finds Sku regardless of case. A field
        // without a sample prints nothing.
        Assert.Equal("{A1}/x/N007//{Other} }", BindingResolver.Resolve(doc, text));
        // An empty FieldName counts as unbound, so the template is used.
        Assert.Equal("{A1}/x/N007//{Other} }", BindingResolver.Resolve(doc, new TextObject { FieldName = "", Value = text.Value }));
        // Passed values replace the samples by field name.
        Assert.Equal("{B2}/x/N007//{Other} }", BindingResolver.Resolve(doc, text, new Dictionary<string, string> { ["sku"] = "B2" }));
        Assert.Equal("N007", BindingResolver.Resolve(doc, (BarcodeObject)doc.Objects[1]));
    }
}
