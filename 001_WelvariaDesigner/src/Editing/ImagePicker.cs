using Welvaria.Core.Editing;
using Welvaria.Core.Labels;
using Welvaria.Designer.Rendering;
using Microsoft.Win32;
using System.IO;
using System.Windows;

namespace Welvaria.Designer.Editing;

/// <summary>
/// The "add a picture" flow from the side rail, shared by the toolbox ribbon
/// and the right-click menu: read the file, check it's one welvaria can render,
/// offer it to the label's library, and hand back the aspect to place it at.
/// </summary>
public static class ImagePicker
{
    // Past this a picture is usually better made smaller - it has to live in the
    // label file - but it's a nudge, not a refusal.
    private const int LargeBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Prompts for a picture and adds it to the label's library. Null if the user
    /// cancelled or it's a file welvaria can't read - using the picture again later
    /// just reuses the library copy.
    /// </summary>
    public static (string Name, double Aspect)? Choose(Window? owner, LabelDocument doc)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a picture",
            Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|All files|*.*",
        };
        // ShowDialog returns a nullable bool, and anything other than true counts as a cancel.
        if (dialog.ShowDialog(owner) != true) return null;

        byte[] bytes;
        try { bytes = File.ReadAllBytes(dialog.FileName); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Tell(owner, $"Can't read {Path.GetFileName(dialog.FileName)}: {ex.Message}", MessageBoxImage.Warning);
            return null;
        }

        var picture = LabelPictures.Load(bytes);
        if (picture == null)
        {
            Tell(owner, $"{Path.GetFileName(dialog.FileName)} is not a picture welvaria can read (PNG, JPEG, BMP, GIF or TIFF).", MessageBoxImage.Warning);
            return null;
        }
        // A large picture gets a notice but is still added. The first division is integer and the
        // second is not, so 2,621,440 bytes shows as "2.5 MB".
        if (bytes.Length > LargeBytes)
            Tell(owner,
                $"{Path.GetFileName(dialog.FileName)} is {bytes.Length / 1024 / 1024d:0.#} MB and is stored in the label file. " +
                "A smaller picture (a few hundred pixels across is plenty for a label) keeps the file small.",
                MessageBoxImage.Information);

        // Aspect is width over height and falls back to 1 when the height is zero, so it never
        // divides by zero. The name stored is whatever LabelImages.Add returns.
        return (LabelImages.Add(doc, Path.GetFileName(dialog.FileName), bytes),
                picture.PixelHeight > 0 ? (double)picture.PixelWidth / picture.PixelHeight : 1);
    }

    /// <summary>
    /// Places an image in the middle of the label, at most 25 mm or 80% of the
    /// label's width across. The height follows the aspect, clamped to 80% of the
    /// label's height.
    /// </summary>
    public static ImageObject Create(LabelDocument doc, string name, double aspect)
    {
        var setup = doc.Setup;
        // On a 50 × 20 mm label with aspect 1, the width is 25, which makes the height 25. The
        // height is clamped to 16, so the width becomes 16.
        var w = Math.Min(25m, setup.WidthMm * 0.8m);
        var h = w / (decimal)aspect;
        if (h > setup.HeightMm * 0.8m)
        {
            h = setup.HeightMm * 0.8m;
            w = h * (decimal)aspect;
        }
        // Rounding comes before centring, so X and Y use the rounded size. In the example above, X
        // is 17 and Y is 2.
        w = Math.Round(w, 1);
        h = Math.Round(h, 1);

        return new ImageObject
        {
            Name = ObjectFactory.NextName("Image", doc.Objects),
            AssetName = name,
            WidthMm = w,
            HeightMm = h,
            X = Math.Round((setup.WidthMm - w) / 2, 1),
            Y = Math.Round((setup.HeightMm - h) / 2, 1),
        };
    }

    private static void Tell(Window? owner, string message, MessageBoxImage icon)
    {
        if (owner is null) MessageBox.Show(message, "Picture", MessageBoxButton.OK, icon);
        else MessageBox.Show(owner, message, "Picture", MessageBoxButton.OK, icon);
    }
}
