using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Welvaria.Core.Labels;
using Welvaria.Core.Printing;

namespace Welvaria.Designer.Rendering;

/// <summary>
/// Draws what a label printer can't draw itself -- text in a Windows font, and pictures -- with
/// WPF, at the printer's resolution and the object's size, as black and white dots. The object's
/// rotation is left to <see cref="PictureCode"/>, which turns the dots.
/// </summary>
public sealed class WpfLabelRasterizer : ILabelRasterizer
{
    /// <summary>The text as the canvas shows it (LabelCanvasBuilder.TextBlockFor), in black.</summary>
    public MonoBitmap Text(TextObject text, string value, decimal sizePt, int dpi)
    {
        // White text is printed reversed by the printer code, so the dots are always drawn black.
        var (width, height, gray) = Render(LabelCanvasBuilder.TextBlockFor(text, value, sizePt), text, dpi);
        return Threshold(width, height, gray);
    }

    /// <summary>The label's picture, or a blank box of the object's size when the label lacks it
    /// or it can't be read.</summary>
    public MonoBitmap Image(LabelDocument doc, ImageObject image, int dpi)
        => ImagePicture(doc, image, dpi) ?? new MonoBitmap(Dots(image.WidthMm, dpi), Dots(image.HeightMm, dpi));

    /// <summary>
    /// The picture as it prints: scaled to the object's box (keeping its aspect when the object
    /// says so), on white, made black and white by the object's Conversion. Null when the label
    /// lacks the picture or it can't be read.
    /// </summary>
    public static MonoBitmap? ImagePicture(LabelDocument doc, ImageObject image, int dpi)
    {
        if (image.AssetName is null || !doc.Images.TryGetValue(image.AssetName, out var bytes)
            || LabelPictures.Load(bytes) is not { } picture)
            return null;
        var element = new System.Windows.Controls.Image
        {
            Source = picture,
            Stretch = image.KeepAspectRatio ? Stretch.Uniform : Stretch.Fill,
        };
        // Smooth scaling first, so the conversion works from the picture's real greys.
        RenderOptions.SetBitmapScalingMode(element, BitmapScalingMode.HighQuality);
        var (width, height, gray) = Render(element, image, dpi);
        return image.Conversion == ImageConversion.Dither
            ? Dither(width, height, gray)
            : Threshold(width, height, gray);
    }

    /// <summary>Dots for a length at a resolution, at least one: 25 mm at 203 dpi is 200.</summary>
    private static int Dots(decimal mm, int dpi)
        => Math.Max(1, (int)Math.Round(Math.Abs(mm) * dpi / 25.4m, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Lays the element out at the object's size in millimetres, on white, and renders it with one
    /// pixel a printer dot. Returns each dot's grey, 0 black to 255 white, row by row.
    /// </summary>
    private static (int Width, int Height, byte[] Gray) Render(FrameworkElement element, LabelObject obj, int dpi)
    {
        var width = Dots(obj.WidthMm, dpi);
        var height = Dots(obj.HeightMm, dpi);
        // The box is the whole dots' size, so it is never empty: 25 mm at 203 dpi is 200 dots,
        // laid out as 25.02 mm.
        element.Width = width * 25.4 / dpi;
        element.Height = height * 25.4 / dpi;
        // Rendered at 96 pixels an inch, a scale of dpi / 25.4 makes each millimetre dpi / 25.4
        // pixels, so the element fills the bitmap; anything past its box is clipped. The scale
        // sits below the white sheet, so the rendered root carries no transform of its own.
        var sheet = new Border
        {
            Background = Brushes.White,
            ClipToBounds = true,
            Child = new Border { Child = element, LayoutTransform = new ScaleTransform(dpi / 25.4, dpi / 25.4) },
        };
        // The sheet is never shown in a window, so layout runs here before it is rendered.
        sheet.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        sheet.Arrange(new System.Windows.Rect(sheet.DesiredSize));
        sheet.UpdateLayout();

        var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(sheet);
        var pixels = new byte[width * height * 4];
        target.CopyPixels(pixels, width * 4, 0);
        // The white sheet makes every pixel opaque, so the premultiplied values are plain BGR.
        var gray = new byte[width * height];
        for (var i = 0; i < gray.Length; i++)
            gray[i] = (byte)((pixels[i * 4] * 114 + pixels[i * 4 + 1] * 587 + pixels[i * 4 + 2] * 299) / 1000);
        return (width, height, gray);
    }

    /// <summary>Each dot black where its grey is darker than the middle.</summary>
    private static MonoBitmap Threshold(int width, int height, byte[] gray)
    {
        var bitmap = new MonoBitmap(width, height);
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                if (gray[y * width + x] < 128) bitmap[x, y] = true;
        return bitmap;
    }

    /// <summary>
    /// Floyd-Steinberg error diffusion: each dot goes black or white, and what that misses of its
    /// grey is passed on to the dots right and below, so greys print as patterns of dots.
    /// </summary>
    private static MonoBitmap Dither(int width, int height, byte[] gray)
    {
        var bitmap = new MonoBitmap(width, height);
        var level = gray.Select(g => (int)g).ToArray();
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var i = y * width + x;
                var black = level[i] < 128;
                if (black) bitmap[x, y] = true;
                var error = level[i] - (black ? 0 : 255);
                if (x + 1 < width) level[i + 1] += error * 7 / 16;
                if (y + 1 < height)
                {
                    if (x > 0) level[i + width - 1] += error * 3 / 16;
                    level[i + width] += error * 5 / 16;
                    if (x + 1 < width) level[i + width + 1] += error / 16;
                }
            }
        return bitmap;
    }
}
