using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Welvaria.Core.Printing;

namespace Welvaria.Designer.Rendering;

/// <summary>Reads the pictures a label carries, and shows a picture's printed dots on screen.</summary>
public static class LabelPictures
{
    /// <summary>
    /// The picture the bytes hold (its first frame), or null for bytes that are no picture WPF can
    /// read (PNG, JPEG, BMP, GIF and TIFF are). Frozen, so one can be shared.
    /// </summary>
    public static BitmapSource? Load(byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes);
            // OnLoad decodes everything before the stream closes. A broken colour profile is
            // ignored rather than refusing the picture.
            var frame = BitmapDecoder.Create(stream,
                BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.OnLoad).Frames[0];
            frame.Freeze();
            return frame;
        }
        // Decoders refuse bad data in many ways: no decoder for it, a format, range or stream
        // error, or an error from the Windows imaging component.
        catch (Exception ex) when (ex is NotSupportedException or FormatException or ArgumentException
                                       or IOException or InvalidOperationException or OverflowException
                                       or System.Runtime.InteropServices.ExternalException)
        {
            return null;
        }
    }

    /// <summary>A black and white bitmap of the dots, one pixel a dot, for an Image to show.</summary>
    public static ImageSource ToBitmap(MonoBitmap picture)
    {
        // BlackWhite packs eight pixels a byte, the leftmost in the high bit, with 1 for white.
        var stride = (picture.Width + 7) / 8;
        var pixels = new byte[stride * picture.Height];
        for (var y = 0; y < picture.Height; y++)
            for (var x = 0; x < picture.Width; x++)
                if (!picture[x, y]) pixels[y * stride + x / 8] |= (byte)(0x80 >> (x % 8));
        var bitmap = BitmapSource.Create(picture.Width, picture.Height, 96, 96,
            PixelFormats.BlackWhite, null, pixels, stride);
        bitmap.Freeze();
        return bitmap;
    }
}
