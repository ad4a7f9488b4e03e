/*
 * Runs the print dialog for one label document. The constructor fills the printer, language, media
 * and data choices from saved settings and the user's rights, and the selection handlers rebuild
 * the data panel for typed values, a file, a query or the label's own source. Print_Click checks
 * the copies, printer, gap and asked values, gathers the records, and hands them to PrintRecords.
 * PrintRecords checks every page, reserves serial numbers, then either builds printer code or
 * passes the pages to the Windows driver. A shared Job collects counts, warnings and serial ranges
 * across one or more PrintRecords calls, and settings are written to a per-user JSON file only
 * after a run succeeds.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Welvaria.Core.Data;
using Welvaria.Core.Editing;
using Welvaria.Core.Labels;
using Welvaria.Core.Local;
using Welvaria.Core.Printing;

namespace Welvaria.Designer;

/// <summary>Chooses a printer and the label's data, checks the run and sends it.</summary>
public partial class PrintWindow : Window
{
    // Words in a printer's name that mark it as a label printer with its own language.
    private static readonly string[] LabelPrinterWords =
        ["Zebra", "ZDesigner", "TSC", "Godex", "Datamax", "Honeywell", "Intermec", "SATO",
         "Citizen", "Argox", "Toshiba TEC", "Brady", "Cab ", "Printronix", "Avery", "Monarch",
         "Postek", "Xprinter", "ZPL", "EPL", "DPL", "TSPL", "EZPL", "Label"];

    /// <summary>
    /// Per-user settings file under local application data; Load and Save are its only readers and
    /// writers, and a missing or unreadable file falls back to empty settings.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "welvaria", "print.json");

    /// <summary>
    /// These strings are both what the combo boxes show and what the handlers compare the selected
    /// item against, so changing one text changes its list entry and every check that tests for it.
    /// </summary>
    private const string NetworkChoice = "Network printer (IP address)…";
    private const string SampleChoice = "Sample values";
    private const string TypedChoice = "Type values";
    private const string FileChoice = "Excel or CSV file (one label per row)";
    private const string DatabaseChoice = "Database query (one label per row)";
    private const string LabelSourceChoice = "Label's data source (one label per row)";
    /// <summary>
    /// First entry of each column-mapping combo box, so a combo's SelectedIndex is one more than
    /// the table column index it stands for.
    /// </summary>
    private const string NotMapped = "(not used: sample value)";
    /// <summary>
    /// Appended after the printer-language names, so its index in LanguageBox equals the number of
    /// PrinterOutputLanguage values; DriverIndex relies on that.
    /// </summary>
    private const string DriverChoice = "Windows driver (prints the label as drawn)";

    private readonly LabelDocument _doc;
    /// <summary>
    /// Replaced by the loaded settings in the constructor and by a with-copy after a query runs;
    /// Print_Click builds the saved record from it, so values such as the database query carry
    /// over.
    /// </summary>
    private PrintSettings _saved = new(null, false, null, null);
    /// <summary>
    /// Typed-value boxes keyed by data field name, case-insensitively; Records reads them when the
    /// typed choice is selected.
    /// </summary>
    private readonly Dictionary<string, TextBox> _typed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Column combo per data field; Mapping turns the selected indexes into column numbers.
    /// </summary>
    private readonly Dictionary<string, ComboBox> _mapping = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The last loaded file or query result. _tableChoice records which choice loaded it, and the
    /// Table property hides it whenever another choice is selected.
    /// </summary>
    private DataTable? _table;
    /// <summary>
    /// _tableSource is the short description shown beside the file or query button and written to
    /// the print log.
    /// </summary>
    private string? _tableChoice, _tableSource;
    private ComboBox? _kindBox;
    private TextBox? _connectionBox, _queryBox;
    private TextBox? _fromBox;
    private TextBox? _toBox;
    private TextBlock? _previewText;
    /// <summary>
    /// Passed to LabelData.LoadAsync when the label's own source is read again, and written to the
    /// print log; empty in the log when null.
    /// </summary>
    private readonly string? _labelPath;
    /// <summary>
    /// Table the designer already holds for the label's source; only its row count is used, to
    /// offer a row range.
    /// </summary>
    private readonly DataTable? _designTable;
    /// <summary>
    /// Holds the run-once prompt editors and reads their answers when previewing or printing.
    /// </summary>
    private readonly PromptInputs _asked;
    /// <summary>
    /// Query parameter boxes for the label's database source, keyed by parameter name; when any
    /// exist, no row range is offered, because the row count from design time may no longer match.
    /// </summary>
    private readonly Dictionary<string, TextBox> _parameterBoxes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Preview builds one page past this number to tell whether the run has more pages than are
    /// shown.
    /// </summary>
    private const int MaxPreviewPages = 500;
    /// <summary>
    /// Non-null only while PrintRecords is sending; OnClosing uses it to cancel instead of closing.
    /// </summary>
    private CancellationTokenSource? _printing;
    // Set once the print log has failed to take a run, so the failure is told only once.
    private bool _logFailed;

    /// <summary>The label's fields that come from the data, not from serials or the date.</summary>
    private IEnumerable<DataField> DataFields => _doc.Fields.Where(f => f.Source == FieldSource.Data);

    /// <summary>
    /// Takes the document to print, the label's file path if it has one, and the table from the
    /// designer if one is loaded.
    /// </summary>
    public PrintWindow(LabelDocument doc, string? labelPath = null, DataTable? designTable = null)
    {
        InitializeComponent();
        _doc = doc;
        _labelPath = labelPath;
        _designTable = designTable;
        var setup = doc.Setup;
        LabelText.Text = $"{doc.Name}: "
            + Length.FormatSize(setup.WidthMm, setup.HeightMm, DesignerSettings.Unit) + $" at {setup.Dpi} dpi";
        GapLabel.Text = $"Gap ({DesignerSettings.UnitSymbol})";

        SensingBox.ItemsSource = Enum.GetValues<MediaSensing>()
            .Select(v => new KeyValuePair<MediaSensing, string>(v, MediaSettings.DisplayName(v))).ToList();
        SensingBox.SelectedValue = setup.Media.Sensing;
        FinishBox.ItemsSource = Enum.GetValues<MediaFinish>()
            .Select(v => new KeyValuePair<MediaFinish, string>(v, MediaSettings.DisplayName(v))).ToList();
        FinishBox.SelectedValue = setup.Media.Finish;

        LanguageBox.ItemsSource = Enum.GetValues<PrinterOutputLanguage>()
            .Select(PrinterCode.DisplayName).Append(DriverChoice).ToList();

        // If the Windows printer query fails because a native library or entry point is missing,
        // only the network entry remains.
        var printers = new List<string>();
        try { printers.AddRange(WindowsPrinter.Installed()); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
        // Added last, so the list is never empty and printers[0] is safe below, even when no
        // Windows printer was found.
        printers.Add(NetworkChoice);
        PrinterBox.ItemsSource = printers;
        // _saved is assigned before the printer is selected, so a selection handler such as
        // Printer_Changed finds the saved language, driver and gap choices.
        var settings = _saved = Load();
        HostBox.Text = settings.Host ?? "";
        PortBox.Text = (settings.Port ?? 9100).ToString();
        // A saved network choice wins; otherwise the saved printer name is used only if it is
        // still installed, else the first entry.
        PrinterBox.SelectedItem = settings.Network ? NetworkChoice
                                  : settings.Printer is not null && printers.Contains(settings.Printer)
                                      ? settings.Printer : printers[0];
        // Typed values, files and queries are offered only to users with the ChooseData right.
        var sources = Session.Can(UserRights.ChooseData)
            ? new[] { TypedChoice, FileChoice, DatabaseChoice }
            : Array.Empty<string>();
        // Without access to data, the label prints from its own source or with its sample values.
        if (doc.DataSource is not null)
        {
            // A label with its own source starts on that source; the sample choice and any allowed
            // sources follow it.
            DataBox.ItemsSource = new[] { LabelSourceChoice, SampleChoice }.Concat(sources).ToArray();
            DataBox.SelectedItem = LabelSourceChoice;
        }
        else if (!DataFields.Any() || sources.Length == 0)
        {
            // With no data fields, or no right to choose data, sample values are the only choice,
            // so the selector and its caption are hidden.
            DataLabel.Visibility = DataBox.Visibility = Visibility.Collapsed;
            DataBox.ItemsSource = new[] { SampleChoice };
            DataBox.SelectedItem = SampleChoice;
        }
        else
        {
            DataBox.ItemsSource = new[] { SampleChoice }.Concat(sources).ToArray();
            DataBox.SelectedItem = SampleChoice;
        }

        // Values typed at print time: asked once for the run, or before each label.
        var once = PromptRules.Asked(doc, false);
        var perLabel = PromptRules.Asked(doc, true);
        // The caption is added only when at least one value is asked, either once for the run or
        // before each label.
        if (once.Count > 0 || perLabel.Count > 0)
            AskPanel.Children.Add(Note("Asked when printing:"));
        // PromptInputs adds its own editor rows to AskPanel, after the caption, using the same Row
        // layout as the rest of the form.
        _asked = new PromptInputs(doc, once, AskPanel, (name, editor) => Row(name, editor));
        if (perLabel.Count > 0)
            AskPanel.Children.Add(Note(string.Join(", ", perLabel.Select(PromptRules.Question))
                + ": asked before each label."));
        // The next number of each serial-number field is shown here.
        foreach (var field in doc.Fields.Where(f => f.Source == FieldSource.Serial))
        {
            string next;
            // A serial field with no settings is shown with default SerialSettings; if the serial
            // store can't be read, the row shows the error text instead of a number.
            try { next = (field.Serial ?? new SerialSettings()).Format(Session.Serials.Next(doc, field)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { next = "(can't be read: " + ex.Message + ")"; }
            AskPanel.Children.Add(Row(field.Name, new TextBlock
            {
                Text = "serial number, next " + next,
                VerticalAlignment = VerticalAlignment.Center
            }));
        }

        // Fills the grid text once for the starting copy count, since nothing may have changed the
        // box yet.
        Copies_Changed(this, null!);
    }

    /// <summary>
    /// Small grey wrapped caption used for notes inside the ask panel.
    /// </summary>
    private static TextBlock Note(string text) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray,
        FontSize = 11, Margin = new Thickness(0, 6, 0, 0)
    };

    /// <summary>Re-reads the copy count: how many labels the run covers, for a grid label.</summary>
    private void Copies_Changed(object sender, TextChangedEventArgs e)
    {
        // The guard lets the handler run before the controls or the document are set, returning
        // without a change.
        if (AcrossText is null || _doc is null) return;
        var across = _doc.Setup.Across;
        if (across.Columns <= 1) { AcrossText.Text = ""; return; }
        // A blank, non-numeric or non-positive copy count counts as 1 here; Print_Click checks the
        // value itself.
        var copies = int.TryParse(CopiesBox.Text.Trim(), out var n) && n > 0 ? n : 1;
        // For example, 3 columns repeating the same label with 4 copies shows "4 rows = 12
        // labels"; any other fill just says each copy is one label.
        AcrossText.Text = across.Fill == AcrossFill.Repeat
            ? $"{across.Columns} across, same label: {copies:N0} row{(copies == 1 ? "" : "s")} = {copies * across.Columns:N0} labels"
            : $"{across.Columns} across: each copy is one label, filling rows of {across.Columns}";
    }

    private bool IsNetwork => PrinterBox.SelectedItem as string == NetworkChoice;

    /// <summary>
    /// Keeps the window within the screen's work area when its size changes.
    /// </summary>
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // For example, with a work area from 0 to 1040 and a 500-high window at Top 700, the
        // bottom would reach 1200, so Top moves to 540; Math.Max keeps the top edge from going
        // above the area.
        var area = SystemParameters.WorkArea;
        MaxHeight = area.Height;
        if (Top + ActualHeight > area.Bottom) Top = Math.Max(area.Top, area.Bottom - ActualHeight);
    }

    /// <summary>The host and port mean nothing for a printer on the system.</summary>
    private void Printer_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Host and port boxes show only for the network entry.
        var visibility = IsNetwork ? Visibility.Visible : Visibility.Collapsed;
        foreach (var element in new UIElement[] { HostLabel, HostBox, PortLabel, PortBox })
            element.Visibility = visibility;
        // Languages, driver use and gaps are saved per printer name, with one shared key for every
        // network printer.
        var key = LanguageKey();
        var chosen = _saved.Languages is not null && _saved.Languages.TryGetValue(key, out var saved) ? (PrinterOutputLanguage?)saved : null;
        // A Windows printer uses the driver if it was saved as a driver printer, or if no language
        // was saved for it and its name contains none of the label-printer words. A network
        // printer never uses the driver.
        var isDriver = !IsNetwork && (_saved.DriverPrinters?.Contains(key) == true
            || (chosen is null && !LabelPrinterWords.Any(w => key.Contains(w, StringComparison.OrdinalIgnoreCase))));
        // The language box index is the enum value itself; with no saved language,
        // PrinterCode.Guess chooses one from the printer name, given null for a network printer.
        LanguageBox.SelectedIndex = isDriver ? DriverIndex
            : (int)(chosen ?? PrinterCode.Guess(IsNetwork ? null : key));
        var gaps = _saved.Gaps;
        // The gap box shows the gap saved for this printer, else the EZPL default, converted to
        // the user's unit with 2 decimals.
        var gap = gaps is not null && gaps.TryGetValue(key, out var g) ? g : EzplRenderer.DefaultGapMm;
        GapBox.Text = Length.Format(gap, DesignerSettings.Unit, 2);
    }

    /// <summary>
    /// One past the last language index: the driver entry appended in the constructor.
    /// </summary>
    private static int DriverIndex => Enum.GetValues<PrinterOutputLanguage>().Length;
    private bool IsDriver => LanguageBox.SelectedIndex == DriverIndex;

    /// <summary>
    /// The box index is cast straight to the enum, which holds while its values run 0, 1, 2… in
    /// listed order. An empty selection (-1) reads as the first language, and the driver reads as
    /// ZPL, a value the driver path doesn't use for code.
    /// </summary>
    private PrinterOutputLanguage OutputLanguage =>
        IsDriver ? PrinterOutputLanguage.Zpl : (PrinterOutputLanguage)Math.Max(0, LanguageBox.SelectedIndex);

    /// <summary>The label's media, with the Print window's sensing and finish choices applied.</summary>
    private MediaSettings JobMedia
    {
        get
        {
            // A with-copy of the media record, so the choices below never change the document's
            // own setup. Each falls back to the document's own setting when nothing is selected.
            return _doc.Setup.Media with
            {
                Sensing = SensingBox.SelectedValue is MediaSensing s ? s : _doc.Setup.Media.Sensing,
                Finish = FinishBox.SelectedValue is MediaFinish f ? f : _doc.Setup.Media.Finish,
            };
        }
    }

    /// <summary>The key under which a printer's language and gap are saved; all network
    /// printers share one.</summary>
    private string LanguageKey() => IsNetwork ? NetworkChoice : (PrinterBox.SelectedItem as string ?? "");

    /// <summary>
    /// Updates the gap and media rows and the note text to match the chosen language.
    /// </summary>
    private void Language_Changed(object sender, SelectionChangedEventArgs e)
    {
        // MediaPanel is null until the XAML has loaded, so this returns early if the handler runs
        // sooner.
        if (MediaPanel is null) return;
        // The gap is asked only for EZPL with sensing left to the printer's setting, because only
        // then does it come from this window.
        GapLabel.Visibility = GapPanel.Visibility =
            !IsDriver && OutputLanguage == PrinterOutputLanguage.Ezpl
            && JobMedia.Sensing == MediaSensing.PrintersSetting ? Visibility.Visible : Visibility.Collapsed;
        MediaPanel.Visibility = IsDriver ? Visibility.Collapsed : Visibility.Visible;
        var dpi = _doc.Setup.Dpi;
        NoteText.Text = IsDriver
            ? $"The label is drawn as on the canvas (any Windows font) and printed through the printer's driver on a "
              + Length.FormatSize(_doc.Setup.WidthMm, _doc.Setup.HeightMm, DesignerSettings.Unit)
              + " page. Works with any printer; for label printers, their own language is faster and sharper for barcodes."
            : OutputLanguage switch
            {
                PrinterOutputLanguage.Tspl =>
                    $"welvaria sends TSPL for TSC printers. The printer's resolution should be {dpi} dpi, or sizes will be off.",
                PrinterOutputLanguage.Dpl =>
                    $"welvaria sends DPL for Honeywell/Datamax printers; rows are measured from the bottom, so the printer's label must be {Length.FormatWithUnit(_doc.Setup.HeightMm, DesignerSettings.Unit, 2)} long. Its resolution should be {dpi} dpi, or sizes will be off.",
                PrinterOutputLanguage.Ezpl =>
                    $"welvaria sends EZPL for Godex printers, including the label length and gap. The printer's resolution should be {dpi} dpi, or sizes will be off.",
                _ => $"welvaria sends ZPL, so the printer must understand ZPL (Zebra, or a printer set to ZPL emulation). Its resolution should be {dpi} dpi, or sizes will be off."
            };
        // A width warning from the driver's paper size is put in front of the language note.
        if (WidthWarning() is { } warning) NoteText.Text = "⚠ " + warning + "\n\n" + NoteText.Text;
    }

    /// <summary>A warning when a driver printer can't print the width the label needs.</summary>
    private string? WidthWarning()
    {
        // Only installed Windows printers have a known maximum size; network printers never warn.
        if (IsNetwork || PrinterBox.SelectedItem is not string printer) return null;
        // The needed width covers the whole row for a label printed several across, not one label.
        var needed = _doc.Setup.Across.RowWidthMm(_doc.Setup.WidthMm);
        var maximum = Rendering.DriverStock.MaxSize(printer);
        // Half a millimetre of slack allows for rounding: a 104.4 mm row on a 104 mm printer
        // passes, 104.6 mm warns.
        if (maximum is null || needed <= maximum.Value.Width + 0.5m) return null;
        return $"The print width is {Length.FormatWithUnit(needed, DesignerSettings.Unit, 2)}, "
            + $"but {printer} prints at most {Length.FormatWithUnit(maximum.Value.Width, DesignerSettings.Unit, 2)} wide; "
            + "the right side will be cut off.";
    }

    /// <summary>
    /// Rebuilds the data panel for the chosen source, starting from an empty panel each time.
    /// </summary>
    private void Data_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the panel and both control dictionaries drops the old rows; _previewText is
        // nulled so UpdatePreview does nothing until ShowMapping makes a new one.
        DataPanel.Children.Clear();
        _typed.Clear();
        _mapping.Clear();
        _previewText = null;
        // File and query runs print the copy count for each row, so the caption changes;
        // ShowLabelSource sets its own caption.
        CopiesLabel.Text = IsTableChoice ? "Copies of each" : "Copies";
        CopiesBox.IsEnabled = true;
        switch (DataBox.SelectedItem as string)
        {
            case TypedChoice:
                foreach (var f in DataFields)
                {
                    // Each typed box starts with the field's sample value, or empty when it has
                    // none.
                    var box = new TextBox { Text = f.SampleValue ?? "" };
                    _typed[f.Name] = box;
                    DataPanel.Children.Add(Row(f.Name, box));
                }
                break;
            case FileChoice:
                ShowFileChoice();
                break;
            case DatabaseChoice:
                ShowDatabaseChoice();
                break;
            case LabelSourceChoice:
                ShowLabelSource();
                break;
        }
    }

    private bool IsLabelSource => DataBox.SelectedItem as string == LabelSourceChoice;

    /// <summary>
    /// Shows the label's own source: boxes for query parameters, a description with the row count,
    /// a row range when the count is known, and the quantity column note.
    /// </summary>
    private void ShowLabelSource()
    {
        // Only reached when the label has a source, since LabelSourceChoice is offered only then.
        var source = _doc.DataSource!;
        int? rows = _designTable?.Rows.Count;
        _parameterBoxes.Clear();
        // File sources have no query, so parameter boxes are built only for database kinds.
        if (source.Kind != DataSourceKind.File)
            foreach (var name in DatabaseSource.ParameterNames(source.Query ?? ""))
            {
                // Each box starts with the value saved in the source for the same parameter name,
                // matched without regard to case, else empty.
                var entry = new TextBox { Text = source.Parameters?.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value ?? "" };
                _parameterBoxes[name] = entry;
                DataPanel.Children.Add(Row("@" + name, entry));
            }
        // Parameters can change which rows come back, so the design-time count is dropped and no
        // range is offered.
        if (_parameterBoxes.Count > 0) rows = null;
        DataPanel.Children.Add(new TextBlock
        {
            Text = source.Describe() + (rows is { } n ? $": {n:N0} row{(n == 1 ? "" : "s")}" : "")
                   + ". Read again when printing, so the labels use the current data.",
            TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray,
            FontSize = 11, Margin = new Thickness(0, 4, 0, 2)
        });
        // With a known, non-zero row count, the range starts as the whole table; otherwise both
        // range boxes are cleared so LabelSourceRecords prints every row.
        if (rows is { } limit && limit > 0)
        {
            _fromBox = new TextBox { Text = "1", Width = 60 };
            _toBox = new TextBox { Text = limit.ToString(), Width = 60 };
            var rowsLine = new StackPanel { Orientation = Orientation.Horizontal };
            rowsLine.Children.Add(_fromBox);
            rowsLine.Children.Add(new TextBlock { Text = " to ", VerticalAlignment = VerticalAlignment.Center });
            rowsLine.Children.Add(_toBox);
            rowsLine.Children.Add(new TextBlock { Text = $" of {limit:N0}", VerticalAlignment = VerticalAlignment.Center });
            DataPanel.Children.Add(Row("Rows", rowsLine));
        }
        else
            _fromBox = _toBox = null;
        // A quantity column sets each row's copies, so the copies box is disabled while this
        // source is chosen.
        if (source.QuantityColumn is { } quantity)
        {
            CopiesLabel.Text = "Copies";
            CopiesBox.IsEnabled = false;
            DataPanel.Children.Add(new TextBlock
            {
                Text = $"Each row's number of copies comes from the '{quantity}' column.",
                TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray,
                FontSize = 11, Margin = new Thickness(0, 4, 0, 0)
            });
        }
        else CopiesLabel.Text = "Copies of each";
    }

    /// <summary>Reads the label's own data source again for printing, with the chosen rows
    /// numbered from 1.</summary>
    private async Task<(List<LabelRecord>, List<RecordProblem>)?> LabelSourceRecords()
    {
        var source = _doc.DataSource!;
        Show("Reading the data…", false);
        DataTable table;
        try
        {
            // File sources need no stored connection secret; database sources look it up by kind
            // and connection text.
            var secret = source.Kind == DataSourceKind.File ? null
                : ConnectionSecretStore.Get(source.Kind, source.Connection ?? "");
            // Parameter values are trimmed; null is passed when the query has no parameters.
            var parameters = _parameterBoxes.Count == 0 ? null
                : _parameterBoxes.ToDictionary(p => p.Key, p => p.Value.Text.Trim(), StringComparer.OrdinalIgnoreCase);
            // The source is read again at print time, so the labels use current data and not the
            // design-time table.
            table = await LabelData.LoadAsync(source, _labelPath, secret, parameters: parameters);
        }
        catch (Exception ex) when (ex is FormatException or System.Data.Common.DbException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Show("The data couldn't be read: " + ex.Message, true);
            return null;
        }
        // Clears the "Reading the data…" status once the read has worked.
        StatusText.Visibility = Visibility.Collapsed;
        var total = table.Rows.Count;
        var from = 1;
        var to = total;
        // Range boxes exist only when ShowLabelSource showed them; without them, from is 1 and to
        // is the row count. TryParse sets from or to to 0 on failure, and the check returns before
        // they are used.
        if (_fromBox is not null && _toBox is not null
            && (!int.TryParse(_fromBox.Text.Trim(), out from)
                || !int.TryParse(_toBox.Text.Trim(), out to)
                || from < 1 || from > to))
        {
            Show("Rows must be whole numbers, with the first not after the last.", true);
            return null;
        }
        // A last row past the end is cut to the table: with 50 rows, a range of 10 to 80 prints
        // rows 10 to 50.
        to = Math.Min(to, total);
        // Reached when the table is empty or the first row lies beyond it, such as from 60 with 50
        // rows.
        if (total == 0 || from > to)
        {
            Show("The data has no rows to print.", true);
            return null;
        }
        // Maps each row's SourceRow to its 1-based position in the table, so messages and records
        // use the numbers shown in the range boxes.
        var number = table.Rows.Select((r, i) => (r.SourceRow, i + 1)).ToDictionary(x => x.Item1, x => x.Item2);
        // Skip and Take select the chosen rows: from 10 to 50 skips 9 and takes 41. The quantity
        // column, if any, gives each row's copies.
        var (records, problems) = LabelData.Records(table, source.QuantityColumn, table.Rows.Skip(from - 1).Take(to - from + 1));
        // Rows missing from the map keep their own number.
        return (records.Select(r => r with { Row = number.GetValueOrDefault(r.Row, r.Row) }).ToList(),
                problems.Select(p => p with { Row = number.GetValueOrDefault(p.Row, p.Row) }).ToList());
    }

    /// <summary>
    /// True for file and query sources, where the copy count applies to each row.
    /// </summary>
    private bool IsTableChoice =>
        DataBox.SelectedItem as string is FileChoice or DatabaseChoice;

    /// <summary>
    /// Gives the loaded table only while the choice that loaded it is selected: a loaded file is
    /// hidden when the query choice is picked, and comes back when the file choice is picked again.
    /// </summary>
    private DataTable? Table =>
        _tableChoice == DataBox.SelectedItem as string ? _table : null;

    /// <summary>
    /// Shows the file button and file name, then the column mapping if a file is already loaded.
    /// </summary>
    private void ShowFileChoice()
    {
        var choose = new Button { Content = "Choose file…", Padding = new Thickness(8, 1, 8, 1), HorizontalAlignment = HorizontalAlignment.Left };
        choose.Click += (_, _) => ChooseFile();
        var panel = new DockPanel();
        panel.Children.Add(choose);
        panel.Children.Add(SourceText());
        DataPanel.Children.Add(Row("File", panel));
        ShowMapping();
    }

    /// <summary>What was loaded: the file name, or how many rows the query returned.</summary>
    private TextBlock SourceText() => new()
    {
        Text = Table is null ? "" : _tableSource,
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
        TextTrimming = TextTrimming.CharacterEllipsis
    };

    /// <summary>
    /// Builds the database rows. The connection and query boxes are created once and reused, so
    /// their text survives switching choices.
    /// </summary>
    private void ShowDatabaseChoice()
    {
        // The kind list order matters: index 1 is ODBC, both here and in RunQuery.
        _kindBox = new ComboBox
        {
            ItemsSource = new[] { "SQL Server", "ODBC (MySQL, PostgreSQL, Oracle, …)" },
            SelectedIndex = _saved.DbKind == DatabaseKind.Odbc ? 1 : 0
        };
        DataPanel.Children.Add(Row("Database", _kindBox));
        // The saved connection is stored encrypted; if it can't be decrypted, the box starts
        // empty.
        _connectionBox ??= new TextBox
        {
            Text = Unprotect(_saved.DbConnection) ?? "",
            ToolTip = "SQL Server: Server=MYPC\\SQLEXPRESS;Database=Labels;Integrated Security=true;TrustServerCertificate=true\n"
                      + "ODBC: DSN=MyLabels, or Driver={MySQL ODBC 9.0 Unicode Driver};Server=…;Database=…;Uid=…;Pwd=…\n"
                      + "Saved encrypted for your Windows user."
        };
        // Data_Changed removes the old row grids from DataPanel, but a kept box is still a child
        // of its old grid and can't have two parents, so Detach frees it first.
        DataPanel.Children.Add(Row("Connection", Detach(_connectionBox)));
        _queryBox ??= new TextBox
        {
            Text = _saved.DbQuery ?? "SELECT * FROM ", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            Height = 54, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            ToolTip = "A SELECT query; one label is printed per row. welvaria never changes the database."
        };
        DataPanel.Children.Add(Row("Query", Detach(_queryBox)));
        var run = new Button { Content = "Run query", Padding = new Thickness(8, 1, 8, 1), HorizontalAlignment = HorizontalAlignment.Left };
        // Loads the query result, then rebuilds the panel so the mapping appears.
        run.Click += async (_, _) => await RunQuery(run);
        var panel = new DockPanel();
        panel.Children.Add(run);
        panel.Children.Add(SourceText());
        DataPanel.Children.Add(Row("", panel));
        ShowMapping();
    }

    /// <summary>Takes a kept control out of its old panel, so it can be added again when the
    /// rows are rebuilt.</summary>
    private static T Detach<T>(T element) where T : FrameworkElement
    {
        ((element.Parent as Panel)?.Children as System.Collections.IList)?.Remove(element);
        return element;
    }

    /// <summary>
    /// Runs the query, stores its table for the query choice and saves the connection details, then
    /// rebuilds the data panel.
    /// </summary>
    private async Task RunQuery(Button run)
    {
        // Index 1 of the kind box is ODBC; anything else, including no box, means SQL Server.
        var kind = _kindBox?.SelectedIndex == 1 ? DatabaseKind.Odbc : DatabaseKind.SqlServer;
        var connection = _connectionBox!.Text.Trim();
        var query = _queryBox!.Text.Trim();
        if (connection.Length == 0)
        {
            Show("Enter the connection details (hover over the box for examples).", true);
            return;
        }
        // The button is off while the query runs; the finally block turns it back on in every
        // case.
        run.IsEnabled = false;
        Show("Running the query…", false);
        try
        {
            // An empty query isn't rejected here; DatabaseSource.QueryAsync decides what to do
            // with it.
            var table = await DatabaseSource.QueryAsync(kind, connection, query);
            // An empty result leaves any earlier table in place and doesn't save the connection.
            if (table.Rows.Count == 0)
            {
                Show("The query returned no rows.", true);
                return;
            }
            _table = table;
            _tableChoice = DatabaseChoice;
            _tableSource = $"{table.Rows.Count:N0} row{(table.Rows.Count == 1 ? "" : "s")}"
                + (table.Truncated ? $" (stopped at {DatabaseSource.DefaultMaxRows:N0})" : "");
            StatusText.Visibility = Visibility.Collapsed;
            // The connection is saved encrypted for the current Windows user; the query and kind
            // are saved as plain text.
            _saved = _saved with { DbKind = kind, DbConnection = Protect(connection), DbQuery = query };
            Save(_saved);
        }
        catch (Exception ex) when (ex is FormatException or System.Data.Common.DbException or InvalidOperationException)
        {
            Show("The query didn't run: " + ex.Message, true);
            return;
        }
        finally { run.IsEnabled = true; }
        // Runs only when the query succeeded, since the error and empty paths return first.
        Data_Changed(this, null!);
    }

    /// <summary>
    /// Encrypts with Windows data protection for the current user and stores the result as Base64;
    /// only the same user's Unprotect can read it back.
    /// </summary>
    private static string Protect(string text) => Convert.ToBase64String(
        System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(text), null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser));

    /// <summary>
    /// Gives null for empty input, for text that isn't Base64, or for data that can't be decrypted
    /// for this user, so a bad saved value just starts an empty box.
    /// </summary>
    private static string? Unprotect(string? protectedText)
    {
        if (string.IsNullOrEmpty(protectedText)) return null;
        try
        {
            return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                Convert.FromBase64String(protectedText), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Adds a column combo for each data field, the row range boxes and a one-line preview, but
    /// only when a table is loaded for the current choice.
    /// </summary>
    private void ShowMapping()
    {
        var table = Table;
        if (table is null) return;
        DataPanel.Children.Add(new TextBlock
        {
            Text = "Columns for each data field (matched by name; change if needed):",
            Foreground = Brushes.DimGray, FontSize = 11, Margin = new Thickness(0, 8, 0, 2)
        });
        // Match gives 0-based column indexes for fields whose names fit a column; unmatched fields
        // start on the not-used entry.
        var matches = DataMapping.Match(DataFields.Select(f => f.Name), table.Columns);
        var columns = new List<string> { NotMapped };
        columns.AddRange(table.Columns);
        foreach (var field in DataFields)
        {
            // For example, a field matched to column 2 selects entry 3, since entry 0 is the
            // not-used text.
            var box = new ComboBox { ItemsSource = columns, SelectedIndex = matches.TryGetValue(field.Name, out var index) ? index + 1 : 0 };
            box.SelectionChanged += (_, _) => UpdatePreview();
            _mapping[field.Name] = box;
            DataPanel.Children.Add(Row(field.Name, box));
        }
        // The range starts as the whole table, 1 to the row count.
        _fromBox = new TextBox { Text = "1", Width = 60 };
        _toBox = new TextBox { Text = table.Rows.Count.ToString(), Width = 60 };
        // The preview follows the first row of the range, so only the from box updates it.
        _fromBox.TextChanged += (_, _) => UpdatePreview();
        var rows = new StackPanel { Orientation = Orientation.Horizontal };
        rows.Children.Add(_fromBox);
        rows.Children.Add(new TextBlock { Text = " to ", VerticalAlignment = VerticalAlignment.Center });
        rows.Children.Add(_toBox);
        rows.Children.Add(new TextBlock { Text = $" of {table.Rows.Count}", VerticalAlignment = VerticalAlignment.Center });
        DataPanel.Children.Add(Row("Rows", rows));
        _previewText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, FontSize = 11,
            Margin = new Thickness(0, 6, 0, 0)
        };
        DataPanel.Children.Add(_previewText);
        UpdatePreview();
    }

    /// <summary>
    /// Lets the user pick a spreadsheet or CSV file, loads it as the file choice's table and
    /// rebuilds the panel.
    /// </summary>
    private void ChooseFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose data file",
            Filter = "Excel and CSV files (*.xlsx;*.csv;*.txt)|*.xlsx;*.xlsm;*.csv;*.txt|All files (*.*)|*.*"
        };
        // A cancelled dialog changes nothing.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // A file with a header but no rows is refused and leaves any earlier table in place.
            var table = DataTable.Load(dialog.FileName);
            if (table.Rows.Count == 0)
            {
                Show("The file has a header row but no data rows.", true);
                return;
            }
            _table = table;
            _tableChoice = FileChoice;
            _tableSource = $"{Path.GetFileName(dialog.FileName)}: {table.Rows.Count} row{(table.Rows.Count == 1 ? "" : "s")}";
            StatusText.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException)
        {
            Show($"Can't read {Path.GetFileName(dialog.FileName)}: {ex.Message}", true);
            return;
        }
        // Reached only after a successful load; rebuilding shows the file name and the mapping.
        Data_Changed(this, null!);
    }

    /// <summary>The field-to-column mapping, with 0-based column indexes.</summary>
    private Dictionary<string, int> Mapping() =>
        _mapping.Where(m => m.Value.SelectedIndex > 0)
                .ToDictionary(m => m.Key, m => m.Value.SelectedIndex - 1, StringComparer.OrdinalIgnoreCase);

    private void UpdatePreview()
    {
        var table = Table;
        if (_previewText is null || table is null) return;
        // Shows the first row of the range, falling back to row 1 when the from box is blank,
        // non-numeric or out of range.
        var row = int.TryParse(_fromBox?.Text, out var n) && n >= 1 && n <= table.Rows.Count ? n : 1;
        // Values holds only mapped fields; others fall back to the field's sample value in the
        // text below.
        var values = DataMapping.Values(table.Rows[row - 1], Mapping());
        // For example, "Label 3: Name = Anne, Code = (empty)", where an empty mapped cell shows as
        // (empty).
        _previewText.Text = $"Label {row}: "
            + string.Join(", ", DataFields.Select(field =>
                field.Name + " = " + (values.TryGetValue(field.Name, out var value)
                    ? (value.Length == 0 ? "(empty)" : value) : field.SampleValue ?? "")));
    }

    /// <summary>The run's data values: one entry per label to print, number from 1.</summary>
    private List<LabelRecord>? Records()
    {
        // Gives the records to print, or null after showing a status message; the label's own
        // source is read by LabelSourceRecords instead.
        switch (DataBox.SelectedItem as string)
        {
            case TypedChoice:
                // Typed values make one record numbered 1, keyed case-insensitively by field name,
                // with trimmed text.
                return new List<LabelRecord>(1)
                {
                    new(1, _typed.ToDictionary(t => t.Key, t => t.Value.Text.Trim(), StringComparer.OrdinalIgnoreCase), null)
                };
            case FileChoice or DatabaseChoice:
                var table = Table;
                if (table is null)
                {
                    if (DataBox.SelectedItem as string == FileChoice) Show("Choose an Excel or CSV file.", true);
                    else Show("Run the query first.", true);
                    return null;
                }
                var total = table.Rows.Count;
                // Blank or non-numeric boxes fail the parse. The range must lie within 1 to the
                // row count, with the first not after the last; unlike the label source, a last
                // row past the end is refused, not cut.
                if (!int.TryParse(_fromBox?.Text.Trim(), out var from) || !int.TryParse(_toBox?.Text.Trim(), out var to)
                    || from < 1 || to > total || from > to)
                {
                    Show($"Rows must be from 1 to {total}, with the first not after the last.", true);
                    return null;
                }
                var mapping = Mapping();
                // With no column mapped, every label would just repeat the samples, so at least
                // one mapping is required.
                if (mapping.Count == 0)
                {
                    Show("Choose a column for at least one data field.", true);
                    return null;
                }
                // Each record keeps its row's SourceRow as its number and the mapped cell values.
                return table.Rows.Skip(from - 1).Take(to - from + 1)
                    .Select(r => new LabelRecord(r.SourceRow, DataMapping.Values(r, mapping), null)).ToList();

            default:    // sample values
                // One record with no values, numbered 1.
                return new List<LabelRecord>(1) { new(1, new Dictionary<string, string>(), null) };
        }
    }

    /// <summary>Checks the whole run, then sends it in one print job. Copies are expanded by
    /// the printer's command (TSPL QUANTITY, ZPL ^PQ) rather than by resending the label.</summary>
    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        // Without the Print right, the message tells whether an expired test build or the user's
        // rights is the cause.
        if (!Session.Can(UserRights.Print))
        {
            Show(App.TestBuild is { Expired: true }
                ? "The test version is over, so it no longer prints." : "Your user may not print.", true);
            return;
        }
        // Copies run from 1 to 99,999.
        if (!int.TryParse(CopiesBox.Text.Trim(), out var copies) || copies is < 1 or > 99999)
        {
            Show("Copies must be a whole number from 1 to 99,999.", true);
            return;
        }
        // Driver printing needs an installed printer's name, so it can't be combined with the
        // network entry.
        if (IsDriver && IsNetwork)
        {
            Show("Printing through a Windows driver needs an installed printer; choose one from the list, or a printer language for a network printer.", true);
            return;
        }
        IRawPrinter printer;
        if (IsNetwork)
        {
            var host = HostBox.Text.Trim();
            if (host.Length == 0) { Show("Enter the printer's IP address.", true); return; }
            if (!int.TryParse(PortBox.Text.Trim(), out var port) || port is < 1 or > 65535)
            {
                Show("The port must be a number from 1 to 65535 (usually 9100).", true);
                return;
            }
            printer = new NetworkPrinter(host, port);
        }
        else
        {
            // The job name given to the Windows printer starts with "welvaria - " and the label
            // name.
            printer = new WindowsPrinter((string)PrinterBox.SelectedItem, "welvaria - " + _doc.Name);
        }

        // 3 is used when the language isn't EZPL, where the gap box isn't read.
        var gap = EzplRenderer.DefaultGapMm;
        // Only EZPL reads the gap; it must parse in the user's unit and come to 0–50 mm, where 0
        // means continuous paper.
        if (OutputLanguage == PrinterOutputLanguage.Ezpl
            && (!Length.TryParse(GapBox.Text, DesignerSettings.Unit, out gap) || gap is < 0 or > 50))
        {
            Show("The gap must be from 0 to " + Length.FormatWithUnit(50, DesignerSettings.Unit, 2) + " (0 = continuous paper).", true);
            return;
        }

        // A null answer means a run-once prompt failed its check; problem then holds the message.
        var asked = _asked.Read(out var problem);
        if (asked is null) { Show(problem!, true); return; }
        List<RecordProblem> problems = [];
        List<LabelRecord>? records;
        // File, query and label-source runs number their labels by row; typed and sample runs
        // don't.
        var fromFile = IsTableChoice || IsLabelSource;
        // Rows the label source couldn't turn into records come back as problems and are added to
        // those PrintRecords finds.
        if (IsLabelSource)
        {
            var from = await LabelSourceRecords();
            if (from is null) return;
            (records, var more) = from.Value;
            problems.AddRange(more);
        }
        else if ((records = Records()) is null) return;
        // Run-once answers are remembered only after the records were gathered without error.
        _asked.Remember(asked);
        var job = new Job(printer, copies, gap);

        // With nothing asked before each label, all records go in one PrintRecords call.
        if (!PromptRules.Asked(_doc, true).Any())
        {
            if (!await PrintRecords(job, records, asked, problems, fromFile)) return;
        }
        else
        {
            // Row runs stop after the last record. Typed and sample runs keep repeating records[0]
            // until the user closes the per-label window.
            for (var i = 0; !fromFile || i < records.Count; i++)
            {
                // Row runs print one record per pass; typed and sample runs print the same single
                // record each time.
                var record = fromFile ? records[i] : records[0];
                var who = fromFile ? $"Record {record.Row} ({i + 1} of {records.Count})" : $"Label {i + 1}";
                var editor = new EachLabelWindow(_doc, who, Row) { Owner = this };
                // Closing or cancelling the per-label window ends the loop; labels already sent
                // stay sent.
                if (editor.ShowDialog() != true || editor.Values is not { } values) break;
                editor.Remember();
                // The per-label answers are laid over a copy of the run-once answers, so a name
                // asked both ways takes the per-label value.
                var one = new Dictionary<string, string>(asked, StringComparer.OrdinalIgnoreCase);
                foreach (var (name, value) in values) one[name] = value;
                if (!await PrintRecords(job, [record], one,
                        problems.Where(p => p.Row == record.Row).ToList(), fromFile)) return;
            }
            // If no label was sent, the window stays open and no settings are saved.
            if (job.Labels == 0) return;
        }

        // Copies of the saved maps are edited, so _saved changes only through the with-copy below.
        var languages = new Dictionary<string, PrinterOutputLanguage>(_saved.Languages ?? new(), StringComparer.OrdinalIgnoreCase);
        var drivers = new HashSet<string>(_saved.DriverPrinters ?? [], StringComparer.OrdinalIgnoreCase);
        // Choosing the driver for a printer marks it as a driver printer; choosing a language
        // clears that mark and saves the language under the printer's key.
        if (IsDriver) drivers.Add(LanguageKey());
        else { drivers.Remove(LanguageKey()); languages[LanguageKey()] = OutputLanguage; }
        var gaps = new Dictionary<string, decimal>(_saved.Gaps ?? new(), StringComparer.OrdinalIgnoreCase);
        // The gap is saved rounded to 2 decimals, and only for EZPL.
        if (OutputLanguage == PrinterOutputLanguage.Ezpl) gaps[LanguageKey()] = Math.Round(gap, 2);
        // A port that doesn't parse is saved as null; the constructor then shows 9100.
        var settings = _saved with
        {
            Printer = IsNetwork ? null : printer.DisplayName, Network = IsNetwork, Host = HostBox.Text.Trim(),
            Port = int.TryParse(PortBox.Text, out var chosen) ? chosen : null,
            Languages = languages,
            Gaps = gaps,
            DriverPrinters = [.. drivers]
        };
        Save(settings);
        // For example, "Sent 12 labels to …", followed by the serial ranges of each PrintRecords
        // call.
        var done = $"Sent {job.Labels} label{(job.Labels == 1 ? "" : "s")} to {printer.DisplayName}."
            + (job.Serials.Count > 0 ? "\nSerial numbers: " + string.Join("; ", job.Serials) + "." : "");
        // At most 10 warnings are listed.
        MessageBox.Show(this, job.Warnings.Count == 0 ? done
            : done + "\n\nNote:\n" + string.Join("\n", job.Warnings.Take(10).Select(w => "• " + w)),
            "Printed", MessageBoxButton.OK, MessageBoxImage.Information);
        // Setting DialogResult closes the window once the run is done.
        DialogResult = true;
    }

    /// <summary>A print job: one printer, with the labels sent, warnings and serial ranges
    /// gathered for one message at the end.</summary>
    private sealed class Job(IRawPrinter printer, int copies, decimal gap)
    {
        /// <summary>
        /// The same printer is used for every PrintRecords call of one run.
        /// </summary>
        public IRawPrinter Printer { get; } = printer;
        public int Copies { get; } = copies;
        public decimal Gap { get; } = gap;
        /// <summary>
        /// Running total of labels sent, added to by each successful PrintRecords call; 0 tells
        /// Print_Click that nothing went out.
        /// </summary>
        public int Labels { get; set; }
        /// <summary>
        /// Warnings from all calls, without duplicates; the width warning is put first.
        /// </summary>
        public List<string> Warnings { get; } = [];
        /// <summary>
        /// One serial-range text per PrintRecords call that printed serial fields.
        /// </summary>
        public List<string> Serials { get; } = [];
    }

    /// <summary>Checks one set of records and sends it, asking before anything is counted.</summary>
    private async Task<bool> PrintRecords(Job job, List<LabelRecord> records,
        IReadOnlyDictionary<string, string> asked, List<RecordProblem> problems, bool fromFile)
    {
        // Checks pages, asks about any bad rows, reserves serials, then sends. Returns false when
        // nothing was sent, so a per-label loop stops.
        var printer = job.Printer;
        var copies = job.Copies;
        // The next serial numbers, only read here to check the labels; they are reserved
        // when the run is sent.
        IReadOnlyDictionary<string, long> first;
        try { first = Session.Serials.NextAll(_doc); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Show("The serial numbers can't be read: " + ex.Message, true); return false; }
        // Pages are built in check mode with the serials as read, and each page is checked as a
        // one-record batch under its row number.
        foreach (var page in PrintPlan.Pages(_doc, records, copies, asked, first, true))
        {
            problems.AddRange(PrintBatch.Check(_doc, new[] { new LabelRecord(page.Row, page.Values, null) }));
        }
        // Problems come both from reading the data and from the checks; the same message for the
        // same row is shown once.
        if (problems.Count > 0)
        {
            problems = problems.DistinctBy(p => (p.Row, p.Message)).ToList();
            var badRows = problems.Select(p => p.Row).ToHashSet();
            // Records with any problem are left out; the rest can still be printed.
            var ok = records.Where(r => !badRows.Contains(r.Row)).ToList();
            // Row numbers are shown only for row runs and positive row numbers, called "Record"
            // for the label's source and "Row" for files and queries; at most 10 are listed, with
            // a count of the rest.
            var shown = string.Join("\n", problems.Take(10).Select(p => fromFile && p.Row > 0
                ? $"• {(IsLabelSource ? "Record" : "Row")} {p.Row}: {p.Message}" : "• " + p.Message))
                + (problems.Count > 10 ? $"\n• … and {problems.Count - 10} more" : "");
            // If every record has a problem, nothing is sent.
            if (ok.Count == 0)
            {
                MessageBox.Show(this, "Nothing can be printed correctly:\n\n" + shown,
                    "Print", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // The question defaults to No, so pressing Enter prints nothing.
            if (MessageBox.Show(this,
                    $"{badRows.Count} of {records.Count} labels can't be printed correctly:\n\n{shown}\n\nPrint the other {ok.Count}?",
                    "Print", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return false;
            records = ok;
        }
        // labels is the count the serial numbers are reserved for; total is the count shown and
        // logged.
        var labels = PrintPlan.LabelCount(records, copies);
        var total = PrintPlan.PrintedCount(_doc, records, copies);
        string? serials;
        List<PrintPage> plan;
        try
        {
            // Serial numbers are reserved only now, once the labels are checked and confirmed.
            if (_doc.Fields.Any(f => f.Source == FieldSource.Serial))
                first = Session.Serials.Reserve(_doc, labels);
            // Without serial fields, first keeps the values read for checking, and SerialRanges
            // finds no serial fields to report.
            serials = SerialRanges(first, labels);
            plan = PrintPlan.Pages(_doc, records, copies, asked, first, false).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Show("The serial numbers can't be saved: " + ex.Message, true); return false; }
        // Progress counts rows for a label printed several across, otherwise labels.
        var unit = _doc.Setup.Across.Columns > 1 ? "row" : "label";
        // The progress bar counts page copies, matching what each page adds while preparing.
        var formats = plan.Sum(p => p.Copies);

        // The button stays off until the send ends, whether it succeeds, fails or is cancelled.
        PrintButton.IsEnabled = false;
        Show($"Sending {total} label{(total == 1 ? "" : "s")} to {printer.DisplayName}…", false);
        Progress.Maximum = formats;
        Progress.Value = 0;
        Progress.Visibility = Visibility.Visible;
        // Once set, closing the window cancels this token instead of closing.
        _printing = new CancellationTokenSource();
        // The raw path starts in the preparing stage, where cancelling sends nothing; the driver
        // path has no such stage.
        var preparing = !IsDriver;
        IReadOnlyList<string> warnings;
        try
        {
            if (IsDriver)
            {
                // The driver renders and spools the job, which can take a while;
                // progress is reported per label or row.
                var started = false;
                // Progress<int> runs its callback on the window's thread, so it can update the
                // controls directly.
                var progress = new Progress<int>(n =>
                {
                    started = true;
                    Progress.Value = n;
                    Show($"Sending {unit} {n:N0} of {formats:N0} to {printer.DisplayName}…", false);
                });
                // A driver may open its own window (asking for a file name) behind this one;
                // say so if nothing has started after a few seconds.
                var waiting = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                // The timer fires once after 3 seconds and shows the hint only if no progress has
                // come in and the job is still running.
                waiting.Tick += (_, _) =>
                {
                    waiting.Stop();
                    if (!started && _printing is not null)
                        Show("Waiting for " + printer.DisplayName + "… If it asks for a file name, its window may be behind this one (Alt+Tab).", false);
                };
                waiting.Start();
                try
                {
                    // The driver path returns its own warnings, and the timer is stopped whatever
                    // the outcome.
                    warnings = await Rendering.DriverPrinting.PrintAsync(printer.DisplayName, plan,
                        "welvaria - " + _doc.Name, progress, _printing.Token);
                }
                finally { waiting.Stop(); }
            }
            else
            {
                // Each page's printer code is built here; every 50 ms the loop yields to the
                // dispatcher, so the window keeps painting, shows progress and can be cancelled.
                var options = new PrinterOptions(job.Gap, JobMedia, new Rendering.WpfLabelRasterizer());
                var code = new System.Text.StringBuilder();
                var found = new List<string>();
                var done = 0;
                var clock = System.Diagnostics.Stopwatch.StartNew();
                foreach (var page in plan)
                {
                    // Cancellation is checked before each page, so a cancel while preparing stops
                    // before anything is sent.
                    _printing.Token.ThrowIfCancellationRequested();
                    var result = PrinterCode.Render(OutputLanguage, page.Doc, page.Values, page.Copies, options);
                    code.Append(result.Code);
                    // A warning repeated by later pages is kept once, in the order first seen.
                    found.AddRange(result.Warnings.Where(w => !found.Contains(w)));
                    done += page.Copies;
                    // Updates at most about every 50 ms, so long runs don't spend their time
                    // redrawing.
                    if (clock.ElapsedMilliseconds >= 50)
                    {
                        Progress.Value = done;
                        Show($"Preparing {unit} {done:N0} of {formats:N0}…", false);
                        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
                        clock.Restart();
                    }
                }
                // From here on, a cancel happens while sending, and the message says that part may
                // print.
                preparing = false;
                Progress.Value = formats;
                Show($"Sending {total:N0} label{(total == 1 ? "" : "s")} to {printer.DisplayName}…", false);
                // All pages go to the printer as one block of bytes in a single send.
                await printer.SendAsync(RawBytes.ToBytes(code.ToString()), _printing.Token);
                warnings = found;
            }
        }
        catch (OperationCanceledException)
        {
            // Progress.Value tells how far the job got; it is read before the finally block hides
            // the bar.
            Show(preparing
                     ? $"Cancelled while preparing {unit} {Progress.Value:N0} of {formats:N0}; nothing was sent to the printer."
                     : $"Cancelled after {Progress.Value:N0} of {formats:N0} {unit}s; those already sent may still print.",
                 true);
            PrintButton.IsEnabled = true;
            // A cancel before sending is logged as 0 labels; a cancel while sending logs the full
            // total, since part of it may print.
            Log(printer, preparing ? 0 : total, serials,
                preparing ? "Cancelled before sending" : $"Cancelled after {Progress.Value:N0} of {formats:N0} {unit}s");
            return false;
        }
        catch (PrinterException ex)
        {
            Show(ex.Message, true);
            PrintButton.IsEnabled = true;
            Log(printer, 0, serials, "Failed: " + ex.Message);
            return false;
        }
        finally
        {
            // _printing is cleared so OnClosing closes normally again.
            _printing.Dispose();
            _printing = null;
            Progress.Visibility = Visibility.Collapsed;
        }
        // Logged only after a send that didn't fail or get cancelled.
        Log(printer, total, serials, "Sent");
        // The width warning is added once per run, even over several per-label calls.
        if (WidthWarning() is { } widthWarning && !job.Warnings.Contains(widthWarning))
            job.Warnings.Insert(0, widthWarning);
        PrintButton.IsEnabled = true;
        StatusText.Visibility = Visibility.Collapsed;
        // The job's counts grow only after a successful send.
        job.Labels += total;
        foreach (var w in warnings)
            if (!job.Warnings.Contains(w)) job.Warnings.Add(w);
        if (serials is not null) job.Serials.Add(serials);
        return true;
    }

    /// <summary>The first-last range of each serial number the run prints, in order.</summary>
    private string? SerialRanges(IReadOnlyDictionary<string, long> first, int labels)
    {
        // Only serial fields with a reserved first number are listed, in field order.
        var ranges = _doc.Fields
            .Where(f => f.Source == FieldSource.Serial && first.ContainsKey(f.Name))
            .Select(f =>
            {
                var serial = f.Serial ?? new SerialSettings();
                // A field repeated on several labels advances less often: 10 labels with
                // RepeatEach 3 print (10 + 2) / 3 = 4 numbers; a repeat below 1 counts as 1.
                var prints = (labels + Math.Max(1, serial.RepeatEach) - 1) / Math.Max(1, serial.RepeatEach);
                var firstNumber = first[f.Name];
                return prints > 1
                    ? $"{f.Name} {serial.Format(firstNumber)}–{serial.Format(firstNumber + serial.Step * (prints - 1))}"
                    : $"{f.Name} {serial.Format(firstNumber)}";
            })
            .ToList();
        // Null when the label has no serial fields, so no serial line is logged or shown.
        return ranges.Count == 0 ? null : string.Join("; ", ranges);
    }

    /// <summary>
    /// Shows the run's pages as printing builds them: the same records and answers, with the
    /// serial numbers that come next, read but not reserved. At most MaxPreviewPages are built.
    /// </summary>
    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        // Takes the same copy limit as printing.
        if (!int.TryParse(CopiesBox.Text.Trim(), out var copies) || copies is < 1 or > 99999)
        {
            Show("Copies must be a whole number from 1 to 99,999.", true);
            return;
        }
        var asked = _asked.Read(out var problem);
        if (asked is null) { Show(problem!, true); return; }
        List<LabelRecord>? records;
        if (IsLabelSource)
        {
            // Rows that can't be read are left out, as printing leaves them out.
            if (await LabelSourceRecords() is not { } from) return;
            records = from.Item1;
        }
        else if ((records = Records()) is null) return;
        IReadOnlyDictionary<string, long> first;
        try { first = Session.Serials.NextAll(_doc); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Show("The serial numbers can't be read: " + ex.Message, true); return; }
        // One page past the limit tells that the run holds more.
        var pages = PrintPlan.Pages(_doc, records, copies, asked, first, false).Take(MaxPreviewPages + 1).ToList();
        // A 501st page tells the preview that more exist, and is then dropped.
        var more = pages.Count > MaxPreviewPages;
        if (more) pages.RemoveAt(MaxPreviewPages);
        StatusText.Visibility = Visibility.Collapsed;
        // The printer name, if it is an installed one, lets the preview use that printer's
        // details.
        new PreviewWindow(_doc, pages, more, IsNetwork ? null : PrinterBox.SelectedItem as string) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Records one run (or one label of a per-label run) in the print log. A log that can't be
    /// written is told once and doesn't stop printing.
    /// </summary>
    private void Log(IRawPrinter printer, int labels, string? serials, string result)
    {
        // Describes where the data came from; file, query and label-source runs add the row range,
        // if range boxes are shown.
        var data = (DataBox.SelectedItem as string) switch
        {
            LabelSourceChoice => _doc.DataSource!.Describe() + RowRange(),
            FileChoice or DatabaseChoice => _tableSource + RowRange(),
            TypedChoice => "Typed values",
            _ => "Sample values"
        };
        try
        {
            // The time is stored in UTC.
            Session.Log.Add(new PrintLogEntry(DateTime.UtcNow, Session.UserName, _doc.Name, _labelPath ?? "",
                printer.DisplayName, IsDriver ? "Windows driver" : PrinterCode.DisplayName(OutputLanguage),
                labels, data, serials ?? "", result));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // After the first failure, later log errors are ignored silently so a long run isn't
            // interrupted by repeat messages.
            if (_logFailed) return;
            _logFailed = true;
            MessageBox.Show(this, "The print log can't be written: " + ex.Message, "Print log",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>The rows chosen in the range boxes, when they are shown.</summary>
    private string RowRange() => _fromBox is null || _toBox is null ? ""
        : $", rows {_fromBox.Text.Trim()}–{_toBox.Text.Trim()}";

    /// <summary>Closing during a print cancels the job instead, and keeps the window open.</summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // While a send is running, the close is refused and the job is cancelled; PrintRecords
        // then shows the cancel message and re-enables printing.
        if (_printing is not null)
        {
            e.Cancel = true;
            Show("Cancelling…", false);
            _printing.Cancel();
        }
        // The base handler still runs, with Cancel already set when a job was running.
        base.OnClosing(e);
    }

    /// <summary>A form row: a label in a fixed first column, the control beside it.</summary>
    internal static Grid Row(string label, UIElement control)
    {
        // Rows share a fixed 110-pixel caption column so captions line up down the form; longer
        // captions are cut with an ellipsis and shown whole in the tooltip.
        var row = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(new TextBlock
        {
            Text = label, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = label
        });
        // The control goes in the second column, which takes the rest of the width.
        Grid.SetColumn(control, 1);
        row.Children.Add(control);
        return row;
    }

    /// <summary>
    /// One status line serves both progress and errors; errors are red, other messages black.
    /// </summary>
    private void Show(string message, bool error)
    {
        StatusText.Text = message;
        StatusText.Foreground = error ? Brushes.Firebrick : Brushes.Black;
        StatusText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Positional record, so JSON reading fills it through its constructor; fields missing from an
    /// older file take the defaults shown.
    /// </summary>
    private sealed record PrintSettings(string? Printer, bool Network, string? Host, int? Port,
        Dictionary<string, PrinterOutputLanguage>? Languages = null, Dictionary<string, decimal>? Gaps = null,
        DatabaseKind DbKind = DatabaseKind.SqlServer, string? DbConnection = null, string? DbQuery = null,
        List<string>? DriverPrinters = null);

    /// <summary>
    /// Reads the saved settings, giving empty settings when the file is missing, unreadable or not
    /// valid JSON.
    /// </summary>
    private static PrintSettings Load()
    {
        // A file holding JSON null also gives empty settings.
        try { return JsonSerializer.Deserialize<PrintSettings>(File.ReadAllText(SettingsPath)) ?? new(null, false, null, null); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(null, false, null, null); }
    }

    /// <summary>
    /// Writes the settings, creating the folder first; a failed write is ignored, so printing never
    /// stops over it.
    /// </summary>
    private static void Save(PrintSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
