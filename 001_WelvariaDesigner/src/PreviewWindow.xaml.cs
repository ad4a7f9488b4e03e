using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Welvaria.Core.Editing;
using Welvaria.Core.Labels;
using Welvaria.Core.Printing;
using Welvaria.Designer.Rendering;

namespace Welvaria.Designer;

/// <summary>
/// The pages a print job holds, one at a time — each as it will reach the printer, with the page
/// width checked against what the printer can print.
/// </summary>
/// <remarks>
/// The paper is given the page's size and the label is drawn where it will land, for each page the
/// job holds: one label, or each row of labels a set has "across". The warnings the design raises
/// while it is drawn are kept beside the picture.
/// </remarks>
public partial class PreviewWindow : Window
{
    public PreviewWindow(LabelDocument design, IReadOnlyList<PrintPage> pages,
        bool more, string? printer)
    {
        InitializeComponent();

        _design = design;
        _pages = pages;
        _more = more;

        // The page as the driver will receive it — the same size whatever the across layout, so the
        // first page's is the job's.
        var setup = design.Setup;
        var across = setup.Across;
        // With no pages, the design's own setup is described instead.
        var pageSetup = pages.Count > 0 ? pages[0].Doc.Setup : setup;

        // Lengths in the user's own unit, which is how the designer asks for them (inches, for an
        // inch user).
        var unit = DesignerSettings.Unit;
        SizeText.Text = $"Page sent to the printer: {Length.FormatSize(pageSetup.WidthMm, pageSetup.HeightMm, unit)} " +
                        $"at {setup.Dpi} dpi";
        LayoutText.Text = across.Columns > 1
            ? $"{across.Columns} labels across, each {Length.FormatSize(setup.WidthMm, setup.HeightMm, unit)}, " +
              $"{Length.FormatWithUnit(across.GapMm, unit, 2)} apart (the printer centres the row). " +
              (across.Fill == AcrossFill.Repeat ? "Same label in every column." : "Each column is the next label.")
            : "One label across.";

        // What the printer can print physically — one label, not the roll. A Windows queue is asked
        // its own stock; a raw network printer has no driver to ask.
        (decimal Width, decimal Height)? stock = printer == null ? null : DriverStock.MaxSize(printer);
        // Stays null for a raw network printer and for a driver that reports nothing, so no
        // too-wide band is drawn.
        _maxWidthMm = stock?.Width;

        if (stock is { } size)
        {
            // Half a millimetre of slack counts as fitting. For a 104 mm stock, a 104.4 mm page
            // fits and a 104.6 mm page is too wide.
            if (pageSetup.WidthMm > size.Width + 0.5m)
            {
                PrinterBorder.Background = Problem;
                PrinterText.Text = $"Too wide: this page is {Length.FormatWithUnit(pageSetup.WidthMm, unit, 2)} wide, " +
                                   $"but {printer} prints at most {Length.FormatWithUnit(size.Width, unit, 2)}. The red " +
                                   "part would be cut off. Check the label width (one label, not the whole roll) " +
                                   "and the gap.";
            }
            else
            {
                PrinterBorder.Background = Fits;
                PrinterText.Text = $"Fits: {printer} prints up to {Length.FormatWithUnit(size.Width, unit, 2)} " +
                                   "wide. Through the Windows driver, welvaria sets the driver's stock size to this " +
                                   "page for the job.";
            }
        }
        else
        {
            PrinterBorder.Background = Unknown;
            // A null printer name means a raw network printer.
            PrinterText.Text = printer == null
                ? $"Network printer: welvaria can't ask it how wide it prints. Check the page " +
                  "width against the printer's maximum print width."
                : $"The driver for {printer} doesn't say how wide it can print.";
        }

        // ShowPage clamps the index and handles an empty job.
        ShowPage(0);
    }

    private readonly LabelDocument _design;

    private readonly IReadOnlyList<PrintPage> _pages;

    /// <summary>
    /// Marks that the job holds more pages than were passed in; the count is then shown with a
    /// trailing "+".
    /// </summary>
    private readonly bool _more;

    /// <summary>How wide one label can be printed, in millimetres — or <see langword="null"/> when the printer doesn't say.</summary>
    private readonly decimal? _maxWidthMm;

    /// <summary>
    /// Always within 0..Count-1 once ShowPage has run on a non-empty job.
    /// </summary>
    private int _index;

    private static readonly Brush LabelLine = Freeze(new SolidColorBrush(Color.FromRgb(30, 111, 217)));

