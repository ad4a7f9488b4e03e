using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Welvaria.Core.Data;
using Welvaria.Core.Labels;

namespace Welvaria.Designer;

/// <summary>
/// Where the label's records come from: a spreadsheet or CSV beside the label, or a database the
/// label names. Loading runs asynchronously so the dialog stays responsive.
/// </summary>
public partial class DataSourceWindow : Window
{
    /// <summary>
    /// Always item 0 of QuantityBox, so column i sits at index i + 1, and Ok_Click turns index 0
    /// into no quantity column.
    /// </summary>
    private const string NoQuantity = "(none: ask when printing)";
    /// <summary>
    /// Caps only the grid. The status line and Table still count every loaded row.
    /// </summary>
    private const int PreviewRows = 500;

    private readonly string _labelPath;
    private readonly Dictionary<string, TextBox> _parameterBoxes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _parameterValues = new(StringComparer.OrdinalIgnoreCase);

    private DataTable _table;
    private string _wantedSheet;
    private string _wantedQuantity;

    public DataSourceWindow(LabelDataSource current, string labelPath)
    {
        // Keep every value the designer remembers, not just the visible boxes: a source with
        // three fixed parameters must not lose @site and @dept to a dialog opened for Excel,
        // where no parameter box exists.
        foreach (var (name, value) in current?.Parameters ?? new())
            _parameterValues[name] = value;
        InitializeComponent();
        _labelPath = labelPath;
        RemoveButton.Visibility = current == null ? Visibility.Collapsed : Visibility.Visible;

        var source = current ?? new LabelDataSource();
        FileBox.Text = source.FilePath ?? "";
        HeaderBox.IsChecked = source.FirstRowIsHeader;
        ConnectionBox.Text = source.Connection ?? "";
        // Setting the text raises Query_Changed, which builds the parameter boxes from
        // _parameterValues. That is why those values are copied in before this line.
        QueryBox.Text = source.Query ?? "SELECT * FROM ";
        // Applied later, when the sheet list or the table arrives, not here.
        _wantedSheet = source.Sheet;
        _wantedQuantity = source.QuantityColumn;

        (source.Kind switch
        {
            DataSourceKind.SqlServer => SqlKind,
            DataSourceKind.Odbc => OdbcKind,
            _ => FileKind
        }).IsChecked = true;
        // Attached only after FileBox.Text and _wantedSheet are set, so the sheet list is read
        // once, by the explicit call below.
        FileBox.TextChanged += (_, _) => FileChanged();
        FileChanged();
        // Changing what is read drops the preview, as FileChanged and Query_Changed do, so OK
        // only takes a table loaded from the settings on screen.
        SheetBox.SelectionChanged += (_, _) => SetTable(null);
        HeaderBox.Click += (_, _) => SetTable(null);
        ConnectionBox.TextChanged += (_, _) => SetTable(null);

        // An existing source is loaded once the dialog has something to show.
        if (current != null)
            Loaded += async (_, _) => await LoadData();
    }

    /// <summary>The data source chosen, or null after Remove.</summary>
    public LabelDataSource Result { get; private set; }

    /// <summary>The table loaded in the dialog, so the caller can offer fields without loading twice.</summary>
    public DataTable Table => _table;

    /// <summary>
    /// File stands for any file source and is the fallback when neither database button is
    /// checked.
    /// </summary>
    private DataSourceKind Kind =>
        SqlKind.IsChecked == true ? DataSourceKind.SqlServer
        : OdbcKind.IsChecked == true ? DataSourceKind.Odbc
        : DataSourceKind.File;

