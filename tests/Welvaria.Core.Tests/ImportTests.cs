using Welvaria.Core.Import;
using Welvaria.Core.Labels;

namespace Welvaria.Core.Tests;

/// <summary>
/// One small label per printer language, written for the test from the language's manual, is
/// detected, imported at 203 dpi (0.125 mm a dot) and checked object by object.
/// </summary>
public class ImportTests
{
    private static ImportResult Import(PrinterLanguageKind kind, string code, decimal widthMm, decimal heightMm)
    {
        Assert.Equal(kind, PrinterLanguage.Detect(code));
        var result = PrinterLanguage.Import(code, 203, "Test");
        Assert.Equal((widthMm, heightMm), (result.Document.Setup.WidthMm, result.Document.Setup.HeightMm));
        return result;
    }

    /// <summary>The object at <paramref name="i"/>: its kind, place and size in mm (width unchecked when null) and rotation.</summary>
    private static T At<T>(ImportResult r, int i, decimal x, decimal y, decimal? w, decimal h, decimal rotation = 0)
        where T : LabelObject
    {
        var o = Assert.IsType<T>(r.Document.Objects[i]);
        Assert.Equal((x, y, w ?? o.WidthMm, h, rotation), (o.X, o.Y, o.WidthMm, o.HeightMm, o.Rotation));
        return o;
    }

    private static void Barcode(ImportResult r, int i, decimal x, decimal y, decimal h, Symbology symbology, string value, string? field)
    {
        var b = At<BarcodeObject>(r, i, x, y, null, h);
        Assert.Equal((symbology, value, field), (b.Symbology, b.Value, b.FieldName));
    }

    // The box 10,10 – 396,193 at 2 dots and the line 20,150 of 300 × 3 dots, as most of the labels draw them.
    private static void BoxAndLine(ImportResult r, int box, int line)
    {
        Assert.Equal(0.25m, At<ShapeObject>(r, box, 1.251m, 1.251m, 48.298m, 22.898m).StrokeMm);
        Assert.Equal(0.375m, At<LineObject>(r, line, 2.502m, 18.768m, 37.537m, 0).StrokeMm);
    }

    [Fact]
    public void Zpl()
    {
        var r = Import(PrinterLanguageKind.Zpl, """
            ^XA
            ^CI28
            ^PW406
            ^LL203
            ^MMT
            ^FO20,30^A0N,30,30^FDHello^FS
            ^FO300,20^A0R,20,20^FDSide^FS
            ^BY2,3,50
            ^FO20,80^BCN,50,Y,N,N^FN1^FD12345678^FS
            ^FO10,10^GB386,183,2^FS
            ^FO20,150^GB300,3,3^FS
            ^XZ
            """, 50.8m, 25.4m);
        var text = At<TextObject>(r, 0, 2.502m, 3.754m, 11.261m, 3.754m);
        Assert.Equal(("Hello", 10.6m), (text.Value, text.Font.SizePt));
        // ^FO is the top-left of the turned field: it spans 37.537–40.039 across and 2.502–8.508 down.
        Assert.Equal("Side", At<TextObject>(r, 1, 35.785m, 4.254m, 6.006m, 2.502m, 90).Value);
        // 50-dot bars and a quarter more for the readable line.
        Barcode(r, 2, 2.502m, 10.01m, 7.82m, Symbology.Code128, "12345678", "Field 1");
        Assert.Equal("12345678", Assert.Single(r.Document.Fields).SampleValue);
        BoxAndLine(r, 3, 4);
        Assert.Equal(["Skipped: printer settings."], r.Notes);
    }

    [Fact]
    public void Epl()
    {
        var r = Import(PrinterLanguageKind.Epl, """

            N
            q406
            Q203,24
            S2
            V00,15,N,"Enter code"
            A20,30,0,3,1,1,N,"Hello"
            B20,80,0,1,2,4,50,B,V00
            X10,10,2,396,193
            LO20,150,300,3
            P1
            """, 50.8m, 25.4m);
        Assert.Equal("Hello", At<TextObject>(r, 0, 2.502m, 3.754m, 7.507m, 2.502m).Value);
        // The variable's prompt names the field; the bars show an example value meanwhile.
        Barcode(r, 1, 2.502m, 10.01m, 7.82m, Symbology.Code128, "123456", "Enter code");
        Assert.Null(Assert.Single(r.Document.Fields).SampleValue);
        BoxAndLine(r, 2, 3);
        Assert.Equal(["Skipped: printer settings."], r.Notes);
    }