    private static readonly Brush TooWide = Freeze(new SolidColorBrush(Color.FromArgb(0x55, 217, 45, 32)));

    private static readonly Brush Fits = Freeze(new SolidColorBrush(Color.FromRgb(230, 244, 234)));

    private static readonly Brush Problem = Freeze(new SolidColorBrush(Color.FromRgb(253, 236, 234)));

    private static readonly Brush Unknown = Freeze(new SolidColorBrush(Color.FromRgb(241, 243, 245)));

    /// <summary>
    /// These brushes are shared by every page and every repaint, so they are frozen: nothing can
    /// change them, and a frozen brush can be read from any thread rather than only this one.
    /// </summary>
    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }

    private void ShowPage(int index)
    {
        if (_pages.Count == 0)
        {
            // Nothing to show, so nothing to move between.
            PageText.Text = "Nothing to print";
            FirstButton.IsEnabled = PreviousButton.IsEnabled = NextButton.IsEnabled = LastButton.IsEnabled = false;
            return;
        }

        // Clamping lets Previous at the first page and Next at the last page land back on the same
        // page.
        _index = Math.Clamp(index, 0, _pages.Count - 1);
        var item = _pages[_index];

        // The page the printer will be sent — its size and the label composed onto it (the dashed
        // guide and the too-wide band are the editor's own and are not part of it).
        var warnings = new List<string>();
        var paperSetup = item.Doc.Setup;
        // Millimetres are used directly as WPF units. The Viewbox scales the page uniformly, so
        // only the proportions matter.
        var page = new Grid
        {
            Width = (double)paperSetup.WidthMm,
            Height = (double)paperSetup.HeightMm,
        };
        page.Children.Add(LabelCanvasBuilder.BuildForPrint(item.Doc, item.Values, warnings));

        // The editor's guides: the paper's one-label edge, and, for a set bigger than one label, each
        // label's own edge across the paper.
        var guides = new Canvas
        {
            Width = page.Width,
            Height = page.Height,
            IsHitTestVisible = false,
        };
        var across = _design.Setup.Across;
        // A Columns of zero or less still draws one guide.
        int columns = Math.Max(1, across.Columns);

        for (int c = 0; c < columns; c++)
        {
            var border = new Rectangle
            {
                Width = (double)_design.Setup.WidthMm,
                Height = (double)_design.Setup.HeightMm,
                Stroke = LabelLine,
                StrokeThickness = 0.3,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                RadiusX = 1,
                RadiusY = 1,
            };
            Canvas.SetLeft(border, (double)(columns > 1 ? across.ColumnX(c, _design.Setup.WidthMm) : 0m));
            guides.Children.Add(border);
        }

        // The part of the page the printer can't reach — the width of one label, not of the whole
        // roll — if the page is bigger by more than the half millimetre that still counts as fitting.
        if (_maxWidthMm is { } max && paperSetup.WidthMm > max + 0.5m)
        {
            // The band runs from the printable edge to the page's right edge. A 110 mm page on a
            // 104 mm printer gets a 6 mm band starting at x = 104.
            var overflow = new Rectangle
            {
                Width = (double)(paperSetup.WidthMm - max),
                Height = page.Height,
                Fill = TooWide,
            };
            Canvas.SetLeft(overflow, (double)max);
            guides.Children.Add(overflow);
        }

        page.Children.Add(guides);
        // Replacing Child discards the previous page's visuals.
        PageHost.Child = page;

        string what = columns > 1 ? "Row" : "Label";
        // For example, "Row 2 of 5+ (× 3)".
        PageText.Text = $"{what} {_index + 1} of {_pages.Count}{(_more ? "+" : "")}" +
                        (item.Copies > 1 ? $" (× {item.Copies})" : "");
        PreviousButton.IsEnabled = FirstButton.IsEnabled = _index > 0;
        NextButton.IsEnabled = LastButton.IsEnabled = _index < _pages.Count - 1;

        // The warnings the page raised while it was drawn.
        WarningsText.Text = string.Join("\n", Enumerable.Select(warnings, w => "• " + w));
        // Hidden when the page raised no warnings, so no empty line is left.
        WarningsText.Visibility = warnings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void First_Click(object sender, RoutedEventArgs e) => ShowPage(0);

    private void Previous_Click(object sender, RoutedEventArgs e) => ShowPage(_index - 1);

    private void Next_Click(object sender, RoutedEventArgs e) => ShowPage(_index + 1);

    private void Last_Click(object sender, RoutedEventArgs e) => ShowPage(_pages.Count - 1);
}
