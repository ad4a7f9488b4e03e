using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Welvaria.Core.Barcodes;
using Welvaria.Core.Labels;
using Welvaria.Core.Printing;
using Welvaria.Core.Editing;

namespace Welvaria.Designer.Rendering;

/// <summary>
/// Draws a label's design onto an interactive WPF surface, with coordinates in millimetres.
/// Because the canvas is sized in millimetres, it prints at 1:1 by construction.
/// The validator's errors are drawn over the design without changing it.
/// </summary>
public static class LabelCanvasBuilder
{
    /// <summary>
    /// 1 pt = 1/72 in = 25.4/72 mm -- exactly <see cref="Welvaria.Core.Printing.TextFit"/>'s
    /// conversion, which is what makes this preview print at the size it shows.
    /// </summary>
    private const double MmPerPoint = 25.4 / 72.0;

    /// <summary>
    /// Frozen brushes are read-only, so one instance can serve every canvas, on any thread.
    /// </summary>
    private static readonly Brush Ink = Freeze(new SolidColorBrush(Colors.Black));
    private static readonly Brush Paper = Freeze(new SolidColorBrush(Colors.White));
    private static readonly Brush Liner = Freeze(new SolidColorBrush(Color.FromRgb(0xD8, 0xD2, 0xC4)));
    private static readonly Brush DieLine = Freeze(new SolidColorBrush(Color.FromRgb(0x1E, 0x6F, 0xD9)));
    private static readonly Brush SafeLine = Freeze(new SolidColorBrush(Color.FromArgb(0x90, 0x1E, 0x6F, 0xD9)));
    private static readonly Brush ErrorLine = Freeze(new SolidColorBrush(Color.FromRgb(0xD9, 0x2D, 0x20)));
    private static readonly Brush Placeholder = Freeze(new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88)));
    private static readonly Brush PlaceholderFill = Freeze(new SolidColorBrush(Color.FromArgb(0x22, 0x88, 0x88, 0x88)));
    /// <summary>
    /// Holds one brush per distinct colour and is never cleared.
    /// </summary>
    private static readonly Dictionary<string, Brush> ColorBrushes = new();

    /// <summary>Builds the visual for a design. <paramref name="issues"/> (normally
    /// <c>LabelValidator.Validate</c>'s result) adds an overlay only, boxing the object of each
    /// error -- viewing the validator's work never edits the design. <paramref name="data"/>
    /// is one record's placeholder values; without it fields preview as <c>{fieldName}</c>.</summary>
    public static LabelVisual Build(
        LabelDocument doc,
        IReadOnlyCollection<ValidationIssue>? issues = null,
        IReadOnlyDictionary<string, string>? data = null)
    {
        // A repeated id keeps only the last object's element.
        var elementById = new Dictionary<string, FrameworkElement>();
        var canvas = new Canvas
        {
            Width = (double)doc.Setup.WidthMm,
            Height = (double)doc.Setup.HeightMm,
            ClipToBounds = true,
            Background = doc.Parts.Count > 0 ? Liner : Paper,
        };

        // Parts sit on the liner: paper inside each part, liner visible everywhere else.
        foreach (var part in doc.Parts)
            canvas.Children.Add(At(PartShape(part, Paper, null, 0), part.Bounds));

        // Children draw in the order they are added. Part paper goes first, then the objects, then
        // guides and error boxes last so they stay on top.
        foreach (var obj in doc.Objects)
        {
            var element = BuildObject(obj, doc, data);
            elementById[obj.Id] = element;
            canvas.Children.Add(element);
        }

        // Each part carries its dashed die line and, when it has one, its safe area.
        foreach (var part in doc.Parts)
        {
            // Dash lengths in WPF are multiples of the stroke thickness, so 6 and 4 at 0.25 mm
            // make 1.5 mm dashes with 1 mm gaps.
            canvas.Children.Add(Overlay(At(PartShape(part, null, DieLine, 0.25, dashes: [6, 4]), part.Bounds)));
            var safeArea = part.SafeArea;
            // A safe area without positive width and height means the part has none.
            if (safeArea.Width > 0 && safeArea.Height > 0)
                canvas.Children.Add(Overlay(At(
                    new Rectangle
                    {
                        Width = (double)safeArea.Width,
                        Height = (double)safeArea.Height,
                        Stroke = SafeLine,
                        StrokeThickness = 0.15,
                        StrokeDashArray = new DoubleCollection { 2, 3 },
                    },
                    safeArea)));
        }

        // Errors get a dashed box of their own; warnings live in the list only,
        // because on a crowded stock they would drown the editor in ink.
        var errorIds = (issues ?? Array.Empty<ValidationIssue>())
            .Where(i => i.Severity == IssueSeverity.Error && i.ElementId is not null)
            .Select(i => i.ElementId!)
            .ToHashSet();
        // Walking the design's objects drops ids that match no object. The set gives an object
        // with several errors only one box.
        foreach (var obj in doc.Objects.Where(o => errorIds.Contains(o.Id)))
        {
            var box = new Rectangle
            {
                Stroke = ErrorLine,
                StrokeThickness = 0.4,
                StrokeDashArray = new DoubleCollection { 3, 2 },
            };
            // Place gives the box the object's own size, position and rotation.
            canvas.Children.Add(Overlay(Place(box, obj)));
        }

        return new LabelVisual(canvas, elementById);
    }

    /// <summary>
    /// Builds the print layout's visual: only what actually prints -- images with a
    /// readable picture, supported and encodable barcodes with data, and text with data --
    /// adding a sentence to <paramref name="warnings"/> for an image whose picture is
    /// missing and for an unsupported or unencodable barcode.
    /// Text fits with the same <see cref="TextFit"/> the printout uses.
    /// </summary>
    public static Canvas BuildForPrint(
        LabelDocument doc,
        IReadOnlyDictionary<string, string> data,
        ICollection<string> warnings)
    {
        // Only objects go on the print canvas, over plain paper: no liner, parts, guides or error
        // boxes.
        var canvas = new Canvas
        {
            Width = (double)doc.Setup.WidthMm,
            Height = (double)doc.Setup.HeightMm,
            ClipToBounds = true,
            Background = Paper,
        };
        // Crisp edges, as on the print raster; WPF would otherwise anti-alias them.
        RenderOptions.SetEdgeMode(canvas, EdgeMode.Aliased);

        foreach (var obj in doc.Objects)
        {
            // An object without a name is reported by its id.
            var name = obj.Name ?? obj.Id;
            switch (obj)
            {
                case ImageObject image when WpfLabelRasterizer.ImagePicture(doc, image, doc.Setup.Dpi) is null:
                    Warn(warnings, $"Image '{name}' skipped: its picture '{image.AssetName}' is missing or can't be read.");
                    continue;
                // The first matching case wins, so the unsupported check must come before the
                // general barcode case.
                case BarcodeObject b when !BarcodeEncoder.IsSupported(b.Symbology):
                    Warn(warnings, $"Barcode '{name}' skipped: {SymbologyNames.DisplayName(b.Symbology)} is not supported yet.");
                    continue;
                case BarcodeObject b:
                {
                    var barcodeValue = BindingResolver.Resolve(doc, b, data);
                    if (barcodeValue is null)
                        continue;   // no data: nothing prints
                    try
                    {
                        // The encoded symbol is discarded here. This call only tests whether the
                        // data encodes, and BuildObject below encodes again.
                        BarcodeEncoder.Encode(b, barcodeValue);
                    }
                    catch (BarcodeDataException exception)
                    {
                        Warn(warnings, $"Barcode '{name}' skipped: {exception.Message}");
                        continue;
                    }
                    // A barcode whose data encodes falls through to be drawn.
                    break;
                }
                // Text without data is left out with no warning. Shapes, lines and any other
                // object fall through and always print.
                case TextObject t when BindingResolver.Resolve(doc, t, data) is null:
                    continue;
            }
            canvas.Children.Add(BuildObject(obj, doc, data));
        }

        return canvas;
    }

    /// <summary>Builds one object's visual, sized and positioned on the label.
    /// <paramref name="data"/>: the record to preview fields with.</summary>
    public static FrameworkElement BuildObject(LabelObject obj, LabelDocument doc, IReadOnlyDictionary<string, string>? data = null)
        => Place(CreateElement(obj, doc, data), obj);

    private static FrameworkElement CreateElement(
        LabelObject obj, LabelDocument doc, IReadOnlyDictionary<string, string>? data) => obj switch
    {
        TextObject text => CreateText(text, doc, data),
        BarcodeObject barcode => CreateBarcode(barcode, doc, data),
        ShapeObject shape => CreateShape(shape),
        LineObject line => CreateLine(line),
        ImageObject image => CreateImage(image, doc),
        _ => PlaceholderBox(obj.GetType().Name),
    };

    private static Brush ColorBrush(string? hex)
    {
        // A colour that doesn't parse falls back to black; each colour gets one frozen
        // brush, shared by every object that uses it.
        var rgb = TextColor.Parse(hex);
        // A null or unparseable colour draws in black.
        if (rgb is not { } color)
            return Ink;
        var (r, g, b) = color;

        // Spellings that normalize to the same key share one brush.
        var key = TextColor.Normalize(hex);
        if (!ColorBrushes.TryGetValue(key, out var brush))
            ColorBrushes[key] = brush = Freeze(new SolidColorBrush(Color.FromRgb(r, g, b)));
        return brush;
    }

    private static FrameworkElement CreateText(TextObject text, LabelDocument doc, IReadOnlyDictionary<string, string>? data)
    {
        var value = BindingResolver.Resolve(doc, text, data);
        var size = text.Font.SizePt;
        // Only a real value is fitted; the placeholder keeps the declared size.
        if (value is not null)
            (size, value) = TextFit.Fit(text, value);

        return TextBlockFor(text, value, size, ColorBrush(text.Color));
    }

    /// <summary>The WPF text block for a text object and its fitted value and size
    /// (shrink-fit already applied). <paramref name="ink"/>: the text's brush, black when null.
    /// A missing value shows as its <c>{fieldName}</c> placeholder in grey.</summary>
    internal static TextBlock TextBlockFor(TextObject text, string? value, decimal sizePt, Brush? ink = null)
    {
        var font = text.Font;
        // Example: 10 pt is 10 × 25.4 / 72 ≈ 3.53 mm of font size. Built-in fonts always draw as
        // bold Arial Narrow.
        var block = new TextBlock
        {
            Text = value ?? "{" + text.FieldName + "}",
            // A fixed box with overflow clip keeps the text inside the declared object box;
            // unclipped WPF text may extend past it.
            ClipToBounds = text.Overflow == TextOverflow.Clip,
            // A missing binding gets the placeholder brush, so missing data stays visible.
            Foreground = value is null ? Placeholder : ink ?? Ink,
            // Name, bold, italic and size only; pt -> mm by the spool's conversion, so the
            // preview lays a string out as it prints.
            FontFamily = new FontFamily(font.Source == FontSource.PrinterResident ? "Arial Narrow" : font.Family),
            FontWeight = font.Bold || font.Source == FontSource.PrinterResident ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = font.Italic ? FontStyles.Italic : FontStyles.Normal,
            FontSize = (double)sizePt * MmPerPoint,
            TextAlignment = text.Alignment switch
            {
                Welvaria.Core.Labels.TextAlignment.Center => System.Windows.TextAlignment.Center,
                Welvaria.Core.Labels.TextAlignment.Right => System.Windows.TextAlignment.Right,
                Welvaria.Core.Labels.TextAlignment.Justify => System.Windows.TextAlignment.Justify,
                _ => System.Windows.TextAlignment.Left,
            },
            TextWrapping = TextWrapping.Wrap,
        };
        return block;
    }

    private static FrameworkElement CreateBarcode(BarcodeObject barcode, LabelDocument doc, IReadOnlyDictionary<string, string>? data)
    {
        // The preview shows an unsupported or unencodable barcode as a grey box, while print
        // leaves it out with a warning.
        if (!BarcodeEncoder.IsSupported(barcode.Symbology))
            return PlaceholderBox($"{SymbologyNames.DisplayName(barcode.Symbology)} (not rendered yet)");

        var value = BindingResolver.Resolve(doc, barcode, data);
        if (value is null)
            return PlaceholderBox("{" + barcode.FieldName + "}");

        // The same encoder the print pipeline rasterizes from -- one symbology
        // implementation serving preview and print.
        IEncodedSymbol symbol;
        try
        {
            symbol = BarcodeEncoder.Encode(barcode, value);
        }
        catch (BarcodeDataException problem)
        {
            return PlaceholderBox(problem.Message);
        }

        if (symbol is MatrixSymbol matrix)
        {
            // Whole dots at the label's resolution, converted back to millimetres: 3 dots at 300
            // dpi give 0.254 mm per module.
            var matrixModule = BarcodeGeometry.ModuleDots(barcode.ModuleWidthMm, doc.Setup.Dpi)
                * 25.4 / doc.Setup.Dpi;
            return CreateMatrix(matrix, matrixModule);
        }

        var linear = (LinearSymbol)symbol;
        bool IsGuard(int module) => linear.GuardModules.Any(g => module >= g.Start && module < g.Start + g.Length);

        // Whole modules, so the preview's edges hold where the print raster's would.
        var dpi = doc.Setup.Dpi;
        var module = BarcodeGeometry.ModuleDots(barcode.ModuleWidthMm, dpi) * 25.4 / dpi;
        var barAreaHeight = (double)barcode.HeightMm;
        var barHeight = barcode.ShowHumanReadable ? barAreaHeight * 0.8 : barAreaHeight;
        var textHeight = barAreaHeight - barHeight;
        // Example: a 10 mm barcode with text has 8 mm bars, a 2 mm text band, and 9 mm guard bars
        // reaching halfway into the band.
        var guardHeight = barcode.ShowHumanReadable ? barHeight + textHeight * 0.5 : barAreaHeight;

        var bars = new GeometryGroup();
        for (var i = 0; i < linear.Modules.Count;)
        {
            if (!linear.Modules[i]) { i++; continue; }
            var start = i;
            var guard = IsGuard(start);
            // Consecutive dark modules merge into one rectangle. A run also ends where guard
            // status changes, so guard bars keep their own height.
            while (i < linear.Modules.Count && linear.Modules[i] && IsGuard(i) == guard)
                i++;
            bars.Children.Add(new RectangleGeometry(new System.Windows.Rect(start * module, 0, (i - start) * module, guard ? guardHeight : barHeight)));
        }
        bars.Freeze();

        var canvas = new Canvas();
        canvas.Children.Add(new Path { Data = bars, Fill = Ink });

        if (barcode.ShowHumanReadable)
        {
            foreach (var segment in linear.Segments)
            {
                // DownOnly shrinks the text to fit its segment but never enlarges it. The width is
                // at least one module, so a zero-length segment still gets room. The font is 0.9
                // of the band, at least 1 mm: a 2 mm band gives 1.8.
                var label = new Viewbox
                {
                    Width = Math.Max(module, (segment.EndModule - segment.StartModule) * module),
                    Height = textHeight,
                    StretchDirection = StretchDirection.DownOnly,
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = new TextBlock { Text = segment.Text, FontFamily = new FontFamily("Consolas"), FontSize = Math.Max(1.0, textHeight * 0.9), Foreground = Ink },
                };
                Canvas.SetLeft(label, segment.StartModule * module);
                // The human-readable text starts right under the bars, at the top of the text
                // band.
                Canvas.SetTop(label, barHeight);
                canvas.Children.Add(label);
            }
        }

        return canvas;
    }

    /// <summary>A 2D symbol's dark modules as one filled path, row 0 at the top.</summary>
    private static FrameworkElement CreateMatrix(MatrixSymbol symbol, double module)
    {
        var pixels = new GeometryGroup();
        var modules = symbol.Modules;
        for (var row = 0; row < symbol.RowCount; row++)
        {
            // Each horizontal run of dark modules in a row becomes one rectangle one module tall.
            for (var column = 0; column < symbol.Columns;)
            {
                if (!modules[row, column]) { column++; continue; }
                var start = column;
                while (column < symbol.Columns && modules[row, column])
                    column++;
                pixels.Children.Add(new RectangleGeometry(
                    new System.Windows.Rect(start * module, row * module, (column - start) * module, module)));
            }
        }
        pixels.Freeze();
        var canvas = new Canvas();
        canvas.Children.Add(new Path { Data = pixels, Fill = Ink });
        return canvas;
    }

    private static FrameworkElement CreateShape(ShapeObject shape)
    {
        // Every kind other than Ellipse draws as a rectangle rounded by the corner radius.
        Shape visual = shape.Kind == ShapeKind.Ellipse
            ? new Ellipse()
            : new Rectangle { RadiusX = (double)shape.CornerRadiusMm, RadiusY = (double)shape.CornerRadiusMm };
        visual.Stroke = Ink;
        visual.StrokeThickness = (double)shape.StrokeMm;
        // A filled shape uses the same ink as its outline.
        visual.Fill = shape.Filled ? Ink : null;
        return visual;
    }

    private static FrameworkElement CreateLine(LineObject line)
    {
        var dx = (double)line.WidthMm;
        var dy = (double)line.HeightMm;
        // Example: width -10 and height 5 give offsets -10 and 0, so the line runs from (10, 0) to
        // (0, 5) inside its holder. Place moves the holder 10 mm left, which puts the start back
        // on the object's X.
        var offsetX = Math.Min(0, dx);
        var offsetY = Math.Min(0, dy);

        // A line may run left or up (width/height may be negative): draw it from the
        // normalised corner of its canvas.
        var holder = new Canvas();
        // Dash arrays scale with the stroke: 4 and 2 at 0.5 mm make 2 mm dashes with 1 mm gaps.
        holder.Children.Add(new Line
        {
            X1 = -offsetX,
            Y1 = -offsetY,
            X2 = dx - offsetX,
            Y2 = dy - offsetY,
            Stroke = Ink,
            StrokeThickness = (double)line.StrokeMm,
            StrokeDashArray = line.Style switch
            {
                LineStyle.Dashed => new DoubleCollection { 4, 2 },
                LineStyle.Dotted => new DoubleCollection { 1, 1.5 },
                _ => null,
            },
        });
        return holder;
    }

    private static FrameworkElement CreateImage(ImageObject image, LabelDocument doc)
    {
        var picture = WpfLabelRasterizer.ImagePicture(doc, image, doc.Setup.Dpi);
        if (picture is null)
        {
            // An empty asset name means no picture was chosen yet, which reads differently from
            // one that cannot be loaded.
            var caption = string.IsNullOrEmpty(image.AssetName) ? "Image: choose a picture" : $"Image '{image.AssetName}' is missing";
            return PlaceholderBox(caption);
        }
        var element = new Image
        {
            Source = LabelPictures.ToBitmap(picture),
            Stretch = Stretch.Fill,
        };
        // Nearest neighbour keeps the picture's hard pixel edges when magnified on screen.
        RenderOptions.SetBitmapScalingMode(element, BitmapScalingMode.NearestNeighbor);
        return element;
    }

    /// <summary>An unrendered (or unresolvable) object stands in as a grey box with
    /// a caption -- seeing it grey among the ink is how a user notices something will not print.</summary>
    private static FrameworkElement PlaceholderBox(string caption)
        => new Border
        {
            BorderBrush = Placeholder,
            BorderThickness = new Thickness(0.2),
            Background = PlaceholderFill,
            Child = new Viewbox
            {
                StretchDirection = StretchDirection.DownOnly,
                Margin = new Thickness(0.5),
                Child = new TextBlock { Text = caption, Foreground = Placeholder, FontSize = 2.5 },
            },
        };

    /// <summary>A rectangle of one part's size and corner radius, with the given fill,
    /// stroke and optional dashes.</summary>
    private static Rectangle PartShape(LabelPart part, Brush? fill, Brush? stroke, double thickness, double[]? dashes = null)
        => new()
        {
            Width = (double)part.WidthMm,
            Height = (double)part.HeightMm,
            RadiusX = (double)part.CornerRadiusMm,
            RadiusY = (double)part.CornerRadiusMm,
            Fill = fill,
            Stroke = stroke,
            StrokeThickness = thickness,
            StrokeDashArray = dashes is null ? null : new DoubleCollection(dashes),
        };

    /// <summary>Sizes an element to its object's bounds and rotates it about its centre.</summary>
    private static FrameworkElement Place(FrameworkElement element, LabelObject obj)
    {
        // A negative extent runs left or up from the object's position.
        var rawWidth = (double)obj.WidthMm;
        var rawHeight = (double)obj.HeightMm;

        element.Width = Math.Abs(rawWidth);
        element.Height = Math.Abs(rawHeight);
        // A negative extent shifts the box back by its size: X 20 with width -8 becomes left 12,
        // width 8.
        Canvas.SetLeft(element, (double)obj.X + Math.Min(0, rawWidth));
        Canvas.SetTop(element, (double)obj.Y + Math.Min(0, rawHeight));
        if (obj.Rotation != 0)
        {
            // Rotation turns about the box's centre, not about its top-left corner.
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            element.RenderTransform = new RotateTransform((double)obj.Rotation);
        }
        return element;
    }

    /// <summary>Positions an element at a box's top-left corner; the element carries its
    /// own size.</summary>
    private static FrameworkElement At(FrameworkElement element, Welvaria.Core.Labels.Rect box)
    {
        Canvas.SetLeft(element, (double)box.X);
        Canvas.SetTop(element, (double)box.Y);
        return element;
    }

    private static FrameworkElement Overlay(FrameworkElement element)
    {
        // Guides and error boxes annotate the design; they never swallow a click meant
        // for the object they point at.
        element.IsHitTestVisible = false;
        return element;
    }

    private static T Freeze<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    /// <summary>
    /// Adds a warning sentence to the list unless the same sentence is already there.
    /// </summary>
    internal static void Warn(ICollection<string> list, string message)
    {
        // Identical sentences collapse, so two objects with the same name and the same fault give
        // one warning.
        if (!list.Contains(message))
            list.Add(message);
    }
}