    [Fact]
    public void Tspl()
    {
        var r = Import(PrinterLanguageKind.Tspl, """
            SIZE 50 mm, 25 mm
            GAP 2 mm, 0 mm
            DIRECTION 1
            CLS
            TEXT 20,30,"3",0,1,1,"Hello"
            TEXT 300,30,"2",90,1,1,NAME$
            BARCODE 20,80,"EAN13",50,1,0,2,4,"590123412345"
            BOX 10,10,396,193,2
            BAR 20,150,300,3
            QRCODE 300,100,M,4,M,0,"N123!B0005hello"
            PRINT 1
            """, 50m, 25m);
        Assert.Equal("Hello", At<TextObject>(r, 0, 2.502m, 3.754m, 10.01m, 3.003m).Value);
        // Turned about its top-left corner at 37.537, 3.754: it hangs to the left of that point.
        var name = At<TextObject>(r, 1, 33.283m, 5.506m, 6.006m, 2.502m, 90);
        Assert.Equal(("NAME", "NAME"), (name.Value, name.FieldName));
        Barcode(r, 2, 2.502m, 10.01m, 7.82m, Symbology.Ean13, "590123412345", null);
        BoxAndLine(r, 3, 4);
        // Manual QR data: the mode letters go, and a byte-mode switch takes its length with it.
        Barcode(r, 5, 37.537m, 12.512m, 10.51m, Symbology.QrCode, "123hello", null);
        Assert.Equal("NAME", Assert.Single(r.Document.Fields).Name);
        Assert.Equal(["Skipped: printer settings (×2)."], r.Notes);
    }

    [Fact]
    public void Ezpl()
    {
        var r = Import(PrinterLanguageKind.Ezpl, """
            ^Q25,3
            ^W50
            ^H10
            ^P1
            ^L
            AC,20,30,1,1,0,0,Hello
            BA,20,80,2,4,50,0,1,ABC123
            Lo,20,150,320,153
            R10,10,396,193,2,2
            AB,200,30,1,1,0,0,^V00
            E
            """, 50m, 25m);
        // Font C is 10 pt: 29 dots high, 0.6 em a character.
        Assert.Equal("Hello", At<TextObject>(r, 0, 2.502m, 3.754m, 10.635m, 3.629m).Value);
        Barcode(r, 1, 2.502m, 10.01m, 7.82m, Symbology.Code39, "ABC123", null);
        BoxAndLine(r, 3, 2);
        Assert.Equal("V00", At<TextObject>(r, 4, 25.025m, 3.754m, 5.13m, 2.878m).FieldName);
        Assert.Equal("V00", Assert.Single(r.Document.Fields).Name);
        Assert.Equal(["Skipped: printer settings (×2)."], r.Notes);
    }

    [Fact]
    public void Dpl()
    {
        // Rows count up from the bottom edge, in hundredths of an inch.
        var r = Import(PrinterLanguageKind.Dpl, """
            <STX>KcLW0200
            <STX>c0100
            <STX>L
            D11
            121100000750020Hello
            U
            1E420400020002012345678
            1X1100000100010B180080002002
            1X1100000600020L180003
            Q0001
            E
            """, 50.8m, 25.4m);
        var text = At<TextObject>(r, 0, 5.08m, 4.098m, 7.507m, 2.252m);
        Assert.Equal(("Hello", "2"), (text.Value, text.Font.Family));
        // 0.4 in of bars (81 dots) and the readable line, standing on row 20.
        Barcode(r, 1, 5.08m, 7.651m, 12.669m, Symbology.Code128, "12345678", null);
        Assert.Equal(0.508m, At<ShapeObject>(r, 2, 2.54m, 2.54m, 45.72m, 20.32m).StrokeMm);
        Assert.Equal(0.762m, At<LineObject>(r, 3, 5.08m, 9.398m, 45.72m, 0).StrokeMm);
        Assert.Empty(r.Document.Fields);
        Assert.Equal(["Skipped: printer settings.", "Skipped: stored formats and replacement fields."], r.Notes);
    }

