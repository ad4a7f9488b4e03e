using Welvaria.Core.Labels;

namespace Welvaria.Core.Printing;

/// <summary>
/// Which command language a driverless target gets.
/// </summary>
public enum PrinterOutputLanguage { Zpl, Tspl, Ezpl, Dpl }

/// <summary>Rasterizes a text object's value or an image object to a monochrome bitmap at a given
/// resolution.</summary>
public interface ILabelRasterizer
{
    /// <summary>
    /// sizePt is in points and dpi is the output resolution, so the same text gives a larger bitmap
    /// at a higher dpi.
    /// </summary>
    MonoBitmap Text(TextObject text, string value, decimal sizePt, int dpi);
    MonoBitmap Image(LabelDocument doc, ImageObject image, int dpi);
}
