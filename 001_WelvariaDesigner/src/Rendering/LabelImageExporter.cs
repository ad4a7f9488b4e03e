using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Welvaria.Designer.Rendering;

/// <summary>Exports a label canvas, laid out in millimetres, as a PNG with
/// <c>pixelsPerMm</c> pixels per millimetre (8 by default).</summary>
public static class LabelImageExporter
{
    /// <summary>
    /// The canvas becomes the Border's child, so it must not already have a parent, or WPF throws.
    /// </summary>
    public static void ExportPng(Canvas labelCanvas, string path, double pixelsPerMm = 8.0)
    {
        // Wrapping in a Border with a scale transform yields a bitmap exactly the label
        // size; the Border gives RenderTargetBitmap a visual root.
        var holder = new Border
        {
            Child = labelCanvas,
            LayoutTransform = new ScaleTransform(pixelsPerMm, pixelsPerMm),
        };
        // Measuring without limits lets the canvas report its millimetre size, scaled: 50 × 30 mm
        // at 8 px/mm gives 400 × 240.
        holder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        holder.Arrange(new Rect(holder.DesiredSize));
        holder.UpdateLayout();

        // At 96 dpi one layout unit is one pixel. Rounding up keeps a fractional last pixel: 50.5
        // mm at 8 gives 404.
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(holder.DesiredSize.Width),
            (int)Math.Ceiling(holder.DesiredSize.Height),
            96, 96, PixelFormats.Pbgra32);
        bitmap.Render(holder);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