    [Fact]
    public void Mpcl()
    {
        // Rows count up from the bottom edge, in hundredths of an inch; fields take the batch data.
        var r = Import(PrinterLanguageKind.Mpcl, """
            {F,1,A,R,E,100,200,"SHIP"|
            T,1,10,V,70,20,0,1,1,1,B,L,0,0|
            R,60,N,1,1|
            C,40,100,0,1,1,1,B,L,0,0,"FRAGILE"|
            B,2,12,V,20,20,8,8,40,0,L,0|
            B,3,30,V,40,160,36,0,30,0,L,0|
            L,S,60,20,60,180,3,""|
            Q,5,5,95,195,2,""|
            B,4,12,V,60,20,8,8,40,0,L,0|}
            {B,1,N,1|
            1,"Widget"|
            2,"ABC-123"|
            3,"MA,~~10109501101530003"|
            4,"~~10109501101530003"|}
            """, 50.8m, 25.4m);
        Assert.Equal("SHIP", r.Document.Name);
        var widget = At<TextObject>(r, 0, 5.08m, 4.867m, 12.762m, 2.753m);
        Assert.Equal(("Widget", "Field 1"), (widget.Value, widget.FieldName));
        Assert.Equal("FRAGILE", At<TextObject>(r, 1, 25.4m, 12.487m, 14.889m, 2.753m).Value);
        Barcode(r, 2, 5.08m, 10.185m, 10.135m, Symbology.Code128, "ABC-123", "Field 2");
        // A QR code whose data opens with FNC1 is GS1 QR Code, which can't be encoded yet.
        Barcode(r, 3, 40.64m, 7.62m, 7.62m, Symbology.Gs1QrCode, "https://labels.example", "Field 3");
        Assert.Equal(0.375m, At<LineObject>(r, 4, 5.08m, 9.785m, 40.64m, 0).StrokeMm);
        Assert.Equal(0.25m, At<ShapeObject>(r, 5, 1.27m, 1.27m, 48.26m, 22.86m).StrokeMm);
        // A Code 128 field whose data opens with FNC1 is GS1-128.
        Barcode(r, 6, 5.08m, 0.025m, 10.135m, Symbology.Gs1_128, "(01)09501101530003", "Field 4");
        Assert.Equal(["Widget", "ABC-123", null, "(01)09501101530003"], r.Document.Fields.Select(f => f.SampleValue));
        Assert.Equal([
            "Batch data '(01)09501101530003' does not fit the GS1 QR Code barcode (Gs1QrCode barcodes are not supported yet.); an example value is shown.",
            "Skipped: incrementing fields (option 60).",
        ], r.Notes);
        Assert.Contains(LabelValidator.Validate(r.Document),
            i => i.Message == "Barcode 'Barcode 2': GS1 QR Code is shown but can't be printed yet.");
    }

    [Fact]
    public void Unknown_text_is_refused()
    {
        Assert.Equal(PrinterLanguageKind.Unknown, PrinterLanguage.Detect("Hello, world"));
        Assert.Throws<FormatException>(() => PrinterLanguage.Import("Hello, world", 203, "Test"));
    }

    [Fact]
    public void Two_zpl_labels_import_the_first()
    {
        var r = PrinterLanguage.Import("^XA^FO10,10^A0N,20,20^FDFirst^FS^XZ\n^XA^FO10,10^A0N,20,20^FDSecond^FS^XZ", 203, "Test");
        Assert.Equal("First", Assert.IsType<TextObject>(Assert.Single(r.Document.Objects)).Value);
        Assert.Equal("The file has 2 labels; only the first was imported.", r.Notes[0]);
    }
}
