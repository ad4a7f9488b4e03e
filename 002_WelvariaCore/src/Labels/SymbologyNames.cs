/*
 * Gives each barcode symbology the name shown to people, as an extension method on the enum; a
 * value the switch doesn't list falls back to its enum member name.
 */
namespace Welvaria.Core.Labels;

public static class SymbologyNames
{
    /// <summary>
    /// The names follow the standards' own spelling, so Gs1_128 shows as "GS1-128" rather than with
    /// an underscore.
    /// </summary>
    public static string DisplayName(this Symbology symbology) => symbology switch
    {
        Symbology.Code128 => "Code 128",
        Symbology.Code39 => "Code 39",
        Symbology.Ean13 => "EAN-13",
        Symbology.Ean8 => "EAN-8",
        Symbology.UpcA => "UPC-A",
        Symbology.UpcE => "UPC-E",
        Symbology.Itf14 => "ITF-14",
        Symbology.Gs1_128 => "GS1-128",
        Symbology.Gs1DataMatrix => "GS1 DataMatrix",
        Symbology.DataMatrix => "DataMatrix",
        Symbology.QrCode => "QR Code",
        Symbology.Pdf417 => "PDF417",
        Symbology.Aztec => "Aztec",
        Symbology.Gs1DataBar => "GS1 DataBar",
        Symbology.Gs1QrCode => "GS1 QR Code",
        _ => symbology.ToString()
    };
}