    private void Kind_Checked(object sender, RoutedEventArgs e)
    {
        if (FilePanel == null) return; // fires while the dialog is still being built
        FilePanel.Visibility = Kind == DataSourceKind.File ? Visibility.Visible : Visibility.Collapsed;
        DatabasePanel.Visibility = Kind == DataSourceKind.File ? Visibility.Collapsed : Visibility.Visible;
        ConnectionHint.Text = Kind == DataSourceKind.SqlServer
            ? "e.g. Server=MYPC\\SQLEXPRESS;Database=Labels;Integrated Security=true;TrustServerCertificate=true. " +
              "A password is kept on this PC, not in the label."
            : "e.g. DSN=MyLabels, or Driver={MySQL ODBC 9.0 Unicode Driver};Server=…;Database=…;Uid=…;Pwd=…. " +
              "A password is kept on this PC, not in the label.";
        // The driver decides how values are written into the query, so changing the kind changes
        // what the same parameter names mean. Do not carry a preview from one to the other.
        SetTable(null);
        StatusText.Text = "";
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose data file",
            Filter = "Excel and CSV files (*.xlsx;*.csv;*.txt)|*.xlsx;*.xlsm;*.csv;*.txt|All files (*.*)|*.*"
        };
        if (dialog.ShowDialog(this) == true) FileBox.Text = dialog.FileName;
    }

    private void FileChanged()
    {
        var path = FileBox.Text.Trim();
        SetTable(null);
        var excel = DataTable.IsExcel(path);
        SheetLabel.Visibility = SheetBox.Visibility = excel ? Visibility.Visible : Visibility.Collapsed;
        // Cleared before the early return, so a CSV path or a missing file never shows the
        // previous workbook's sheets.
        SheetBox.ItemsSource = null;
        // A missing file is not reported here. Load reports it.
        if (!excel || !File.Exists(path)) return;

        try
        {
            using var stream = File.OpenRead(path);
            var sheets = XlsxReader.SheetNames(stream);
            SheetBox.ItemsSource = sheets;
            // Prefers the remembered sheet, ignoring case, else the first one. A workbook with no
            // sheets leaves nothing selected.
            SheetBox.SelectedItem = sheets.FirstOrDefault(s =>
                                        string.Equals(s, _wantedSheet, StringComparison.OrdinalIgnoreCase))
                                    ?? sheets.FirstOrDefault();
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException)
        {
            Show("Can't read " + Path.GetFileName(path) + ": " + ex.Message, error: true);
        }
    }

    private async void Load_Click(object sender, RoutedEventArgs e) => await LoadData();

    private void Query_Changed(object sender, TextChangedEventArgs e)
    {
        if (ParameterPanel == null) return; // fires while the dialog is still being built
        SetTable(null);
        // Remember what was typed before rebuilding: a parameter edited then deleted then
        // re-added (or kept by the re-query) should come back with its value.
        foreach (var (name, box) in _parameterBoxes) _parameterValues[name] = box.Text;
        _parameterBoxes.Clear();
        ParameterPanel.Children.Clear();

        var names = DatabaseSource.ParameterNames(QueryBox.Text);
        // With no parameters the panel stays empty, and Describe saves Parameters as null.
        if (names.Count == 0) return;
        ParameterPanel.Children.Add(new TextBlock
        {
            Text = "Sample values (Print asks for the real ones):",
            Foreground = Brushes.DimGray,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });
        foreach (var name in names)
        {
            var box = new TextBox
            {
                Width = 110,
                Text = _parameterValues.GetValueOrDefault(name, ""),
                Margin = new Thickness(4, 0, 10, 0)
            };
            _parameterBoxes[name] = box;
            ParameterPanel.Children.Add(new TextBlock { Text = "@" + name, VerticalAlignment = VerticalAlignment.Center });
            ParameterPanel.Children.Add(box);
        }
    }

    private async Task LoadData()
    {
        // Describe has already told the user what is missing.
        var source = Describe(out var secret);
        if (source == null) return;

        // Prevents a second load from overlapping this one. The finally block re-enables it on
        // every path.
        LoadButton.IsEnabled = false;
        Show("Loading…", error: false);
        try
        {
            // Stops at 100,000 rows. For example, 750 rows of 5 columns reads "750 rows, 5
            // columns; the first 500 are shown".
            var table = await LabelData.LoadAsync(source, _labelPath, secret, DatabaseSource.DefaultMaxRows);
            SetTable(table);
            Show($"{table.Rows.Count:N0} row{(table.Rows.Count == 1 ? "" : "s")}, " +
                 $"{table.Columns.Count} column{(table.Columns.Count == 1 ? "" : "s")}" +
                 (table.Truncated ? $" (stopped at {DatabaseSource.DefaultMaxRows:N0} rows)" : "") +
                 (table.Rows.Count > PreviewRows ? $"; the first {PreviewRows} are shown" : ""), error: false);
        }
        catch (Exception ex) when (ex is FormatException or System.Data.Common.DbException
                                       or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // A failed load clears the old preview, so OK cannot accept a table loaded from
            // earlier settings.
            SetTable(null);
            Show(ex.Message, error: true);
        }
        finally
        {
            LoadButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds the source from the dialog's controls, or returns null after telling the user what is
    /// missing; a password taken out of the connection text comes back separately.
    /// </summary>
    private LabelDataSource Describe(out string secret)
    {
        secret = null;
        // The connection check is Core's, the same one loading uses: different words here
        // would permit a source the loader then refuses.
        var source = new LabelDataSource { Kind = Kind };
        if (Kind == DataSourceKind.File)
        {
            if (FileBox.Text.Trim().Length == 0) { Show("Choose an Excel or CSV file.", error: true); return null; }
            source.FilePath = FileBox.Text.Trim();
            // Only workbooks have sheets, so a CSV keeps Sheet null. An empty sheet list gives
            // null too.
            source.Sheet = DataTable.IsExcel(source.FilePath) ? SheetBox.SelectedItem as string : null;
            source.FirstRowIsHeader = HeaderBox.IsChecked == true;
            return source;
        }

        if (ConnectionBox.Text.Trim().Length == 0) { Show("Enter the connection details.", error: true); return null; }
        try
        {
            var (clean, pulled) = ConnectionSecrets.Split(
                Kind == DataSourceKind.Odbc ? DatabaseKind.Odbc : DatabaseKind.SqlServer,
                ConnectionBox.Text.Trim());
            // The label keeps the connection without its password. The password goes to the store
            // on this PC.
            source.Connection = clean;
            // A password typed into the connection text wins over one stored on this PC.
            secret = pulled ?? ConnectionSecretStore.Get(Kind, clean);
            // Remembered at once, so pressing Load then Cancel does not lose it.
            if (pulled != null) ConnectionSecretStore.Set(Kind, clean, pulled);
        }
        catch (FormatException ex)
        {
            Show(ex.Message, error: true);
            return null;
        }
        source.Query = QueryBox.Text.Trim();
        // Values are trimmed. A query with no parameters stores null rather than an empty
        // dictionary.
        source.Parameters = _parameterBoxes.Count == 0
            ? null
            : _parameterBoxes.ToDictionary(p => p.Key, p => p.Value.Text.Trim(), StringComparer.OrdinalIgnoreCase);
        return source;
    }

    private void SetTable(DataTable table)
    {
        _table = table;
        // OK stays disabled until a table is loaded.
        OkButton.IsEnabled = table != null;
        Preview.Columns.Clear();
        Preview.ItemsSource = null;
        QuantityBox.ItemsSource = null;
        if (table == null) return;

        for (int c = 0; c < table.Columns.Count; c++)
        {
            // Cells bind by position, not by header text, so duplicate headers or names with dots
            // or brackets still show the right values.
            Preview.Columns.Add(new DataGridTextColumn
            {
                Header = new TextBlock { Text = table.Columns[c] },
                Binding = new System.Windows.Data.Binding($"Values[{c}]"),
                MaxWidth = 260
            });
        }
        Preview.ItemsSource = table.Rows.Take(PreviewRows).ToList();

        var options = new List<string> { NoQuantity };
        options.AddRange(table.Columns);
        QuantityBox.ItemsSource = options;
        // Say the columns are Name and Qty and nothing was saved: ColumnIndex gives 1, so item 2,
        // Qty, is selected. No match gives -1 + 1 = 0, the placeholder.
        int existing = table.ColumnIndex(_wantedQuantity);
        // Otherwise a conventional header means the same quantity everywhere, without saving a choice the
        // file does not need; Print still allows changing it for one run.
        QuantityBox.SelectedIndex = existing >= 0 ? existing + 1
                                                  : table.Columns.ToList()
                                                        .FindIndex(c => c.Trim().ToUpperInvariant() is "QTY" or "QUANTITY" or "COPIES")
                                                    + 1;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Re-read from the controls so the saved source matches what is on screen. The password
        // was already stored by Describe.
        var source = Describe(out _);
        if (source == null || _table == null) return;
        // Index 0 is the placeholder, saved as no quantity column.
        source.QuantityColumn = QuantityBox.SelectedIndex > 0 ? QuantityBox.SelectedItem as string : null;
        Result = source;
        DialogResult = true;
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // DialogResult true with a null Result tells the caller Remove was pressed. Cancel leaves
        // DialogResult false.
        Result = null;
        _table = null; // signals the caller that the source is gone
        DialogResult = true;
    }

    private void Show(string message, bool error)
    {
        StatusText.Text = message;
        StatusText.Foreground = error ? Brushes.Firebrick : Brushes.DimGray;
    }
}
