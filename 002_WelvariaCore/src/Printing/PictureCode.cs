using System.Globalization;
using System.Text;
using Welvaria.Core.Labels;

namespace Welvaria.Core.Printing;

/// <summary>
/// What a printer can't draw itself, drawn as a picture: a text in a font the printer lacks, or an
/// image. Makes the bitmap, places it where the object lies, and writes it in each printer
/// language. Binary picture data is carried with <see cref="RawBytes"/>.
/// </summary>
public static class PictureCode
{
    /// <summary>The text's value drawn by the rasterizer, turned and placed like the text object.</summary>
    public static PlacedPicture? Text(ILabelRasterizer rasterizer, LabelDocument doc, TextObject text,
        string value, decimal sizePt, int quarterTurns)
        => Place(doc, text, rasterizer.Text(text, value, sizePt, doc.Setup.Dpi), quarterTurns);

    /// <summary>
    /// The image drawn by the rasterizer, turned and placed like the image object. Without a
    /// rasterizer there is no picture, and <paramref name="warn"/> says so.
    /// </summary>
    public static PlacedPicture? Image(ILabelRasterizer? rasterizer, LabelDocument doc, ImageObject image,
        int quarterTurns, Action<string> warn)
    {
        if (rasterizer is null)
        {
            warn($"Image '{image.Name ?? image.Id}' skipped: there is no picture renderer for printer output here.");
            return null;
        }
        return Place(doc, image, rasterizer.Image(doc, image, doc.Setup.Dpi), quarterTurns);
    }

    /// <summary>
    /// The bitmap is drawn from the object's top-left corner, then turned clockwise about the
    /// object's centre with it, as the printers turn every other object.
    /// </summary>
    private static PlacedPicture Place(LabelDocument doc, LabelObject obj, MonoBitmap bitmap, int quarterTurns)
    {
        decimal dotsPerMm = doc.Setup.Dpi / 25.4m;
        decimal centreX = (obj.X + obj.WidthMm / 2) * dotsPerMm, centreY = (obj.Y + obj.HeightMm / 2) * dotsPerMm;
        // The bitmap's box relative to the centre; each quarter turn maps (x, y) to (-y, x).
        decimal left = obj.X * dotsPerMm - centreX, top = obj.Y * dotsPerMm - centreY;
        decimal width = bitmap.Width, height = bitmap.Height;
        for (int i = 0; i < quarterTurns; i++)
            (left, top, width, height) = (-(top + height), left, height, width);
        return new PlacedPicture(bitmap.Turn(quarterTurns), Round(centreX + left), Round(centreY + top));
    }

    private static int Round(decimal dots) => (int)Math.Round(dots, MidpointRounding.AwayFromZero);

    /// <summary>
    /// ZPL: ^GFA (ASCII hex, a set bit is a black dot). <paramref name="reversed"/> adds ^FR, so the
    /// picture's black dots turn what lies under them white: white text on a black box.
    /// </summary>
    public static string Zpl(PlacedPicture picture, bool reversed)
    {
        var bitmap = picture.Bitmap;
        int total = bitmap.BytesPerRow * bitmap.Height;
        var code = new StringBuilder(Inv($"^FO{picture.X},{picture.Y}{(reversed ? "^FR" : "")}^GFA,{total},{total},{bitmap.BytesPerRow},"));
        for (int y = 0; y < bitmap.Height; y++)
            code.Append(Convert.ToHexString(bitmap.Row(y)));
        return code.Append("^FS\n").ToString();
    }

    /// <summary>
    /// TSPL: BITMAP x,y,width in bytes,height,mode,data. TSPL's data has a cleared bit for a black
    /// dot. Mode 1 (OR) adds the black dots to what is drawn; mode 2 (XOR), for
    /// <paramref name="reversed"/>, turns what lies under them white.
    /// </summary>
    public static string Tspl(PlacedPicture picture, bool reversed = false)
    {
        var bitmap = picture.Bitmap;
        return Inv($"BITMAP {picture.X},{picture.Y},{bitmap.BytesPerRow},{bitmap.Height},{(reversed ? 2 : 1)},")
            + RawBytes.Encode(Packed(bitmap, blackIsSet: false)) + "\r\n";
    }

    /// <summary>
    /// EZPL: the pattern command Qx,y,width in bytes,height, ended by CR alone, then the data (a set
    /// bit is a black dot). The printer reads exactly width × height bytes after the CR, so no line
    /// feed may come between.
    /// </summary>
    public static string Ezpl(PlacedPicture picture)
    {
        var bitmap = picture.Bitmap;
        return Inv($"Q{picture.X},{picture.Y},{bitmap.BytesPerRow},{bitmap.Height}\r")
            + RawBytes.Encode(Packed(bitmap, blackIsSet: true)) + "\r\n";
    }

    /// <summary>
    /// An uncompressed one-bit PCX (encoding 0) for DPL's picture store: the 128-byte header, then
    /// the rows, each padded to an even byte count. Palette entry 0 is black and 1 white, so a
    /// cleared bit is a black dot.
    /// </summary>
    public static byte[] Pcx(MonoBitmap bitmap, int dpi)
    {
        int rowBytes = (bitmap.Width + 15) / 16 * 2;
        var pcx = new byte[128 + rowBytes * bitmap.Height];
        pcx[0] = 0x0A;      // PCX
        pcx[1] = 5;         // version 3.0
        pcx[2] = 0;         // no run-length encoding
        pcx[3] = 1;         // bits per dot
        Word(pcx, 8, bitmap.Width - 1);
        Word(pcx, 10, bitmap.Height - 1);
        Word(pcx, 12, dpi);
        Word(pcx, 14, dpi);
        pcx[19] = pcx[20] = pcx[21] = 0xFF;    // palette: entry 0 black (0,0,0), entry 1 white
        pcx[65] = 1;        // planes
        Word(pcx, 66, rowBytes);
        Word(pcx, 68, 1);   // palette interpretation: colour/black and white
        pcx.AsSpan(128).Fill(0xFF);
        for (int y = 0; y < bitmap.Height; y++)
        {
            var row = bitmap.Row(y);
            for (int i = 0; i < row.Length; i++)
                pcx[128 + y * rowBytes + i] = (byte)~row[i];
        }
        return pcx;
    }

    private static void Word(byte[] bytes, int at, int value)
    {
        bytes[at] = (byte)value;
        bytes[at + 1] = (byte)(value >> 8);
    }

    /// <summary>The rows back to back, black dots as set or cleared bits; the padding stays white.</summary>
    private static byte[] Packed(MonoBitmap bitmap, bool blackIsSet)
    {
        var bytes = new byte[bitmap.BytesPerRow * bitmap.Height];
        for (int y = 0; y < bitmap.Height; y++)
            bitmap.Row(y).CopyTo(bytes.AsSpan(y * bitmap.BytesPerRow));
        if (!blackIsSet)
            for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)~bytes[i];
        return bytes;
    }

    private static string Inv(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
}
