using System.Windows;
using System.Windows.Controls;
using Welvaria.Core.Editing;
using Welvaria.Core.Labels;

namespace Welvaria.Designer;

public partial class NewLabelWindow : Window
{
    public NewLabelWindow()
    {
        InitializeComponent();

        // The boxes show the stock in the user's own unit, but it is stored and passed around in
        // millimetres, and Create reads it back in that same unit.
        WidthBox.Text = Length.Format(DefaultWidthMm, DesignerSettings.Unit, 2);
        HeightBox.Text = Length.Format(DefaultHeightMm, DesignerSettings.Unit, 2);
        WidthUnit.Text = HeightUnit.Text = DesignerSettings.UnitSymbol;

        DpiBox.ItemsSource = LabelValidator.SupportedDpi;
        // SelectedItem is matched by value against the SupportedDpi items, so 203 is selected only
        // if that list holds it.
        DpiBox.SelectedItem = 203;

        // Focus can only be moved once the window is shown. Selecting all lets typing replace the
        // default width.
        Loaded += (_, _) =>
        {
            WidthBox.Focus();
            WidthBox.SelectAll();
        };
    }

    /// <summary>
    /// The new label, in millimetres. Its <see cref="LabelDocument.Path"/> is left empty, so the
    /// first save will ask where it belongs.
    /// </summary>
    public LabelDocument? Result { get; private set; }

    private const decimal MaxSizeMm = 1000;

    private const decimal DefaultWidthMm = 75;

    private const decimal DefaultHeightMm = 38;

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        // Both sizes are checked against MaxSizeMm in millimetres.
        if (!TryReadSize(WidthBox.Text, "Width", out decimal width)
            || !TryReadSize(HeightBox.Text, "Height", out decimal height))
        {
            // The dialog stays open with ErrorText showing. The || stops at the first bad size, so
            // only that one is reported.
            return;
        }

        // Leaving the stock as it was creates the default stock. Comparing as text rather than as
        // numbers because 75 in a box may not be exactly 75 mm after the round trip.
        if (WidthBox.Text.Trim() == Length.Format(DefaultWidthMm, DesignerSettings.Unit, 2))
        {
            width = DefaultWidthMm;
        }
        if (HeightBox.Text.Trim() == Length.Format(DefaultHeightMm, DesignerSettings.Unit, 2))
        {
            height = DefaultHeightMm;
        }

        Result = new LabelDocument
        {
            Name = string.IsNullOrWhiteSpace(NameBox.Text) ? "Untitled label" : NameBox.Text.Trim(),
            Setup = new() { WidthMm = width, HeightMm = height, Dpi = (int)DpiBox.SelectedItem },
        };
        // Setting DialogResult closes the window and makes ShowDialog return true, so Result is
        // filled in first.
        DialogResult = true;
    }

    /// <summary>
    /// Reads a width or a height into millimetres. "4" and "4in" are both 4 inches, "100" and "100mm"
    /// both 100 millimetres — so the box takes whichever the person's unit defaults to, and a unit of
    /// either sort wins over that.
    /// </summary>
    private bool TryReadSize(string text, string label, out decimal value)
    {
        // Accepts more than 0 and at most 1000 mm, inclusive; zero and negative sizes are refused.
        if (Length.TryParse(text, DesignerSettings.Unit, out value) && value > 0 && value <= MaxSizeMm)
        {
            // Two decimals is more than a printer can tell apart, and keeps 4 as 4 rather than 4.0000001.
            value = Math.Round(value, 2);
            return true;
        }

        ErrorText.Text = $"{label} must be a length up to {Length.FormatWithUnit(MaxSizeMm, DesignerSettings.Unit, 2)}, e.g. " +
                         (DesignerSettings.Unit == LengthUnit.Inch ? "4 or 4in (or 100mm)." : "100 or 100mm (or 4in).");
        ErrorText.Visibility = Visibility.Visible;
        return false;
    }
}
