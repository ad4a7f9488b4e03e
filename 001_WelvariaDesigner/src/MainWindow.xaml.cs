using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Welvaria.Designer.Editing;
using Welvaria.Core.Data;
using Microsoft.Win32;
using Welvaria.Core.Editing;
using Welvaria.Core.Labels;
using Welvaria.Core.Local;
using Welvaria.Core.Printing;

namespace Welvaria.Designer;

/// <summary>The label designer window: menu, toolbar, design surface and properties panel.</summary>
public partial class MainWindow : Window
{
    /// <summary>Physical thickness of one millimetre, in WPF's device-independent pixels.</summary>
    private const double DipPerMm = 96.0 / 25.4;

    /// <summary>
    /// This matches the LabelHost margin of 48 in the XAML and is taken off both sides when
    /// fitting.
    /// </summary>
    private const double FitPadding = 48;

    private const string FileFilter = "welvaria label (*.label.json)|*.label.json|JSON files (*.json)|*.json|All files (*.*)|*.*";
    /// <summary>
    /// This is the only Fit entry. It is compared by reference in Scroller_SizeChanged, so it must
    /// never be replaced by an equal copy.
    /// </summary>
    private static readonly ZoomOption Fit = new("Fit", null);

    private static readonly Brush ErrorBrush = Frozen(Color.FromRgb(196, 43, 28));
    private static readonly Brush WarningBrush = Frozen(Color.FromRgb(183, 121, 31));

    /// <summary>
    /// The order must match the Tags 0 to 4 in View &gt; Zoom, because ZoomMenu_Click uses the Tag
    /// as the index. Wheel zooming may add one more entry after these.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<ZoomOption> _zoomOptions =
        [Fit, new("50%", 0.5), new("100%", 1.0), new("200%", 2.0), new("400%", 4.0)];

    private readonly DesignSurface _surface = new();
    private readonly PropertiesPanel _properties = new();

    private const double MinZoom = 0.1;
    private const double MaxZoom = 8.0;
    private const double WheelStep = 1.15;
    /// <summary>
    /// These must equal the preset labels above character for character. Any other percentage label
    /// counts as a wheel-made entry and can be removed.
    /// </summary>
    private static readonly string[] Presets = ["50%", "100%", "200%", "400%"];

    /// <summary>The label being designed, or null until one is created or opened.</summary>
    private LabelDocument? _doc;

    /// <summary>The file the label was opened from or saved to, or null when it's not saved yet.</summary>
    private string? _path;

    private UndoHistory? _history;

    /// <summary>How many times the clipboard has been pasted since the last copy, to offset each paste.</summary>
    private int _pasteCount;

    /// <summary>The data read from the label's data source, or null until it's loaded.</summary>
    private Welvaria.Core.Data.DataTable? _table;

    /// <summary>The 0-based record shown in the preview.</summary>
    private int _record;

    /// <summary>Why <c>_table</c> is null, if it failed to load.</summary>
    private string? _dataError;

    /// <summary>Problems with specific records, by 0-based row, for the grid and Issues.</summary>
    private Dictionary<int, string> _rowProblems = [];

    /// <summary>True while the grid's selection is changing because of us, not the person.</summary>
    private bool _syncingGrid;

    public MainWindow()
    {
        InitializeComponent();
        Title = AppTitle;

        LabelHost.Child = _surface;
        PropertiesHost.Content = _properties;
        _surface.SelectionChanged += (_, _) => { UpdateSelectionText(); _properties.Show(_doc, _surface.Selection); };
        // Barcode sizes are synced before the snapshot, so undo restores consistent sizes. The
        // zoom is reapplied because a changed label size changes the Fit factor.
        _properties.Changed += (_, _) => { if (_doc is null) { return; } BarcodeGeometry.SyncAll(_doc); _history?.Record(_doc); Render(); ApplyZoom(); };
        _surface.ActiveToolChanged += (_, _) => { if (_surface.ActiveTool is null) { SelectTool.IsChecked = true; } };
        _surface.DocumentChanged += (_, _) => EditApplied();
        _surface.ContextMenu = BuildContextMenu();

        UnitBox.ItemsSource = new[] { "mm", "in" };
        // Setting the index raises Unit_Changed, which stores the unit and ticks the menu. It
        // returns early because there is no label yet.
        UnitBox.SelectedIndex = DesignerSettings.Unit == LengthUnit.Inch ? 1 : 0;

        ZoomBox.ItemsSource = _zoomOptions;
        // This raises Zoom_Changed, which does nothing until a label exists.
        ZoomBox.SelectedItem = Fit;

        Bind(Key.N, ModifierKeys.Control, () => New_Click(this, new RoutedEventArgs()));
        Bind(Key.O, ModifierKeys.Control, () => Open_Click(this, new RoutedEventArgs()));
        // Key bindings match modifiers exactly, so Ctrl+S and Ctrl+Shift+S don't overlap.
        Bind(Key.S, ModifierKeys.Control, () => Save());
        Bind(Key.S, ModifierKeys.Control | ModifierKeys.Shift, () => SaveAs());
        Bind(Key.P, ModifierKeys.Control, Print);
        Bind(Key.F5, ModifierKeys.None, () => Reload_Click(this, new RoutedEventArgs()));
        Bind(Key.Z, ModifierKeys.Control, Undo);
        Bind(Key.Y, ModifierKeys.Control, Redo);
        // Ctrl+Shift+Z is a second gesture for redo.
        Bind(Key.Z, ModifierKeys.Control | ModifierKeys.Shift, Redo);
        // Bound to the clipboard only when we're not typing - ctrl+c in a text box is the box's own copy.
        Bind(Key.C, ModifierKeys.Control, () => { if (!TypingInBox()) { Copy(); } });
        // Cut, paste and duplicate follow the same rule as copy and give way to the focused box.
        Bind(Key.X, ModifierKeys.Control, () => { if (!TypingInBox()) { Cut(); } });
        Bind(Key.V, ModifierKeys.Control, () => { if (!TypingInBox()) { Paste(); } });
        Bind(Key.D, ModifierKeys.Control, () => { if (!TypingInBox()) { Duplicate(); } });
        Bind(Key.R, ModifierKeys.Control, () => { if (_doc?.DataSource is not null) { _ = LoadDataAsync(syncFields: true); } });
        // Without rows these do nothing. Past either end they stay on the first or last record.
        Bind(Key.PageUp, ModifierKeys.Control, () => GoToRecord(_record - 1));
        Bind(Key.PageDown, ModifierKeys.Control, () => GoToRecord(_record + 1));

        // This runs last so the window starts out matching the signed-in person's rights.
        ApplyRights();
    }

