/*
 * Builds a WPF side panel that edits either the label setup, when nothing is selected, or one
 * selected label object, with a plain summary for a multi-selection. Each field helper adds a
 * labelled row to a two-column grid and registers a refresher that copies the model value into its
 * control. User edits call a setter closure and then raise Changed. Show first builds a key from
 * everything the layout branches on. If the key matches the previous one, only the refreshers run,
 * so controls, focus and half-typed text survive. Otherwise the panel is cleared and rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Welvaria.Core.Barcodes;
using Welvaria.Core.Editing;
using Welvaria.Core.Labels;
using Length = Welvaria.Core.Editing.Length;
using TextAlignment = Welvaria.Core.Labels.TextAlignment;

namespace Welvaria.Designer.Editing;

/// <summary>
/// The properties panel: everything about the label setup (when nothing is
/// selected) or the selected object (when something is). Edits go straight to
/// the document (or to the objects and setup objects, which hold the same
/// references), refreshing the whole panel re-reads every field, and the
/// Changed event tells the owner to re-render the canvas.
/// </summary>
public sealed class PropertiesPanel : ScrollViewer
{
    /// <summary>
    /// Placeholder shown when no data field is bound or no picture is chosen. BindingFields maps
    /// this choice back to a null FieldName.
    /// </summary>
    private const string NoField = "(none)";
    /// <summary>
    /// Vertical stack that sections, hints and row grids are appended to, in build order. It is
    /// emptied on every rebuild.
    /// </summary>
    private readonly StackPanel _root;
    /// <summary>
    /// One action per control, run in registration order by Refresh to pull current values from the
    /// document. The list is rebuilt together with the controls.
    /// </summary>
    private readonly List<Action> _refreshers = [];
    /// <summary>
    /// Grid that Row is filling at the moment. Null means the next Row starts a new grid at the end
    /// of _root.
    /// </summary>
    private Grid? _grid;
    /// <summary>
    /// True while Refresh writes values into controls. The change handlers check it, so these
    /// writes are not taken as user edits that would call setters and raise Changed.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Key of the layout built last, compared by Show to decide between a refresh and a rebuild.
    /// </summary>
    private object? _shownKey;

    // Fonts a Zebra printer keeps in firmware.
    private static readonly string[] ResidentFonts = ["0", "A", "B", "D", "E", "F", "G", "H"];
    /// <summary>
    /// Static brushes shared by every panel: the section header text, the divider line under each
    /// header, and hint text and read-only values.
    /// </summary>
    private static readonly Brush HeaderBrush = new SolidColorBrush(Color.FromRgb(0x1F, 0x3A, 0x5F));
    private static readonly Brush DividerBrush = new SolidColorBrush(Color.FromRgb(0xDD, 0xE3, 0xEB));
    private static readonly Brush HintBrush = new SolidColorBrush(Color.FromRgb(0x5B, 0x6B, 0x80));

    /// <summary>
    /// Characters for insert-symbol dropdowns, one place for every field that
    /// offers one: the currency marks first, then the shapes and marks that
    /// come up on labels.
    /// </summary>
    private static readonly (string Char, string Name)[] Symbols =
    [
        ("₹", "Indian rupee"), ("$", "Dollar"), ("€", "Euro"), ("£", "Pound"),
        ("¥", "Yen / yuan"), ("¢", "Cent"), ("₩", "Won"), ("₽", "Ruble"),
        ("₺", "Lira"), ("₱", "Peso"), ("฿", "Baht"), ("₫", "Dong"),
        ("د.إ", "Dirham"), ("﷼", "Riyal"), ("°", "Degree"), ("℃", "Degrees Celsius"),
        ("℉", "Degrees Fahrenheit"), ("µ", "Micro"), ("±", "Plus-minus"), ("×", "Multiply"),
        ("÷", "Divide"), ("≤", "Less or equal"), ("≥", "Greater or equal"), ("‰", "Per mille"),
        ("½", "Half"), ("¼", "Quarter"), ("¾", "Three quarters"), ("²", "Squared"),
        ("³", "Cubed"), ("©", "Copyright"), ("®", "Registered"), ("™", "Trademark"),
        ("℮", "Estimated sign (e-mark)"), ("№", "Number"), ("§", "Section"), ("•", "Bullet"),
        ("–", "En dash"), ("→", "Arrow"), ("✓", "Check mark"), ("★", "Star"), ("Ø", "Diameter"),
    ];

    /// <summary>
    /// Ends with Show(null, []), so a new panel already shows the "Open or create" hint.
    /// </summary>
    public PropertiesPanel()
    {
        _root = new StackPanel { Margin = new Thickness(10, 8, 10, 10) };
        Content = _root;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // With horizontal scrolling disabled, the content gets the viewport's width. Hints can
        // then wrap and the editor column can stretch.
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        Show(null, []);
    }

    /// <summary>An edit changed the document.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Shows the panel for the current selection: the label setup when the
    /// document is open and nothing is selected, field-by-field editing for a
    /// single object, and a summary for a multi-selection.
    /// </summary>
    public void Show(LabelDocument? doc, IReadOnlyList<LabelObject> selection)
    {
        // The key holds what the chosen builder branches on. With nothing selected: field names
        // and sources, compliance mode, and whether there is more than one column. With one
        // object: the object, the field names, and a string of shape kind, font source, bound
        // field name, that field's source and symbology. With several: only their count. Tuples
        // compare member by member. For example, moving a text object keeps the key, but switching
        // its font source changes it, and the rebuilt row then reads "Printer font".
        var key = doc is null ? null : selection is [] ? (object)(doc, string.Join("\n", doc.Fields.Select(f => $"{f.Name}|{f.Source}")), doc.Setup.Compliance, doc.Setup.Across.Columns > 1) : selection is [var single]
            ? (object)(doc, single, string.Join("\n", doc.Fields.Select(f => f.Name)),
                $"{(single as ShapeObject)?.Kind}|{(single as TextObject)?.Font.Source}|{(single as IBindable)?.FieldName}|{((single as IBindable)?.FieldName is { } name ? LabelFields.Find(doc, name)?.Source : null)}|{(single as BarcodeObject)?.Symbology}")
            : (doc, selection.Count);
        // The unit is part of the key because labels, tooltips and NumberField's captured unit are
        // fixed when a row is built. Switching units therefore forces a rebuild.
        key = key is null ? null : (key, DesignerSettings.Unit);
        // Same layout: the existing controls just re-read their values. Refreshers skip boxes that
        // have keyboard focus, so text being typed is kept.
        if (key is not null && key.Equals(_shownKey))
        {
            Refresh();
            return;
        }
        _shownKey = key;
        // The old refreshers point at controls that are about to be dropped, so they go too.
        // Clearing _grid makes the first Row of the new build start a fresh grid.
        _refreshers.Clear();
        _root.Children.Clear();
        _grid = null;

        if (doc is null)
        {
            Hint("Open or create a label to edit its properties.");
            return;
        }
        if (selection is [])
        {
            BuildLabel(doc);
        }
        else if (selection is [var selected])
        {
            BuildObject(doc, selected);
        }
        else
        {
            Section($"{selection.Count} objects selected");
            Hint("Select a single object to edit its properties. Drag or use the arrow keys to move them together.");
        }
        // The builders only create empty controls, so this first Refresh fills in every value.
        Refresh();
    }

    private void BuildLabel(LabelDocument doc)
    {
        var setup = doc.Setup;
        Section("Label");
        // A blank or whitespace name keeps the old name. TextField then re-reads it, so the box
        // shows the old name again.
        TextField("Name", () => doc.Name, v => doc.Name = v.Trim().Length > 0 ? v.Trim() : doc.Name);
        // The 1 to 1000 bounds are checked against the parsed value as stored in WidthMm and
        // HeightMm, not against the typed number.
        LengthField("Width", () => setup.WidthMm, v => setup.WidthMm = v, 1, 1000);
        LengthField("Height", () => setup.HeightMm, v => setup.HeightMm = v, 1, 1000);
        ChoiceField("Printer DPI", LabelValidator.SupportedDpi, () => setup.Dpi, v => setup.Dpi = v);
        ChoiceField("Orientation", Enum.GetValues<PrintOrientation>(), () => setup.Orientation, v => setup.Orientation = v);
        // The dropdown offers two strings, and any mode other than Gs1 is shown as Suggestions.
        // Compliance is in the layout key, so picking one rebuilds and the hint below changes with
        // it.
        ChoiceField("Barcode checks", new[] { "Suggestions", "GS1 compliant" }, () => setup.Compliance == ComplianceMode.Gs1 ? "GS1 compliant" : "Suggestions",
            v => setup.Compliance = v == "GS1 compliant" ? ComplianceMode.Gs1 : ComplianceMode.Suggestions);
        Hint(setup.Compliance == ComplianceMode.Gs1
            ? "GS1 compliant: quiet zones, rotation and GS1 text rules are errors. Use for labels that must pass GS1 checks."
            : "Suggestions: scanning advice (quiet zones, rotation) is shown as warnings; nothing is blocked.");

        Section("Media");
        // Media is replaced as a whole with a copy made by "with", rather than changed in place.
        // Gap, finish and cut interval do the same.
        ChoiceField("Sensing", Enum.GetValues<MediaSensing>(), () => setup.Media.Sensing, v => setup.Media = setup.Media with { Sensing = v },
            v => MediaSettings.DisplayName(v));
        LengthField("Gap / mark", () => setup.Media.GapMm, v => setup.Media = setup.Media with { GapMm = v }, 0, 50);
        ChoiceField("Finish", Enum.GetValues<MediaFinish>(), () => setup.Media.Finish, v => setup.Media = setup.Media with { Finish = v },
            v => MediaSettings.DisplayName(v));
        // The entry is already rounded to 0 decimals by NumberField, which uses banker's rounding
        // (2.5 becomes 2). The cast then stores it as an int from 1 to 9999.
        NumberField("Cut every (labels)", () => setup.Media.CutEvery, v => setup.Media = setup.Media with { CutEvery = (int)Math.Round(v) },
            1, 9999, 0);
        Hint("Sent with ZPL, TSPL, EZPL and DPL; Print can change it for one job. \"Printer's setting\" sends nothing. "
            + "Windows driver printing uses the driver's own settings.");

        Section("Labels across");
        // Whether Columns is above 1 is part of the key. Going from 1 to 2 columns rebuilds the
        // panel and adds the gap, fill and live-hint rows; going back to 1 removes them.
        NumberField("Labels across", () => setup.Across.Columns, v => setup.Across = setup.Across with { Columns = (int)Math.Round(v) },
            1, 10, 0);
        if (setup.Across.Columns > 1)
        {
            LengthField("Gap between", () => setup.Across.GapMm, v => setup.Across = setup.Across with { GapMm = v },
                0, 100);
            ChoiceField("Each column", Enum.GetValues<AcrossFill>(), () => setup.Across.Fill, v => setup.Across = setup.Across with { Fill = v },
                v => v == AcrossFill.Repeat ? "Same label" : "Next label");
            // The hint is re-read like a value, so a new count, width, gap or fill shows in it
            // without rebuilding the rows.
            Hint("");
            // Hint has just appended its TextBlock as the last child of _root, so this picks up
            // that block for the refresher to rewrite.
            var acrossHint = (TextBlock)_root.Children[^1];
            AddRefresher(() => acrossHint.Text = $"Design one label; it prints {setup.Across.Columns} across, so the print width is " +
                 $"{Length.FormatWithUnit(setup.Across.RowWidthMm(setup.WidthMm), DesignerSettings.Unit)} (labels and gaps; the printer centres it). " +
                 (setup.Across.Fill == AcrossFill.Repeat
                     ? "Same label: every label in a row is the same, and copies count rows."
                     : "Next label: each column takes the next record or serial number; copies count labels."));
        }
        else
        {
            Hint("For rolls with 2 or more labels side by side. The design stays one label.");
        }

        Section("Data fields");
        Hint("Text and barcodes can be linked to a field. A data field comes from the data (or is typed when printing); a field can also be asked when printing, or be a serial number. The sample value is shown in the design.");
        // One group of rows per data field. Adding, removing, renaming or changing the source of a
        // field alters the key and rebuilds the list.
        foreach (var field in doc.Fields)
        {
            var current = field;
            TextField("Field", () => current.Name, v => LabelFields.Rename(doc, current, v));
            // Settings objects are created only when missing (??=). Switching a field to Data and
            // back keeps its earlier prompt or serial settings.
            ChoiceField("Type", Enum.GetValues<FieldSource>(), () => current.Source, v =>
            {
                current.Source = v;
                if (v == FieldSource.Prompt) current.Prompt ??= new PromptSettings();
                if (v == FieldSource.Serial) current.Serial ??= new SerialSettings();
            }, v => v switch
            {
                FieldSource.Prompt => "Asked when printing",
                FieldSource.Serial => "Serial number",
                _ => "Data",
            });
            // An empty sample is stored as null, and the getter shows null as an empty box.
            TextField("Sample", () => current.SampleValue ?? "", v => current.SampleValue = v.Length == 0 ? null : v);
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            // Only asked and serial fields have settings to open. Data fields get just the Remove
            // button.
            if (current.Source != FieldSource.Data)
            {
                var settings = Button("Settings…", () =>
                {
                    // The dialog is modal. Button raises Changed after it closes, whatever the
                    // result.
                    new FieldSettingsWindow(doc, current) { Owner = Window.GetWindow(this) }.ShowDialog();
                });
                settings.Margin = new Thickness(0, 0, 6, 0);
                row.Children.Add(settings);
            }
            row.Children.Add(Button("Remove field", () => LabelFields.Remove(doc, current)));
            // The empty label gives the button row no caption, and the bottom gap of 10 separates
            // one field's group from the next.
            Row("", row, 10);
        }
        Row("", Button("Add field", () => LabelFields.Add(doc)));
    }

    private void BuildObject(LabelDocument doc, LabelObject obj)
    {
        switch (obj)
        {
            case TextObject:
                Section("Text");
                break;
            case BarcodeObject:
                Section("Barcode");
                break;
            case ShapeObject:
                Section("Shape");
                break;
            case LineObject:
                Section("Line");
                break;
            case ImageObject:
                Section("Image");
                break;
            default:
                Section("Object");
                break;
        }
        TextField("Name", () => obj.Name ?? "", v => obj.Name = v.Trim().Length == 0 ? null : v.Trim());
        LengthField("X", () => obj.X, v => obj.X = v);
        LengthField("Y", () => obj.Y, v => obj.Y = v);
        // Lines get no lower bound, so a run of zero is not rejected. Every other object has to be
        // at least 0.5.
        decimal? minSize = obj is LineObject ? null : 0.5m;
        // An auto-width barcode gets its width from its data and bar width, so a read-only value
        // is shown in place of an editable width.
        if (obj is BarcodeObject autoBarcode && BarcodeGeometry.IsAutoWidth(autoBarcode))
        {
            ReadOnlyField($"Width ({DesignerSettings.UnitSymbol})", () => Length.Format(obj.WidthMm, DesignerSettings.Unit),
                "Set by the data and the bar width. Drag a side handle or change Bar width to resize.");
        }
        else
        {
            LengthField(obj is LineObject ? "Run X" : "Width", () => obj.WidthMm, v => obj.WidthMm = v, minSize);
        }
        // Matrix barcodes get their height from data and module size, so the height is read-only
        // too.
        if (obj is BarcodeObject autoHeight && BarcodeGeometry.IsMatrix(autoHeight))
        {
            ReadOnlyField($"Height ({DesignerSettings.UnitSymbol})", () => Length.Format(obj.HeightMm, DesignerSettings.Unit),
                "Set by the data and the module size. Drag a handle or change Module size to resize.");
        }
        else
        {
            LengthField(obj is LineObject ? "Run Y" : "Height", () => obj.HeightMm, v => obj.HeightMm = v, minSize);
        }
        // Folds any angle into 0 to under 360. Decimal % keeps the sign of the dividend: -90 gives
        // -90, then 270, then 270; 450 gives 90, then 450, then 90.
        NumberField("Rotation (°)", () => obj.Rotation, v => obj.Rotation = ((v % 360) + 360) % 360);
        CheckField("Locked", () => obj.Locked, v => obj.Locked = v);

        switch (obj)
        {
            case TextObject text:
                Section("Content");
                BindingFields(doc, text, () => text.Value, v => text.Value = v, v => text.FieldName = v);
                Section("Font");
                // Font source is part of the key, so this choice rebuilds the panel. The family
                // row's caption and suggestion list then match the new source.
                ChoiceField("Font type", Enum.GetValues<FontSource>(), () => text.Font.Source, v =>
                {
                    // A typed family from the other set would not print, so flip
                    // to a family the new source has: the printer's built-in
                    // fonts, or Arial.
                    var family = v == FontSource.PrinterResident
                        ? (ResidentFonts.Contains(text.Font.Family) ? text.Font.Family : "0")
                        : (ResidentFonts.Contains(text.Font.Family) ? "Arial" : text.Font.Family);
                    text.Font = text.Font with { Source = v, Family = family };
                });
                FamilyField(text);
                // Point size accepted from 2 to 500, rounded to 2 decimals.
                NumberField("Size (pt)", () => text.Font.SizePt,
                    v => text.Font = text.Font with { SizePt = v }, 2, 500);
                CheckField("Bold", () => text.Font.Bold, v => text.Font = text.Font with { Bold = v });
                CheckField("Italic", () => text.Font.Italic, v => text.Font = text.Font with { Italic = v });
                ColorField(text);
                ChoiceField("Alignment", Enum.GetValues<TextAlignment>(), () => text.Alignment, v => text.Alignment = v);
                ChoiceField("Too long", Enum.GetValues<TextOverflow>(), () => text.Overflow, v => text.Overflow = v,
                    v => v switch
                    {
                        TextOverflow.ShrinkToFit => "Shrink to fit",
                        TextOverflow.Clip => "Cut off",
                        _ => "Wrap",
                    });
                break;
            case BarcodeObject barcode:
                Section("Barcode");
                // Symbology is part of the key, so a new type rebuilds the panel. This updates the
                // value hint, the module-size caption and the QR and Show text rows.
                ChoiceField("Type", Enum.GetValues<Symbology>(), () => barcode.Symbology, v =>
                {
                    barcode.Symbology = v;
                    // Keep the current value unless it does not fit the new
                    // type (for example "HELLO WORLD" is not a valid EAN-13).
                    if (barcode.FieldName is null && BarcodeEncoder.IsSupported(v))
                    {
                        try
                        {
                            BarcodeEncoder.Encode(v, barcode.Value);
                        }
                        catch (BarcodeDataException)
                        {
                            barcode.Value = BarcodeEncoder.ExampleValue(v);
                        }
                    }
                }, SymbologyNames.DisplayName);
                BindingFields(doc, barcode, () => barcode.Value, v => barcode.Value = v, v => barcode.FieldName = v);
                // The hint text is read once at build time. This is enough because changing
                // symbology rebuilds the panel.
                Hint(BarcodeEncoder.ValueHint(barcode.Symbology));
                var matrix = BarcodeGeometry.IsMatrix(barcode);
                // Bounds 0.05 to 5 with 3 decimals, because module sizes are fractions of a
                // millimetre. The caption follows whether the type is matrix.
                LengthField(matrix ? "Module size" : "Bar width", () => barcode.ModuleWidthMm,
                    v => barcode.ModuleWidthMm = v, 0.05m, 5, 3);
                // Recomputed on every refresh from the current module size and the label's DPI. It
                // shows the whole number of dots the printer will use and their real size.
                ReadOnlyField("Printer dots", () =>
                {
                    var dots = BarcodeGeometry.ModuleDots(barcode.ModuleWidthMm, doc.Setup.Dpi);
                    return $"{dots} dot{(dots == 1 ? "" : "s")} @ {doc.Setup.Dpi} dpi = {Length.FormatWithUnit(BarcodeGeometry.DotsToMm(dots, doc.Setup.Dpi), DesignerSettings.Unit, 3)}";
                }, "The printer can only print whole dots, so the bar width is rounded to this.");
                if (barcode.Symbology == Symbology.QrCode)
                {
                    ChoiceField("Error correction", Enum.GetValues<QrErrorCorrection>(), () => barcode.QrErrorCorrection,
                        v => barcode.QrErrorCorrection = v);
                }
                if (!matrix)
                {
                    CheckField("Show text", () => barcode.ShowHumanReadable, v => barcode.ShowHumanReadable = v);
                }
                Hint(matrix
                    ? "Size follows the data: module size (rounded to whole printer dots) × the number of modules. Add a text object for any human-readable text."
                    : BarcodeGeometry.IsAutoWidth(barcode)
                        ? "Width follows the data: bar width (rounded to whole printer dots) × the number of bars."
                        : "Bar width is the narrowest bar; it is rounded to whole printer dots.");
                break;
            case ShapeObject shape:
                Section("Shape");
                ChoiceField("Kind", Enum.GetValues<ShapeKind>(), () => shape.Kind, v => shape.Kind = v);
                LengthField("Stroke", () => shape.StrokeMm, v => shape.StrokeMm = v, 0.05m, 50);
                CheckField("Filled", () => shape.Filled, v => shape.Filled = v);
                // Only rectangles get a corner radius row. Kind is in the key, so changing it
                // rebuilds.
                if (shape.Kind == ShapeKind.Rectangle)
                    LengthField("Corner radius", () => shape.CornerRadiusMm, v => shape.CornerRadiusMm = v, 0, 100);
                break;
            case LineObject line:
                Section("Line");
                LengthField("Stroke", () => line.StrokeMm, v => line.StrokeMm = v, 0.05m, 50);
                ChoiceField("Style", Enum.GetValues<LineStyle>(), () => line.Style, v => line.Style = v);
                break;
            case ImageObject image:
                Section("Image");
                // The chosen graphic's file name, with the button that picks
                // it from the label or the library.
                var picture = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                // Refreshed like any value, so a newly chosen picture's name appears without a
                // rebuild. The tooltip shows a name that is too long for the row.
                AddRefresher(() =>
                {
                    picture.Text = string.IsNullOrEmpty(image.AssetName) ? NoField : image.AssetName;
                    picture.ToolTip = picture.Text;
                });
                Row("Picture", picture, 4);
                Row("", Button("Choose picture…", () =>
                {
                    // A null result means the picker was closed without a choice. Button still
                    // raises Changed afterwards.
                    if (ImagePicker.Choose(Window.GetWindow(this), doc) is not { } chosen)
                        return;
                    var (name, aspect) = chosen;
                    image.AssetName = name;
                    if (image.KeepAspectRatio)
                        image.HeightMm = Math.Max(0.5m, Math.Round(image.WidthMm / (decimal)aspect, 1));
                }));
                CheckField("Keep proportions", () => image.KeepAspectRatio, v => image.KeepAspectRatio = v);
                ChoiceField("Black & white", Enum.GetValues<ImageConversion>(), () => image.Conversion, v => image.Conversion = v,
                    c => c == ImageConversion.Dither ? "Dither (photos, shading)" : "Sharp (logos, line art)");
                Hint("The canvas shows the picture as the printer prints it: black and white dots at the label's resolution. The picture is stored in the label file.");
                break;
        }
    }

    /// <summary>A text/barcode value with a box to link it to a data field.</summary>
    private void BindingFields(LabelDocument doc, IBindable obj, Func<string> getValue, Action<string> setValue,
        Action<string?> setField,
        bool multiline = false)
    {
        // The placeholder comes first, so unbinding is always the first choice in the list.
        var fieldNames = new[] { NoField }.Concat(doc.Fields.Select(f => f.Name)).ToArray();
        // A bound name that matches no field in the document shows as the placeholder. Otherwise
        // the matched field's own Name is shown, so it equals a list entry.
        ChoiceField("Data field", fieldNames, () => obj.FieldName is { } name ? LabelFields.Find(doc, name)?.Name ?? NoField : NoField,
            v => setField(v == NoField ? null : v));
        // The bound field name and its source are in the key. So whether this settings button or
        // the "Make it" buttons show is decided again on every rebuild.
        if (obj.FieldName is { } bound && LabelFields.Find(doc, bound) is { Source: not FieldSource.Data } special)
        {
            Row("", Button(special.Source == FieldSource.Serial ? "Serial number settings…" : "Asked field settings…",
                () => new FieldSettingsWindow(doc, special) { Owner = Window.GetWindow(this) }.ShowDialog()), 4);
        }
        else if (obj.FieldName is null)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var serial = Button("Serial number…", () => AddFieldAndBind(FieldSource.Serial));
            serial.Margin = new Thickness(0, 0, 6, 0);
            serial.ToolTip = "Make this a number that counts on with every label";
            var ask = Button("Ask when printing…", () => AddFieldAndBind(FieldSource.Prompt));
            ask.ToolTip = "Make this a value the operator types or picks when printing";
            row.Children.Add(serial);
            row.Children.Add(ask);
            Row("Make it", row, 4);
        }
        // When bound, the typed value is labelled Fallback. The box is kept so that symbol and
        // field insertion can read its text and caret.
        var valueBox = TextField(obj.FieldName is null ? "Value" : "Fallback", getValue, setValue, multiline);
        // Whether the value box has been clicked into: a symbol is inserted
        // where the text cursor is once you have clicked, and at the end
        // otherwise, so that opening the dropdown does not disturb the cursor.
        var clicked = false;
        valueBox.GotKeyboardFocus += (_, _) => clicked = true;
        // Symbol insertion is offered only for text objects, not barcodes.
        if (obj is TextObject)
        {
            // Key is the inserted text; Value is what the dropdown shows (character plus name).
            var insert = Symbols.Select(sym => new KeyValuePair<string, string>(sym.Char, sym.Char + "   " + sym.Name));
            InsertField("Insert symbol", insert, "Insert a symbol into the value, e.g. MRP ₹ 28.00");
        }
        if (doc.Fields.Count == 0)
        {
            Hint("Add data fields on the label (click empty space) or choose a data source to link this to data.");
        }
        else if (obj.FieldName is null)
        {
            // Each item inserts the field's placeholder text, and the dropdown shows the field's
            // name.
            var insert = doc.Fields.Select(f => new KeyValuePair<string, string>(FieldTemplate.Placeholder(f.Name), f.Name));
            InsertField("Insert field", insert, "Insert a data field into the value, e.g. Batch: {Batch}");
            Hint("Mix data with text: {Field} is replaced by the field's value, e.g. Batch: {Batch}. Use {{ and }} for braces.");
        }

        // Adds a field of the given kind and links the value to it once its
        // settings are confirmed; a cancelled dialog takes the field out again.
        void AddFieldAndBind(FieldSource source)
        {
            // The new field is in doc.Fields before the dialog opens, which is why a cancelled
            // dialog removes it from that list again.
            var field = LabelFields.Add(doc, source);
            if (new FieldSettingsWindow(doc, field) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
            {
                setField(field.Name);
                return;
            }
            doc.Fields.Remove(field);
        }

        // A dropdown that inserts the chosen item into the value box.
        void InsertField(string label, IEnumerable<KeyValuePair<string, string>> items, string tip)
        {
            // Key/Value pairs: the Key is inserted and the Value is displayed.
            var insert = new ComboBox { ItemsSource = items.ToArray(), DisplayMemberPath = "Value", SelectedValuePath = "Key", ToolTip = tip };
            insert.SelectionChanged += (_, _) =>
            {
                // Clearing the selection at the end fires this handler again with no value, and
                // the check returns early. This lets the same item be picked twice in a row.
                if (_refreshing || insert.SelectedValue is not string text)
                    return;
                // Example: value "MRP 28.00" clicked with the caret at 4 inserts "₹" to give "MRP
                // ₹28.00". Without a click it is appended at the end. Clamp keeps a stale caret
                // inside the text.
                var at = clicked ? Math.Clamp(valueBox.CaretIndex, 0, valueBox.Text.Length) : valueBox.Text.Length;
                // Writes through setValue directly rather than the box's own commit, then raises
                // Changed itself.
                setValue(valueBox.Text.Insert(at, text));
                Changed?.Invoke(this, EventArgs.Empty);
                // The box may have focus, and the refresher skips focused boxes, so the stored
                // value is copied back here by hand.
                valueBox.Text = getValue();
                // The caret goes just after the inserted text. Min covers a setter that stored a
                // shorter string.
                valueBox.CaretIndex = Math.Min(valueBox.Text.Length, at + text.Length);
                insert.SelectedItem = null;
            };
            Row(label, insert);
        }
    }

    /// <summary>
    /// The font family box: an editable dropdown of the families this printer
    /// prints (built-in names or Windows font names, depending on the font
    /// type) that also accepts a typed name the dropdown lacks.
    /// </summary>
    private void FamilyField(TextObject text)
    {
        // Own box: editable, with the suggestions only on the dropdown, so
        // that any typed name is accepted.
        var box = new ComboBox { IsEditable = true };
        // Blank input and the unchanged family are ignored. Only a real change replaces the font
        // and raises Changed.
        void Apply()
        {
            if (_refreshing)
                return;
            var family = box.Text.Trim();
            if (family.Length == 0 || family == text.Font.Family)
                return;
            text.Font = text.Font with { Family = family };
            Changed?.Invoke(this, EventArgs.Empty);
        }
        // Commits when the dropdown closes, when focus leaves, or on Enter. A name can therefore
        // be picked or typed.
        box.DropDownClosed += (_, _) => Apply();
        box.LostKeyboardFocus += (_, _) => Apply();
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) Apply(); };
        AddRefresher(() =>
        {
            // The suggestion list is rebuilt on every refresh: the built-in printer fonts for
            // resident fonts, otherwise every installed Windows family sorted by name.
            box.ItemsSource = text.Font.Source == FontSource.PrinterResident
                ? ResidentFonts
                : Fonts.SystemFontFamilies.Select(f => f.Source).Order().ToArray();
            // While the user is typing in the box, its text is left alone.
            if (!box.IsKeyboardFocusWithin)
                box.Text = text.Font.Family;
        });
        Row(text.Font.Source == FontSource.PrinterResident ? "Printer font" : "Family", box);
    }

    private TextBox TextField(string label, Func<string> get, Action<string> set, bool multiline = false)
    {
        var box = new TextBox { AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                                MinHeight = multiline ? 44 : 0 };
        void Apply()
        {
            // Unchanged text returns early, so tabbing through a box raises no Changed.
            if (_refreshing || box.Text == get())
                return;
            set(box.Text);
            Changed?.Invoke(this, EventArgs.Empty);
            box.Text = get(); // normalise (trims, etc.)
        }
        box.LostKeyboardFocus += (_, _) => Apply();
        box.KeyDown += (_, e) =>
        {
            // Escape restores the stored value. Escape is not Enter, so the next check returns.
            if (e.Key == Key.Escape)
                box.Text = get();
            if (e.Key != Key.Enter)
                return;
            // In multi-line boxes plain enter just adds a newline; commit with
            // Enter on single-line boxes or Ctrl+Enter.
            if (!multiline || Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                Apply();
                // Marking Enter handled keeps it from going on to parent elements once it has
                // committed.
                e.Handled = true;
            }
        };
        // Focused boxes are skipped, so a refresh triggered elsewhere does not overwrite text
        // being typed.
        AddRefresher(() => { if (!box.IsKeyboardFocusWithin) box.Text = get(); });
        Row(label, box);
        return box;
    }

    /// <summary>
    /// Appends the unit symbol to the caption and has NumberField parse and format in that unit.
    /// </summary>
    private void LengthField(string label, Func<decimal> get, Action<decimal> set, decimal? min = null, decimal? max = null, int decimals = 2) =>
        NumberField(label + " (" + DesignerSettings.UnitSymbol + ")", get, set, min, max, decimals, length: true);

    private void NumberField(string label, Func<decimal> get, Action<decimal> set, decimal? min = null, decimal? max = null,
        int decimals = 2, bool length = false)
    {
        // A length (in the chosen unit) or a plain number. Either way an
        // unparseable, out-of-range, unchanged entry puts the previous value
        // back.
        var unit = DesignerSettings.Unit;
        // Plain numbers: 3.456 with 2 decimals shows "3.46", and 12.50 shows "12.5". With 0 or 3
        // decimals the "0.###" pattern shows the value rounded to that many places.
        string Format(decimal v) => length ? Length.Format(v, unit, decimals)
            : Math.Round(v, decimals).ToString(decimals == 2 ? "0.##" : "0.###", CultureInfo.InvariantCulture);
        string FormatWithUnit(decimal v) => length ? Length.FormatWithUnit(v, unit, decimals) : Mm.Format(v);
        var box = new TextBox { HorizontalContentAlignment = HorizontalAlignment.Right };
        void Apply()
        {
            if (_refreshing)
                return;
            // Text equal to the formatted current value counts as no edit, so nothing is parsed or
            // written.
            if (box.Text.Trim() == Format(get())) return;
            var parsed = length ? Length.TryParse(box.Text, unit, out var v) : Mm.TryParse(box.Text, out v);
            // Range checks run on the parsed value before rounding. A rejected entry falls through
            // to the line that puts the current value back, with no message.
            if (parsed && (!min.HasValue || v >= min) && (!max.HasValue || v <= max))
            {
                // Rounds to even (2.5 becomes 2, 3.5 becomes 4) and applies to the value as
                // stored.
                v = Math.Round(v, decimals);
                // A value that rounds to the current one changes nothing and raises no Changed.
                if (v != get())
                {
                    set(v);
                    Changed?.Invoke(this, EventArgs.Empty);
                }
            }
            // Runs in every case: an accepted value is shown in its normal format, and a rejected
            // one is replaced by the current value.
            box.Text = Format(get());
        }
        box.LostKeyboardFocus += (_, _) => Apply();
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Apply();
                // Selecting all after Enter lets the next keystrokes replace the value.
                box.SelectAll();
                e.Handled = true;
            }
            if (e.Key == Key.Escape)
            {
                box.Text = Format(get());
            }
        };
        // Both bounds give "lo to hi", a minimum alone gives "At least lo", and an unbounded
        // length gives only the unit hint, without its leading newline. A plain number without a
        // minimum gets no tooltip, even if it has a maximum.
        var range = min is { } lo && max is { } hi ? $"{FormatWithUnit(lo)} to {FormatWithUnit(hi)}{(length ? UnitHint : "")}"
            : min is { } lo2 ? $"At least {FormatWithUnit(lo2)}{(length ? UnitHint : "")}"
            : length ? UnitHint.TrimStart('\n')
            : null;
        box.ToolTip = range;
        AddRefresher(() => { if (!box.IsKeyboardFocusWithin) box.Text = Format(get()); });
        Row(label, box);
    }

    /// <summary>
    /// Each hint starts with a newline so it sits on its own tooltip line under the range.
    /// </summary>
    private static string UnitHint => DesignerSettings.Unit switch
    {
        LengthUnit.Inch => "\nYou can also type millimetres, e.g. 25mm.",
        _ => "\nYou can also type inches, e.g. 2in.",
    };

    /// <summary>
    /// A number shown but not edited: size is not writable for barcodes, whose
    /// size the data and barcode settings decide.
    /// </summary>
    private void ReadOnlyField(string label, Func<string> get, string explanation)
    {
        var box = new TextBox
        {
            IsReadOnly = true,
            IsTabStop = false,
            HorizontalContentAlignment = HorizontalAlignment.Right,
            Background = Brushes.Transparent,
            Foreground = HintBrush,
            ToolTip = explanation,
        };
        // Recomputed on every refresh. There is no change handler, so nothing is ever written
        // back.
        AddRefresher(() => box.Text = get());
        Row(label, box);
    }

    private void ColorField(TextObject text)
    {
        // A dropdown of the preset colours that also takes a typed colour.
        var box = new ComboBox
        {
            IsEditable = true,
            ItemsSource = TextColor.Presets.Select(p => p.Name).ToArray(),
            ToolTip = "Any colour prints on colour printers (Windows driver). "
                    + "Thermal label printers have one ink: light colours print white (over black areas, e.g. a filled box), the rest print black.",
        };
        void Apply()
        {
            if (_refreshing)
                return;
            var typed = box.Text;
            // Preset names match without regard to case. With no match, the default entry's Hex is
            // null and the text goes to Normalize. A null from Normalize means the text is not a
            // colour, and it is ignored until the next refresh.
            var color = TextColor.Presets.FirstOrDefault(p => string.Equals(p.Name, typed, StringComparison.OrdinalIgnoreCase)).Hex
                ?? TextColor.Normalize(typed);
            if (color is null || color == text.Color)
                return;
            text.Color = color;
            Changed?.Invoke(this, EventArgs.Empty);
        }
        // Apply after the selection has reached the box's text, so that a
        // chosen preset is read by its name.
        box.SelectionChanged += (_, _) => Dispatcher.BeginInvoke(Apply);
        box.LostKeyboardFocus += (_, _) => Apply();
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) Apply(); };
        // Shows the preset name when the stored colour equals a preset's Hex, otherwise the colour
        // string itself. If this selects a preset, the deferred Apply runs after _refreshing is
        // cleared. It resolves to the same colour and changes nothing.
        AddRefresher(() => box.Text = TextColor.Presets.FirstOrDefault(p => p.Hex == text.Color).Name ?? text.Color);
        Row("Colour", box);
    }

    private void CheckField(string label, Func<bool> get, Action<bool> set)
    {
        var box = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        // Click is raised by the user, not by the refresher setting IsChecked, so this handler
        // needs no _refreshing check.
        box.Click += (_, _) =>
        {
            set(box.IsChecked == true);
            Changed?.Invoke(this, EventArgs.Empty);
        };
        AddRefresher(() => box.IsChecked = get());
        Row(label, box);
    }

    private void ChoiceField<T>(string label, IEnumerable<T> items, Func<T> get, Action<T> set,
        Func<T, string>? display = null)
    {
        var box = new ComboBox
        {
            ItemsSource = items.Select(i => new KeyValuePair<T, string>(i, display?.Invoke(i) ?? i?.ToString() ?? "")).ToArray(),
            DisplayMemberPath = "Value",
            SelectedValuePath = "Key",
        };
        box.SelectionChanged += (_, _) =>
        {
            // The handler skips refresh writes, a cleared selection, and picking the value already
            // stored.
            if (_refreshing || box.SelectedValue is not T value || EqualityComparer<T>.Default.Equals(value, get()))
                return;
            set(value);
            Changed?.Invoke(this, EventArgs.Empty);
        };
        // A stored value missing from the items leaves the box with no selection; for example, a
        // DPI outside SupportedDpi shows blank.
        AddRefresher(() => box.SelectedValue = get());
        Row(label, box);
    }

    private Button Button(string text, Action action)
    {
        var button = new Button { Content = text, Padding = new Thickness(8, 1, 8, 1), HorizontalAlignment = HorizontalAlignment.Left };
        // Every click raises Changed after the action, even when the action ended up changing
        // nothing, such as a cancelled dialog.
        button.Click += (_, _) =>
        {
            action();
            Changed?.Invoke(this, EventArgs.Empty);
        };
        return button;
    }

    private void AddRefresher(Action refresh) => _refreshers.Add(refresh);

    private void Refresh()
    {
        // The finally block resets the flag even if a refresher throws. Otherwise every change
        // handler would go on ignoring edits.
        _refreshing = true;
        try
        {
            foreach (var refresh in _refreshers)
                refresh();
        }
        finally
        {
            _refreshing = false;
        }
    }

    private void Section(string title)
    {
        _root.Children.Add(new Border
        {
            BorderBrush = DividerBrush,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Margin = new Thickness(0, _root.Children.Count == 0 ? 0 : 14, 0, 6),
            Padding = new Thickness(0, 0, 0, 3),
            Child = new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Foreground = HeaderBrush },
        });
        // Rows after a header start a new grid below it instead of joining the grid above.
        _grid = null;
    }

    private void Hint(string text)
    {
        // Unlike Section, Hint leaves _grid set. A later Row joins the grid that was open before
        // the hint, and that grid sits above the hint in _root.
        _root.Children.Add(new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Foreground = HintBrush,
            FontSize = 11,
            Margin = new Thickness(0, 2, 0, 6),
        });
    }

    private void Row(string label, FrameworkElement editor, double bottomGap = 4)
    {
        if (_grid is null)
        {
            // A fixed 96-pixel caption column, with the editor column taking the rest of the
            // width.
            _grid = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(96) }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } },
            };
            _root.Children.Add(_grid);
        }
        // The new row's index is the count before adding, so label and editor land on the row just
        // created.
        var row = _grid.RowDefinitions.Count;
        _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var labelBlock = new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, bottomGap),
        };
        // This replaces any margin already on the editor, so spacing inside a row goes on its
        // children, as the button rows do.
        editor.Margin = new Thickness(0, 0, 0, bottomGap);
        Grid.SetRow(labelBlock, row);
        Grid.SetRow(editor, row);
        Grid.SetColumn(editor, 1);
        _grid.Children.Add(labelBlock);
        _grid.Children.Add(editor);
    }
}