    /// <summary>The values of the record shown in the preview, by column, or null when there are none.</summary>
    private IReadOnlyDictionary<string, string>? CurrentValues =>
        _doc?.DataSource is not null && _table is { Rows.Count: > 0 } table
            ? table.Values(table.Rows[Math.Clamp(_record, 0, table.Rows.Count - 1)])
            : null;

    /// <summary>Whether the signed-in person is allowed to change labels at all.</summary>
    private static bool CanDesign => Session.Can(UserRights.Design);

    /// <summary>Shows or hides everything that could change a label, based on the signed-in person.</summary>
    private void ApplyRights()
    {
        // Controls that could change a label are collapsed rather than greyed out for people
        // without the design right.
        var can = CanDesign;
        var visible = can ? Visibility.Visible : Visibility.Collapsed;
        foreach (var item in new UIElement[] { NewMenu, ImportMenu, SaveMenu, SaveAsMenu, EditMenu, InsertMenu, DataSourceMenu, NewButton, SaveButton, SaveAsButton, ImportButton, UndoButton, RedoButton, ToolsBar, DataSourceButton, SerialButton })
        {
            item.Visibility = visible;
        }
        // The surface takes no mouse input and no focus, so nothing can be edited on it by mouse
        // or keyboard.
        _surface.IsHitTestVisible = _surface.Focusable = can;
        PropertiesHost.IsEnabled = can;
        // Printing depends only on the print right, so a person who can't design can still print
        // the open label.
        PrintMenu.IsEnabled = PrintButton.IsEnabled = Session.Can(UserRights.Print);
        UsersMenu.Visibility = Session.User?.IsAdmin == true ? Visibility.Visible : Visibility.Collapsed;
        LogMenu.Visibility = Session.Can(UserRights.ViewPrintLog) ? Visibility.Visible : Visibility.Collapsed;
        SignedInItem.Header = "Signed in as " + Session.UserName + (Session.User?.IsAdmin == true ? " (admin)" : "");
        if (_doc is not null)
        {
            Render();
        }
    }

    /// <summary>Opens the users dialog (the supervisor only).</summary>
    private void Users_Click(object sender, RoutedEventArgs e)
    {
        // This is checked here as well as by hiding the menu item.
        if (Session.User?.IsAdmin != true)
        {
            return;
        }
        new UsersWindow { Owner = this }.ShowDialog();
    }

    /// <summary>Opens the print log (for people allowed to see it).</summary>
    private void PrintLog_Click(object sender, RoutedEventArgs e)
    {
        if (Session.Can(UserRights.ViewPrintLog))
        {
            new PrintLogWindow { Owner = this }.ShowDialog();
        }
    }

    /// <summary>Lets the signed-in person change their own password.</summary>
    private void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        if (Session.User is not { } user)
        {
            return;
        }
        var window = new PasswordWindow(askName: false) { Owner = this, Title = "Change my password" };
        if (window.ShowDialog() != true)
        {
            return;
        }
        try
        {
            Session.Users.SetPassword(user.Name, window.Password);
            MessageBox.Show(this, "Your password is changed.", "welvaria", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception error) when (error is UserException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, error.Message, "Can't change the password", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Signs in as someone else, after offering to save the label; the label stays open.</summary>
    private void SwitchUser_Click(object sender, RoutedEventArgs e)
    {
        // Saving is offered before the switch, while the person who made the changes can still
        // save.
        if (!ConfirmDiscard())
        {
            return;
        }
        var previous = Session.User;
        // A cancelled or failed sign-in puts the previous person back.
        if (!App.SignIn(this))
        {
            Session.User = previous;
        }
        // A person without the design right can't save, so pending changes stop counting as
        // unsaved.
        if (!CanDesign)
        {
            _history?.MarkSaved();
        }
        ApplyRights();
    }

    /// <summary>Records an edit made straight to the document and shows it.</summary>
    private void EditApplied()
    {
        if (_doc is null)
        {
            return;
        }
        // The order is sync, record, render, so the undo snapshot holds the synced geometry.
        BarcodeGeometry.SyncAll(_doc);
        _history?.Record(_doc);
        Render();
    }

    /// <summary>True when typing into a box, so ctrl+c is the box's own copy and not ours.</summary>
    private static bool TypingInBox() =>
        Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase or ComboBox;

    /// <summary>Puts a copy of the selection on the clipboard.</summary>
    private void Copy()
    {
        if (_doc is null || _surface.Selection.Count == 0)
        {
            return;
        }
        try
        {
            Clipboard.SetText(Welvaria.Core.Editing.ObjectClipboard.Copy(_doc, _surface.Selection));
            // Resetting the count makes the first paste after a copy use the smallest offset.
            _pasteCount = 0;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // The clipboard can be busy with another program.
        }
    }

    /// <summary>Copies the selection and deletes it.</summary>
    private void Cut()
    {
        if (_surface.Selection.Count == 0 || !CanDesign)
        {
            return;
        }
        Copy();
        _surface.DeleteSelection();
    }

    /// <summary>Puts the clipboard's objects on the label, a little off where they were, and selects them.</summary>
    private void Paste()
    {
        if (_doc is null || _surface.IsEditing || !CanDesign)
        {
            return;
        }
        string text;
        try
        {
            // ContainsText is inside the try as well, because every clipboard call can fail while
            // another program holds it.
            if (!Clipboard.ContainsText())
            {
                return;
            }
            text = Clipboard.GetText();
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            return;
        }
        // The offset grows with each paste since the last copy (2, 4, 6 …), so repeated pastes
        // don't stack on top of each other.
        var pasted = ObjectClipboard.Paste(_doc, text, ObjectClipboard.PasteOffsetMm * (_pasteCount + 1));
        if (pasted.Count == 0)
        {
            return;
        }
        // The count rises only when something was pasted. Text that holds no objects leaves it
        // alone.
        _pasteCount++;
        EditApplied();
        _surface.Select(pasted);
    }

    /// <summary>Copies the selected objects next to themselves.</summary>
    private void Duplicate()
    {
        if (_doc is null || _surface.Selection.Count == 0 || _surface.IsEditing || !CanDesign)
        {
            return;
        }
        var copies = Welvaria.Core.Editing.ObjectClipboard.Duplicate(_doc, _surface.Selection);
        EditApplied();
        _surface.Select(copies);
    }

    /// <summary>Moves the selection in the stacking order and keeps it selected.</summary>
    private void Reorder(Func<LabelDocument, IEnumerable<LabelObject>, bool> move)
    {
        if (_doc is null || _surface.Selection.Count == 0)
        {
            return;
        }
        // The selection is copied so the move works on a fixed list.
        var selection = _surface.Selection.ToList();
        // The move returns false when nothing changed, for example when the object is already at
        // the front, so no undo step is made.
        if (move(_doc, selection))
        {
            EditApplied();
        }
    }

    /// <summary>What you get by right-clicking an object or empty design paper.</summary>
    private ContextMenu BuildContextMenu()
    {
        ContextMenu menu = new();
        MenuItem Item(string header, string gesture, Action action, Func<bool> enabled)
        {
            var item = new MenuItem
            {
                Header = header,
                InputGestureText = gesture,
            };
            item.Click += (_, _) => action();
            // The Tag holds the enable test, which is evaluated each time the menu opens.
            item.Tag = enabled;
            return item;
        }
        menu.Items.Add(Item("Cut", "Ctrl+X", Cut, () => _surface.Selection.Count > 0));
        menu.Items.Add(Item("Copy", "Ctrl+C", Copy, () => _surface.Selection.Count > 0));
        // Every clipboard call can fail while another program holds it; Paste is then left off.
        menu.Items.Add(Item("Paste", "Ctrl+V", Paste, () =>
        {
            try { return _doc is not null && System.Windows.Clipboard.ContainsText(); }
            catch (System.Runtime.InteropServices.ExternalException) { return false; }
        }));
        menu.Items.Add(Item("Duplicate", "Ctrl+D", Duplicate, () => _surface.Selection.Count > 0));
        menu.Items.Add(Item("Delete", "Del", () => _surface.DeleteSelection(), () => _surface.Selection.Count > 0));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Bring to front", "", () => Reorder(ZOrder.BringToFront), () => _surface.Selection.Count > 0));
        menu.Items.Add(Item("Send to back", "", () => Reorder(ZOrder.SendToBack), () => _surface.Selection.Count > 0));
        menu.Opened += (_, _) =>
        {
            foreach (var item in menu.Items.OfType<MenuItem>())
            {
                // OfType skips the separator. An item without a test would stay disabled.
                item.IsEnabled = item.Tag is Func<bool> enabled && enabled();
            }
        };
        return menu;
    }

    /// <summary>The find box or the problems-only box changed: refills the Data tab.</summary>
    private void DataFilter_Changed(object sender, RoutedEventArgs e)
    {
        if (_doc is null)
        {
            return;
        }
        FillGridAndControls();
    }

    /// <summary>Jumps to record 1 of the data.</summary>
    private void FirstRecord_Click(object sender, RoutedEventArgs e) => GoToRecord(0);

    /// <summary>One record back.</summary>
    private void PreviousRecord_Click(object sender, RoutedEventArgs e) => GoToRecord(_record - 1);

    /// <summary>One record on.</summary>
    private void NextRecord_Click(object sender, RoutedEventArgs e) => GoToRecord(_record + 1);

    /// <summary>Jumps to the last record of the data.</summary>
    private void LastRecord_Click(object sender, RoutedEventArgs e) => GoToRecord(int.MaxValue);

    /// <summary>Typing a number in the record box and pressing Enter goes to that record.</summary>
    private void RecordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        // The box is 1-based. Text that isn't a number leaves the record as it was, and the box is
        // then rewritten with the record actually shown, so 0 shows 1 and 999 in 120 rows shows
        // 120.
        if (int.TryParse(RecordBox.Text.Trim(), out var record))
        {
            GoToRecord(record - 1);
        }
        RecordBox.Text = (_record + 1).ToString();
        e.Handled = true;
    }

    /// <summary>Picking a row on the Data tab shows that record in the preview.</summary>
    private void DataRow_Selected(object sender, SelectionChangedEventArgs e)
    {
        // GoToRecord and FillGridAndControls set the selection themselves. The flag stops that
        // from coming back here as a record change.
        if (_syncingGrid || DataGrid.SelectedItem is not GridRow row)
        {
            return;
        }
        _syncingGrid = true;
        GoToRecord(row.Index);
        _syncingGrid = false;
    }

    /// <summary>Re-reads the data from where it comes from.</summary>
    private async void RefreshData_Click(object sender, RoutedEventArgs e) => await LoadDataAsync(syncFields: true);

    /// <summary>Connect to the data file or database the label was saved against.</summary>
    private void DataSource_Click(object sender, RoutedEventArgs e)
    {
        if (_doc is null)
        {
            MessageBox.Show(this, "Open or create a label first.", "Data source", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var window = new DataSourceWindow(_doc.DataSource, _path) { Owner = this };
        if (window.ShowDialog() != true)
        {
            return;
        }
        // The source, the data and the synced fields become one undo step, and the preview starts
        // again at record 1.
        _doc.DataSource = window.Result;
        _table = window.Table;
        _dataError = null;
        _record = 0;
        if (_table is not null)
        {
            LabelData.SyncFields(_doc, _table);
        }
        _history?.Record(_doc);
        UpdateData();
        if (_table is not null)
        {
            // The Data tab comes forward only when data actually arrived.
            BottomTabs.SelectedItem = DataTab;
        }
    }

    /// <summary>A brush that can't change, so it can be shared.</summary>
    private static Brush Frozen(Color color)
    {
        SolidColorBrush brush = new(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>True while the window has unsaved changes.</summary>
    private bool Dirty => _history?.IsDirty ?? false;

    /// <summary>Reads the records from the data source and shows the first of them.</summary>
    private async Task LoadDataAsync(bool syncFields)
    {
        // The old data is dropped before the wait, so nothing uses it while the source is being
        // read.
        _table = null;
        _dataError = null;
        // The document is captured before the await so the result can be matched to the label that
        // asked for it.
        var document = _doc;
        var source = document?.DataSource;
        if (source is null)
        {
            UpdateData();
            return;
        }
        try
        {
            // CSV has no stored password. Other kinds look one up by kind and connection, with a
            // null connection treated as "".
            var password = source.Kind == DataSourceKind.File ? null : ConnectionSecretStore.Get(source.Kind, source.Connection ?? "");
            var table = await LabelData.LoadAsync(source, _path, password);
            // The person has changed or dropped the label while the database was answering.
            if (!ReferenceEquals(document, _doc))
            {
                return;
            }
            _table = table;
            // Field syncing makes an undo step only when it changed something. Opening a file
            // passes false, so loading never counts as an edit.
            if (syncFields && LabelData.SyncFields(document, table).Count > 0)
            {
                _history?.Record(document);
            }
        }
        catch (Exception error) when (error is FormatException or System.Data.Common.DbException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Only these failure kinds are caught. The message appears as an Issues warning, and
            // the Data header says the data couldn't load.
            _dataError = error.Message;
        }
        // The record is kept in range for the new data. With 50 rows and record 80 it becomes 49.
        // With no table or no rows it becomes 0.
        _record = Math.Clamp(_record, 0, Math.Max(0, (_table?.Rows.Count ?? 1) - 1));
        UpdateData();
    }

    /// <summary>Sets up the Data tab's columns for the current data and shows everything again.</summary>
    private void UpdateData()
    {
        BuildGridColumns();
        Render();
        _properties.Show(_doc, _surface.Selection);
    }

    /// <summary>Finds the rows that won't print, the same way printing would, and says why.</summary>
    private void RecheckRows()
    {
        _rowProblems = [];
        if (_doc is null || _table is null)
        {
            return;
        }
        // These are the same record expansion and checks printing uses, so the grid marks exactly
        // the rows that printing would reject.
        var (records, problems) = LabelData.Records(_table, _doc.DataSource?.QuantityColumn);
        problems.AddRange(PrintBatch.Check(_doc, records));
        // A row can hold several records; the grid marks the row, so its message says which record.
        var rowOf = _table.Rows.Select((r, i) => (r.SourceRow, i)).ToDictionary(x => x.SourceRow, x => x.i);
        foreach (var problem in problems)
        {
            if (rowOf.TryGetValue(problem.Row, out var row))
            {
                // Only the first problem for a row is kept. Problems for source rows that are not
                // in the table are dropped.
                _rowProblems.TryAdd(row, problem.Message);
            }
        }
    }

    /// <summary>Errors that explain why the label won't print properly.</summary>
    private IEnumerable<ValidationIssue> DataIssues()
    {
        if (_doc?.DataSource is null)
        {
            yield break;
        }
        // When loading failed, this is the only data issue reported.
        if (_dataError is not null)
        {
            yield return new ValidationIssue(IssueSeverity.Warning, "data.load", $"Data source: {_dataError}");
            yield break;
        }
        if (_table is null)
        {
            yield break;
        }
        foreach (var missing in LabelData.MissingColumns(_doc, _table))
        {
            yield return new ValidationIssue(IssueSeverity.Warning, "data.column", $"Field '{missing}' is linked to an object, but the data has no column called '{missing}'.");
        }
        // The current record's problem is an error, while the count of bad rows is only a warning.
        if (_rowProblems.TryGetValue(_record, out var problem))
        {
            yield return new ValidationIssue(IssueSeverity.Error, "data.record", $"Record {_record + 1}: {problem}");
        }
        if (_rowProblems.Count > 0)
        {
            yield return new ValidationIssue(IssueSeverity.Warning, "data.rows", $"{_rowProblems.Count:N0} of {_table.Rows.Count:N0} rows can't be printed correctly; they are marked on the Data tab.");
        }
    }

    /// <summary>Sets up one column per column of the data, plus the check mark and the row number.</summary>
    private void BuildGridColumns()
    {
        // ItemsSource is cleared as well, because the cell bindings are by column index of the
        // previous data.
        DataGrid.Columns.Clear();
        DataGrid.ItemsSource = null;
        if (_table is null)
        {
            return;
        }
        DataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "",
            Binding = new System.Windows.Data.Binding(nameof(GridRow.Check)),
            Width = 24,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            Foreground = ErrorBrush,
        });
        DataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "#",
            Binding = new System.Windows.Data.Binding(nameof(GridRow.Index)) { Converter = PlusOne.Instance },
        });
        for (var i = 0; i < _table.Columns.Count; i++)
        {
            DataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = new TextBlock { Text = _table.Columns[i] },
                Binding = new System.Windows.Data.Binding($"{nameof(GridRow.Values)}[{i}]"),
                MaxWidth = 240,
            });
        }
    }

    /// <summary>Fills the Data tab's grid with the rows the filter allows, and the record box settings.</summary>
    private void FillGridAndControls()
    {
        var totalRows = _table?.Rows.Count ?? 0;
        if (_table is not null)
        {
            // Refilling the grid raises selection changes that must not move the record.
            _syncingGrid = true;
            var find = FindBox.Text.Trim();
            // Index is the position in the whole table, not in the filtered list, so selecting a
            // row always reaches the right record.
            List<GridRow> rows = _table.Rows
                .Select((r, i) => new GridRow(i, r.SourceRow, r.Values, _rowProblems.GetValueOrDefault(i)))
                .Where(g => !(ProblemsOnly.IsChecked ?? false) || g.HasProblem)
                .Where(g => find.Length == 0 || g.Values.Any(v => v.Contains(find, StringComparison.CurrentCultureIgnoreCase)))
                .ToList();
            DataGrid.ItemsSource = rows;
            // This is null when the current record is filtered out.
            DataGrid.SelectedItem = rows.FirstOrDefault(g => g.Index == _record);
            // The count shows only while the filter hides some rows.
            FilterCount.Text = rows.Count == totalRows ? "" : $"{rows.Count:N0} of {totalRows:N0} rows";
            _syncingGrid = false;
        }
        DataHeader.Text = _doc?.DataSource is null
            ? "Data (no data source)"
            : _dataError is null ? $"Data ({totalRows:N0} row{(totalRows == 1 ? "" : "s")}{(_rowProblems.Count > 0 ? $", {_rowProblems.Count:N0} with problems" : "")})" : "Data (couldn't load)";

        var any = totalRows > 0;
        RefreshButton.IsEnabled = _doc?.DataSource is not null;
        // With 10 rows at record 0, First and Previous are off and Next and Last are on. A single
        // row turns all four off.
        FirstButton.IsEnabled = PreviousButton.IsEnabled = any && _record > 0;
        NextButton.IsEnabled = LastButton.IsEnabled = any && _record < totalRows - 1;
        RecordBox.IsEnabled = any;
        RecordBox.Text = any ? (_record + 1).ToString() : "";
        RecordCount.Text = $"of {totalRows:N0}";
    }

    /// <summary>Shows a record's values on the label.</summary>
    private void GoToRecord(int index)
    {
        if (_table is not { Rows.Count: > 0 })
        {
            return;
        }
        // Out-of-range requests land on an end: int.MaxValue gives the last row and -1 gives the
        // first.
        _record = Math.Clamp(index, 0, _table.Rows.Count - 1);
        Render();
        if (DataGrid.SelectedItem is not GridRow row || row.Index != _record)
        {
            _syncingGrid = true;
            // A record hidden by the filter leaves the grid with no selection.
            DataGrid.SelectedItem = (DataGrid.ItemsSource as IEnumerable<GridRow>)?.FirstOrDefault(g => g.Index == _record);
            if (DataGrid.SelectedItem is not null)
            {
                DataGrid.ScrollIntoView(DataGrid.SelectedItem);
            }
            _syncingGrid = false;
        }
    }

    /// <summary>One row of the Data tab, with its position in the data and any problem with it.</summary>
    private sealed record GridRow(int Index, int SourceRow, IReadOnlyList<string> Values, string? Problem)
    {
        public bool HasProblem => Problem is not null;

        // A warning glyph for the rows that won't print right, so they're easy to spot.
        public string Check => Problem is null ? "" : "\uEA39";
    }

    /// <summary>Row numbers shown from 1, the way a person counts them.</summary>
    private sealed class PlusOne : IValueConverter
    {
        public static readonly PlusOne Instance = new();

        /// <summary>
        /// Anything other than an int is shown unchanged.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            value is int index ? (index + 1).ToString(culture) : value;

        /// <summary>
        /// The grid is read-only, so values are never converted back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>One line on the Issues tab.</summary>
    private sealed record IssueRow(string Glyph, Brush Color, string Message, string? ElementId);

    /// <summary>A zoom-box entry; <c>Factor</c> null means fit the whole label in view.</summary>
    private sealed record ZoomOption(string Label, double? Factor)
    {
        /// <summary>
        /// The zoom box shows this text.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>Opens a saved label design and reads its data.</summary>
    public void LoadFile(string path)
    {
        try
        {
            // The file is parsed before anything is assigned, so a failed read leaves the open
            // label and its path as they were.
            _doc = LabelSerializer.Deserialize(File.ReadAllText(path));
            _path = path;
            // Syncing before the history is created makes the first snapshot the synced one, so a
            // freshly opened label is not dirty.
            BarcodeGeometry.SyncAll(_doc);
            _history = new UndoHistory(_doc, limit: 200);
            Render();
            ApplyZoom();
            _surface.Focus();
            _record = 0;
            // This is not awaited; load failures end up in _dataError.
            _ = LoadDataAsync(syncFields: false);
        }
        catch (Exception error) when (error is LabelFormatException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, error.Message, "Can't open label", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Refreshes every view of the current document.</summary>
    private void Render()
    {
        if (_doc is null)
        {
            return;
        }
        // The rows are checked before validation because DataIssues reads _rowProblems from this
        // pass.
        RecheckRows();
        var issues = LabelValidator.Validate(_doc).Concat(DataIssues()).ToList();
        // The record values go in before Show, so the preview draws the current record.
        _surface.RecordValues = CurrentValues;
        _surface.Show(_doc, issues);

        EmptyHint.Visibility = Visibility.Collapsed;
        FillGridAndControls();
        IssuesList.ItemsSource = issues.Select(i => i.Severity == IssueSeverity.Error
            ? new IssueRow("\uEA39", ErrorBrush, i.Message, i.ElementId)
            : new IssueRow("\uE7BA", WarningBrush, i.Message, i.ElementId)).ToList();
        var errors = issues.Count(i => i.Severity == IssueSeverity.Error);
        IssuesHeader.Text = issues.Count == 0 ? "Issues (none)" : $"Issues ({issues.Count}{(errors > 0 ? $", {errors} error{(errors == 1 ? "" : "s")}" : "")})";

        var setup = _doc.Setup;
        // A leading "* " marks unsaved changes.
        Title = (Dirty ? "* " : "") + DocumentTitle + " — " + AppTitle;
        UndoButton.IsEnabled = _history?.CanUndo ?? false;
        RedoButton.IsEnabled = _history?.CanRedo ?? false;
        // "single part" is shown when Parts is empty. With a data source and rows it adds, for
        // example, "record 3 of 120".
        StatusText.Text = $"{Length.FormatSize(setup.WidthMm, setup.HeightMm, DesignerSettings.Unit)} · {setup.Dpi} dpi · {(_doc.Parts.Count == 0 ? "single part" : $"{_doc.Parts.Count} parts")} · {_doc.Objects.Count} object{(_doc.Objects.Count == 1 ? "" : "s")} · " +
            (_table is { Rows.Count: > 0 } && _doc.DataSource is { } source ? $"{source.Describe()}, record {_record + 1:N0} of {_table.Rows.Count:N0} · " : "") +
            (_path ?? "not saved yet");
    }

    /// <summary>A length shown in the chosen unit, without the unit.</summary>
    private static string L(decimal mm) => Length.Format(mm, DesignerSettings.Unit, 2);

    /// <summary>Turns the unit into mm or inches, sets up the way it shows everything from now on, and keeps in mind. Nothing else changes.</summary>
    private void Unit_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Index 1 is inches; anything else is millimetres.
        DesignerSettings.Unit = UnitBox.SelectedIndex == 1 ? LengthUnit.Inch : LengthUnit.Millimetre;
        SyncUnitMenu();
        if (_doc is null)
        {
            return;
        }
        Render();
        _properties.Show(_doc, _surface.Selection);
        UpdateSelectionText();
        _surface.Focus();
    }

    /// <summary>The label's name - the file name when it's saved, its own name when it's not.</summary>
    private string DocumentTitle => _path is null ? _doc!.Name : FileTitle(_path);

    /// <summary>A label saved as <c>Invoice.label.json</c> is the label <c>Invoice</c>.</summary>
    private static string FileTitle(string path)
    {
        // Example: "Invoice.label.json" gives "Invoice", and "Box.json" gives "Box". The suffix
        // match ignores case.
        var name = Path.GetFileName(path);
        return name.EndsWith(".label.json", StringComparison.OrdinalIgnoreCase)
            ? name[..^".label.json".Length]
            : Path.GetFileNameWithoutExtension(name);
    }

    /// <summary>The window title, saying it's a test version until it expires when there is an expiry.</summary>
    private static string AppTitle
    {
        get
        {
            var test = App.TestBuild;
            return test is null
                ? "welvaria Designer"
                : $"welvaria Designer {BuildInfo.Version} (test version, expires {test.ExpiresUtc.ToLocalTime():d MMM yyyy})";
        }
    }

    /// <summary>Says what is selected - one object, or how many.</summary>
    private void UpdateSelectionText()
    {
        SelectionText.Text = _surface.Selection switch
        {
            [] => "",
            [var one] => $"{Describe(one)} · X {L(one.X)} Y {L(one.Y)} · {Length.FormatSize(one.WidthMm, one.HeightMm, DesignerSettings.Unit)} · {one.Rotation}°{(one.Locked ? " · locked" : "")}",
            var many => $"{many.Count} objects selected",
        };
    }

    /// <summary>A plain name for an object: kind and, when there is one, the name given to it.</summary>
    private static string Describe(LabelObject obj)
    {
        // Kinds not listed fall back to the type name.
        var kind = obj switch
        {
            TextObject => "Text",
            BarcodeObject barcode => SymbologyNames.DisplayName(barcode.Symbology),
            ImageObject => "Image",
            ShapeObject shape => shape.Kind.ToString(),
            LineObject => "Line",
            _ => obj.GetType().Name,
        };
        return string.IsNullOrEmpty(obj.Name) ? kind : $"{kind} '{obj.Name}'";
    }

    /// <summary>Applies the chosen zoom: a fixed percentage, or fitted to the available space.</summary>
    private void ApplyZoom()
    {
        if (_doc is null || ZoomBox.SelectedItem is not ZoomOption { } zoom)
        {
            return;
        }
        var factor = zoom.Factor ?? FitFactor();
        // The scale includes DipPerMm, so the surface works in millimetres. At 100% one millimetre
        // is about 3.78 DIP. A layout transform lets the scroll viewer see the scaled size.
        LabelHost.LayoutTransform = new ScaleTransform(factor * DipPerMm, factor * DipPerMm);
        // This is kept equal to the transform's scale.
        _surface.PixelsPerMm = factor * DipPerMm;
    }

    /// <summary>The zoom factor (1 = 96 DPI) at which the entire label fits in the scroll viewer.</summary>
    private double FitFactor()
    {
        // Example: a 100 × 50 mm label is about 378 × 189 DIP. A 900 × 600 viewer leaves 804 ×
        // 504, which gives factors of 2.13 and 2.67, so the fit is 2.13.
        var docWidth = (double)_doc!.Setup.WidthMm * DipPerMm;
        var docHeight = (double)_doc.Setup.HeightMm * DipPerMm;
        // The floor of 1 keeps the size positive when the viewer is smaller than the padding, as
        // it is before the first layout. The result is a tiny zoom, never zero or a negative one.
        var available = new Size(Math.Max(1, Scroller.ActualWidth - FitPadding * 2), Math.Max(1, Scroller.ActualHeight - FitPadding * 2));
        return Math.Min(available.Width / docWidth, available.Height / docHeight);
    }

    /// <summary>Writes the document back to its file; falls back to Save As when it has no file yet.</summary>
    private bool Save()
    {
        if (_doc is null || !CanDesign)
        {
            return false;
        }
        if (_path is null)
        {
            return SaveAs();
        }
        try
        {
            File.WriteAllText(_path, LabelSerializer.Serialize(_doc));
            // The label is marked saved only after the write succeeded.
            _history?.MarkSaved();
            Render();
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, error.Message, "Can't save label", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>Asks for a file name and saves the document there.</summary>
    private bool SaveAs()
    {
        if (_doc is null || !CanDesign)
        {
            return false;
        }
        SaveFileDialog dialog = new()
        {
            Title = "Save label design",
            Filter = FileFilter,
            FileName = _path is null ? _doc.Name + ".label.json" : Path.GetFileName(_path),
        };
        if (dialog.ShowDialog(this) != true)
        {
            return false;
        }
        _path = dialog.FileName;
        // Only the default name is replaced by the file's title. A name the person chose is kept.
        if (_doc.Name == "Untitled label")
        {
            _doc.Name = FileTitle(_path);
        }
        // _path is set by now, so Save writes directly and doesn't come back here.
        return Save();
    }

    /// <summary>True when it's fine to throw the current document away (saving it first if asked).</summary>
    private bool ConfirmDiscard()
    {
        // There is no prompt when nothing changed, or when the person couldn't save anyway.
        if (!Dirty || !CanDesign)
        {
            return true;
        }
        var answer = MessageBox.Show(this, "Save changes to this label?", "Unsaved changes", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Yes passes on Save's result, so a failed or cancelled save keeps the label open. Cancel,
        // or closing the box, keeps it as well.
        return answer switch
        {
            MessageBoxResult.Yes => Save(),
            MessageBoxResult.No => true,
            _ => false,
        };
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // Cancelling the event keeps the window open.
        if (!ConfirmDiscard())
        {
            e.Cancel = true;
        }
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        if (!CanDesign || !ConfirmDiscard())
        {
            return;
        }
        var dialog = new NewLabelWindow { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result is null)
        {
            return;
        }
        // A new label starts with no file, no data and its own undo history.
        _doc = dialog.Result;
        _path = null;
        _table = null;
        _dataError = null;
        BuildGridColumns();
        _history = new UndoHistory(_doc, limit: 200);
        Render();
        ApplyZoom();
        _surface.Focus();
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        if (!CanDesign || !ConfirmDiscard())
        {
            return;
        }
        OpenFileDialog dialog = new()
        {
            Title = "Import printer file",
            Filter = "Printer files (*.zpl;*.prn;*.txt;*.ezpl;*.epl;*.tspl;*.dpl;*.fmt;*.bch)|*.zpl;*.prn;*.txt;*.ezpl;*.epl;*.tspl;*.dpl;*.fmt;*.bch|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        string text;
        try
        {
            text = File.ReadAllText(dialog.FileName);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, error.Message, "Can't read file", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The detected language is passed to the import dialog along with the file.
        var window = new ImportWindow(dialog.FileName, Welvaria.Core.Import.PrinterLanguage.Detect(text)) { Owner = this };
        if (window.ShowDialog() != true)
        {
            return;
        }
        Welvaria.Core.Import.ImportResult result;
        try
        {
            // The label is named after the file without its extension, so "shelf.zpl" becomes
            // "shelf". Only format errors are caught here.
            result = Welvaria.Core.Import.PrinterLanguage.Import(text, window.Dpi, Path.GetFileNameWithoutExtension(dialog.FileName));
        }
        catch (FormatException error)
        {
            MessageBox.Show(this, error.Message, "Can't import", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _doc = result.Document;
        _path = null;
        _table = null;
        _dataError = null;
        BuildGridColumns();
        _history = new UndoHistory(_doc, limit: 200);
        Render();
        ApplyZoom();
        _surface.Focus();
        var summary = $"Imported {_doc.Objects.Count} object{(_doc.Objects.Count == 1 ? "" : "s")}" +
                      $"{(_doc.Fields.Count > 0 ? $" and {_doc.Fields.Count} data field{(_doc.Fields.Count == 1 ? "" : "s")}" : "")}.";
        MessageBox.Show(this,
            result.Notes.Count == 0 ? summary : summary + "\n\nNot imported:\n" + string.Join("\n", result.Notes.Select(n => "• " + n)),
            "Import finished", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Tool_Checked(object sender, RoutedEventArgs e)
    {
        // Select has no Tag, so it parses to no tool. Every other Tag must be a NewObjectKind
        // name.
        var tag = (sender as FrameworkElement)?.Tag as string;
        _surface.ActiveTool = Enum.TryParse<NewObjectKind>(tag, out var kind) ? kind : null;
        // Without a label, a picked tool springs back to Select.
        if (_doc is null && _surface.ActiveTool is not null)
        {
            SelectTool.IsChecked = true;
        }
        _surface.Focus();
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDiscard())
        {
            return;
        }
        OpenFileDialog dialog = new()
        {
            Title = "Open label design",
            Filter = FileFilter,
        };
        if (dialog.ShowDialog(this) == true)
        {
            LoadFile(dialog.FileName);
        }
    }

    private void Undo()
    {
        if (_history is not { CanUndo: true } || _surface.IsEditing || !CanDesign)
        {
            return;
        }
        _doc = _history.Undo();
        Render();
    }

    private void Redo()
    {
        if (_history is not { CanRedo: true } || _surface.IsEditing || !CanDesign)
        {
            return;
        }
        _doc = _history.Redo();
        Render();
    }

    private void Print_Click(object sender, RoutedEventArgs e) => Print();

    /// <summary>Checks the label and opens the print dialog for it (see <see cref="PrintWindow"/>).</summary>
    private void Print()
    {
        if (_doc is null || !Session.Can(UserRights.Print))
        {
            return;
        }
        // Only the label's own errors prompt here, not data issues. The default answer is No.
        var errors = LabelValidator.Validate(_doc).Where(i => i.Severity == IssueSeverity.Error).ToList();
        if (errors.Count > 0 && MessageBox.Show(this, $"The label has {errors.Count} error{(errors.Count == 1 ? "" : "s")} (see Issues). Print anyway?", "Print", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        // The table goes to printing only when the label has a data source.
        var dialog = new PrintWindow(_doc, _path, _doc.DataSource is null ? null : _table) { Owner = this };
        dialog.ShowDialog();
        _surface.Focus();
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void Cut_Click(object sender, RoutedEventArgs e) => Cut();

    private void Copy_Click(object sender, RoutedEventArgs e) => Copy();

    private void Paste_Click(object sender, RoutedEventArgs e) => Paste();

    private void Duplicate_Click(object sender, RoutedEventArgs e) => Duplicate();

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        _surface.DeleteSelection();
        _surface.Focus();
    }

    private void ZoomMenu_Click(object sender, RoutedEventArgs e)
    {
        // The Tag is the index into _zoomOptions, so it only reaches the first five entries.
        if ((sender as FrameworkElement)?.Tag is string tag && int.TryParse(tag, out var index))
        {
            ZoomBox.SelectedIndex = index;
        }
    }

    /// <summary>Chooses displaying the lengths in mm or in inches; picking either keeps it on every label from then on.</summary>
    private void UnitMenu_Click(object sender, RoutedEventArgs e)
    {
        // This sets the status bar box, which raises Unit_Changed.
        if ((sender as FrameworkElement)?.Tag is string tag && int.TryParse(tag, out var index))
        {
            UnitBox.SelectedIndex = index;
        }
        // This is done here too, because choosing the unit that is already selected raises no
        // SelectionChanged.
        SyncUnitMenu();
    }

    private void SyncUnitMenu()
    {
        MmMenu.IsChecked = UnitBox.SelectedIndex == 0;
        InchMenu.IsChecked = UnitBox.SelectedIndex == 1;
    }

    /// <summary>Insert menu: pick the named tool, the same as picking it from the tool box.</summary>
    private void InsertMenu_Click(object sender, RoutedEventArgs e)
    {
        var tag = (sender as FrameworkElement)?.Tag as string;
        // Insert menu Tags must match the toolbar's Tags. Checking the button raises Tool_Checked,
        // as a click would.
        var button = LogicalTreeHelper.GetChildren(ToolsBar).OfType<System.Windows.Controls.RadioButton>().FirstOrDefault(r => r.Tag as string == tag);
        if (button is not null)
        {
            button.IsChecked = true;
        }
    }

    /// <summary>Places a field that counts up by one for each print.</summary>
    private void InsertSerial_Click(object sender, RoutedEventArgs e) => InsertField(FieldSource.Serial);

    /// <summary>Places a field that asks for a value each time you print.</summary>
    private void InsertAsked_Click(object sender, RoutedEventArgs e) => InsertField(FieldSource.Prompt);

    /// <summary>Creates the field, asks for its settings, and puts it on the selected text or barcode or on a new text in the middle of the label.</summary>
    private void InsertField(FieldSource source)
    {
        if (_doc is null)
        {
            MessageBox.Show(this, "Open or create a label first.", "welvaria", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (_surface.IsEditing || !CanDesign)
        {
            return;
        }
        // The field is added first so the settings window can edit it, and removed again on cancel
        // so it leaves nothing behind.
        var field = LabelFields.Add(_doc, source);
        var settings = new FieldSettingsWindow(_doc, field) { Owner = this };
        if (settings.ShowDialog() != true)
        {
            _doc.Fields.Remove(field);
            return;
        }
        // An object that's already selected and prints text or an encoded code holds the field; otherwise it gets one of its own.
        LabelObject target;
        // Only a single selected text or barcode takes the field. Any other selection gets a new
        // text object.
        if (_surface.Selection is [{ } one] && one is TextObject or BarcodeObject)
        {
            target = one;
        }
        else
        {
            var (width, height) = ObjectFactory.DefaultSize(NewObjectKind.Text);
            // This centres the new text. A 100 × 50 label and a 40 × 10 object give (30, 20). The
            // floor of 0 keeps it on the paper when the label is smaller than the object.
            PointMm centre = new((double)Math.Max(0m, (_doc.Setup.WidthMm - width) / 2), (double)Math.Max(0m, (_doc.Setup.HeightMm - height) / 2));
            target = ObjectFactory.Create(NewObjectKind.Text, centre, centre, _doc);
            _doc.Objects.Add(target);
        }
        LabelFields.SetFieldName(target, field.Name);
        EditApplied();
        _surface.Select([target]);
    }

    /// <summary>Places a picture the person picks, and selects it.</summary>
    private void InsertImage_Click(object sender, RoutedEventArgs e)
    {
        if (_doc is null || _surface.IsEditing)
        {
            return;
        }
        // Choose returns null when the person cancels.
        if (ImagePicker.Choose(this, _doc) is not (var data, var dpi))
        {
            return;
        }
        var picture = ImagePicker.Create(_doc, data, dpi);
        _doc.Objects.Add(picture);
        EditApplied();
        _surface.Select([picture]);
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        // The built line is left out when there is no build time.
        var built = BuildInfo.BuiltUtc is { } utc ? $"\nBuilt {utc.ToLocalTime():d MMM yyyy}" : "";
        var test = App.TestBuild;
        var trial = test is null ? "" : $"\nTest version: works until {test.ExpiresUtc.ToLocalTime():d MMM yyyy} ({test.DaysLeft} days left).";
        MessageBox.Show(this,
            $"welvaria Designer {BuildInfo.Version}{built}{trial}\n\nLabel design and printing.\n© Example Label Software · https://labels.example" +
            $"\n\nDistributed by {BuildInfo.Distributor} · {BuildInfo.DistributorUrl}\nCustomer care: {BuildInfo.SupportEmail}",
            "About welvaria Designer", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Undo_Click(object sender, RoutedEventArgs e) => Undo();

    private void Redo_Click(object sender, RoutedEventArgs e) => Redo();

    private void Save_Click(object sender, RoutedEventArgs e) => Save();

    private void SaveAs_Click(object sender, RoutedEventArgs e) => SaveAs();

    private void Reload_Click(object sender, RoutedEventArgs e)
    {
        // Reload needs a saved file and discards changes only after confirmation.
        if (_path is not null && ConfirmDiscard())
        {
            LoadFile(_path);
        }
    }

    private void Zoom_Changed(object? sender, SelectionChangedEventArgs e) => ApplyZoom();

    private void Issue_Selected(object sender, SelectionChangedEventArgs e)
    {
        // Issues without an element, such as data problems, select nothing.
        if (_doc is null || IssuesList.SelectedItem is not IssueRow { ElementId: { } id })
        {
            return;
        }
        if (_doc.Objects.FirstOrDefault(o => o.Id == id) is { } obj)
        {
            _surface.Select([obj]);
        }
    }

    /// <summary>The wheel zooms with the pointer as the anchor; shift+wheel scrolls sideways, ctrl+wheel is left alone.</summary>
    private void Scroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Shift+wheel scrolls sideways by the raw delta, 120 DIP per notch.
        if (_doc is not null && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            Scroller.ScrollToHorizontalOffset(Scroller.HorizontalOffset - e.Delta);
            e.Handled = true;
            return;
        }
        // Ctrl+wheel is left unhandled so it goes on to other handlers.
        if (_doc is null || Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            return;
        }
        e.Handled = true;

        // Paper position under the pointer must stay put, so scroll after the zoom.
        var current = (ZoomBox.SelectedItem as ZoomOption)?.Factor ?? FitFactor();
        // Each wheel notch (a delta of 120) multiplies the zoom by 1.15, kept between 10% and
        // 800%. From 100%, one notch up gives 115%, two give about 132%, and one down gives about
        // 87%.
        var factor = Math.Clamp(current * Math.Pow(WheelStep, e.Delta / 120.0), MinZoom, MaxZoom);
        // At a limit the clamp returns the same factor, so nothing changes and nothing scrolls.
        if (Math.Abs(factor - current) < 1e-6)
        {
            return;
        }

        // The paper point under the pointer is taken at the old zoom, before anything changes.
        var pointer = e.GetPosition(Scroller);
        var contentPoint = Scroller.TranslatePoint(pointer, LabelHost);
        var dip = current * DipPerMm;
        var paperPoint = new Point(contentPoint.X / dip, contentPoint.Y / dip);

        // Reuse an existing item for exact percent values so the box doesn't grow duplicates.
        var option = _zoomOptions.FirstOrDefault(o => o.Factor is { } f && Math.Abs(f - factor) < 0.005)
            ?? new ZoomOption($"{factor * 100:0}%", factor);
        if (!_zoomOptions.Contains(option))
        {
            // Only one wheel-made percentage is kept: the previous one is dropped first. Fit is
            // never removed, because its label has no '%', and the presets are never removed
            // because they are listed in Presets.
            if (_zoomOptions.FirstOrDefault(o => o.Label.EndsWith('%') && !Presets.Contains(o.Label)) is { } stale)
            {
                _zoomOptions.Remove(stale);
            }
            _zoomOptions.Add(option);
        }
        // Setting the item raises Zoom_Changed, which applies the new factor.
        ZoomBox.SelectedItem = option;

        // UpdateLayout forces the new transform and scroll extent into effect now, so the
        // translation below reads the zoomed layout and not the old one.
        Scroller.UpdateLayout();
        // This is where the same paper point now sits in the viewer. The difference from the
        // pointer is how far the view has to scroll to keep that point under it.
        var newContentPoint = LabelHost.TranslatePoint(new Point(paperPoint.X * factor * DipPerMm, paperPoint.Y * factor * DipPerMm), Scroller);
        Scroller.ScrollToHorizontalOffset(Scroller.HorizontalOffset + newContentPoint.X - pointer.X);
        Scroller.ScrollToVerticalOffset(Scroller.VerticalOffset + newContentPoint.Y - pointer.Y);
    }

    /// <summary>Keeps the "Fit" zoom tracking the viewport when the window is resized.</summary>
    private void Scroller_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Fit is recognised by reference, so it must be the same instance that sits in
        // _zoomOptions.
        if (ReferenceEquals(ZoomBox.SelectedItem, Fit))
        {
            // This is deferred to Loaded priority so ApplyZoom reads the viewer's size after the
            // resize has been laid out.
            Dispatcher.BeginInvoke(new Action(ApplyZoom), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>Clicking empty grey space around the label deselects.</summary>
    private void Scroller_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks on the label itself are the surface's to handle.
        if (_surface.IsMouseOver)
        {
            return;
        }
        var hit = e.OriginalSource as DependencyObject;
        // Walking up from the click means a click anywhere inside a scroll bar doesn't deselect.
        // Content elements that aren't Visuals are walked through the logical tree.
        while (hit is not null)
        {
            if (hit is System.Windows.Controls.Primitives.ScrollBar)
            {
                return;
            }
            hit = hit is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(hit) : LogicalTreeHelper.GetParent(hit);
        }
        _surface.ClearSelection();
        _surface.Focus();
    }

    /// <summary>
    /// These fire when the key reaches the window unhandled.
    /// </summary>
    private void Bind(Key key, ModifierKeys modifiers, Action action) =>
        InputBindings.Add(new KeyBinding(new RelayCommand(action), key, modifiers));

    private sealed class RelayCommand(Action execute) : ICommand
    {
        /// <summary>
        /// CanExecute is always true, so there is never a change to announce. Each action does its
        /// own checks.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => execute();
    }
}
