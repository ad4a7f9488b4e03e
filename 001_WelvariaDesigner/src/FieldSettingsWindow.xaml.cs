/*
 * Edits one DataField's settings in place: the prompt asked for while printing, or the serial
 * number given to each label. The constructor fills both the prompt and serial controls from the
 * field, or from defaults when it has none, but shows only the panel that matches the field's
 * Source. Ok_Click checks the visible panel and writes only that part back to the field. On an
 * error it shows ErrorText and keeps the window open. The serial counter itself lives in
 * Session.Serials. ShowNext reads it and Reset_Click overwrites it at once, without waiting for
 * OK, and logs the change.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using Welvaria.Core.Labels;
using Welvaria.Core.Local;

namespace Welvaria.Designer;

/// <summary>One field's prompt (asked when printing) or serial (assigned to each label) settings.</summary>
public partial class FieldSettingsWindow : Window {
    /// <summary>The date formats offered for a date prompt. Any other valid format typed by hand is kept as it is.</summary>
    static readonly string[] DateFormats = ["dd/MM/yyyy", "dd-MM-yyyy", "dd.MM.yyyy", "MM/yyyy", "MMM yyyy", "dd MMM yyyy", "yyyy-MM-dd", "MM/dd/yyyy", "yyMMdd"];

    /// <summary>
    /// Used only to find this field's serial counter and to name the label in the log.
    /// </summary>
    readonly LabelDocument _doc;
    /// <summary>
    /// Ok_Click replaces this field's Prompt or Serial property directly, so changes persist even
    /// though the window returns only a DialogResult.
    /// </summary>
    readonly DataField _field;

    /// <summary>A field's prompt (when its data is asked for while printing) or its serial numbers (assigned to each label).</summary>
    public FieldSettingsWindow(LabelDocument doc, DataField field) {
        InitializeComponent();
        _doc = doc;
        _field = field;
        Title = $"Field '{field.Name}': {(field.Source == FieldSource.Serial ? "serial number" : "asked when printing")}";
        // A Source other than Prompt or Serial collapses both panels, yet Ok_Click still treats it
        // as a prompt.
        PromptPanel.Visibility = field.Source == FieldSource.Prompt ? Visibility.Visible : Visibility.Collapsed;
        SerialPanel.Visibility = field.Source == FieldSource.Serial ? Visibility.Visible : Visibility.Collapsed;

        // Falling back to defaults means the boxes start with default values instead of blanks for
        // a field that has never been set up.
        var prompt = field.Prompt ?? new PromptSettings();
        QuestionBox.Text = prompt.Question ?? "";
        FormatBox.ItemsSource = new[] { "Text", "Number", "Date (picked from a calendar)" };
        // The list order must follow PromptFormat (Text, Number, Date), because the selected index
        // is cast to and from that enum here, in Format_Changed and in Ok_Click.
        FormatBox.SelectedIndex = (int)prompt.Format;
        DateFormatBox.ItemsSource = DateFormats;
        DateFormatBox.Text = prompt.DateFormat;
        DefaultBox.Text = prompt.Default ?? "";
        // No limit shows as an empty box, and Ok_Click reads an empty box back as null.
        MaxLengthBox.Text = prompt.MaxLength?.ToString(CultureInfo.InvariantCulture) ?? "";
        // Choices are shown one per line; Ok_Click splits on '\n' and trims, which also removes
        // the '\r'.
        ChoicesBox.Text = string.Join("\r\n", prompt.Choices ?? new List<string>());
        RequiredBox.IsChecked = prompt.Required;
        RememberBox.IsChecked = prompt.RememberLast;
        (prompt.AskEachLabel ? EachBox : OnceBox).IsChecked = true;

        var serial = field.Serial ?? new SerialSettings();
        StartBox.Text = serial.Start.ToString(CultureInfo.InvariantCulture);
        StepBox.Text = serial.Step.ToString(CultureInfo.InvariantCulture);
        DigitsBox.Text = serial.Digits.ToString(CultureInfo.InvariantCulture);
        PrefixBox.Text = serial.Prefix;
        SuffixBox.Text = serial.Suffix;
        RepeatBox.Text = serial.RepeatEach.ToString(CultureInfo.InvariantCulture);
        ResetButton.IsEnabled = Session.Can(UserRights.ResetSerials);
        if (!ResetButton.IsEnabled) ResetButton.ToolTip = "Your user may not change serial numbers.";
        ShowNext();
        // Called directly so the date format row matches the starting selection; the null
        // arguments are never read.
        Format_Changed(this, null!);
    }

    /// <summary>Shows what the next printed label gets.</summary>
    void ShowNext() {
        if (_field.Source != FieldSource.Serial) return;
        // The counter is formatted with the field's saved serial settings, not with any unsaved
        // edits in the textboxes.
        try { NextBox.Text = (_field.Serial ?? new SerialSettings()).Format(Session.Serials.Next(_doc, _field)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { NextBox.Text = "(can't be read)"; NextBox.ToolTip = ex.Message; }
    }

    void Format_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
        bool isDate = FormatBox.SelectedIndex == (int)PromptFormat.Date;
        DateFormatLabel.Visibility = DateFormatBox.Visibility = isDate ? Visibility.Visible : Visibility.Collapsed;
    }

    void Serial_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) {
        // This handler can run while SerialPreview is still null, and returning here avoids that.
        if (SerialPreview is null) return;
        // Lists the first four labels, using integer division by RepeatEach: with Start 5, Step 2
        // and RepeatEach 2, i/2 gives 0, 0, 1, 1, so labels get 5, 5, 7, 7. Any invalid box
        // empties the preview.
        SerialPreview.Text = ReadSerial(out var serial) is null
            ? "Labels get " + string.Join(", ", Enumerable.Range(0, 4).Select(i => serial.Format(serial.Start + serial.Step * (i / serial.RepeatEach)))) + ", …"
            : "";
    }

    /// <summary>Reads the serial settings from their textboxes into <paramref name="serial"/>, or the error as the return value.</summary>
    string? ReadSerial(out SerialSettings serial) {
        // Prefix and suffix are kept untrimmed. When an error is returned, the numbers in serial
        // are defaults, and callers must not use it.
        serial = new SerialSettings { Prefix = PrefixBox.Text, Suffix = SuffixBox.Text };
        // With the invariant culture, signs and surrounding spaces parse but thousands separators
        // do not, so "1,000" is rejected.
        if (!long.TryParse(StartBox.Text.Trim(), CultureInfo.InvariantCulture, out long start)) return "Start at must be a whole number.";
        // A step of 0 would print the same number on every label; a negative step counts down.
        if (!long.TryParse(StepBox.Text.Trim(), CultureInfo.InvariantCulture, out long step) || step == 0) return "Count by must be a whole number other than 0.";
        if (!int.TryParse(DigitsBox.Text.Trim(), CultureInfo.InvariantCulture, out int digits) || digits is < 1 or > 18) return "Digits must be from 1 to 18.";
        // The lower bound of 1 also keeps the preview's division by RepeatEach from dividing by
        // zero.
        if (!int.TryParse(RepeatBox.Text.Trim(), CultureInfo.InvariantCulture, out int repeat) || repeat is < 1 or > 9999) return "Same number on must be from 1 to 9999 labels.";
        // The numbers are copied only after all four checks pass.
        serial.Start = start; serial.Step = step; serial.Digits = digits; serial.RepeatEach = repeat;
        return null;
    }

    /// <summary>Sets the next number printed. Needs the "Serial numbers" right.</summary>
    void Reset_Click(object sender, RoutedEventArgs e) {
        // Only used to format the logged value, with the saved prefix, suffix and digits.
        var serial = _field.Serial ?? new SerialSettings();
        // A counter file that can't be read can't be changed either, so the message shows at once.
        long next;
        try { next = Session.Serials.Next(_doc, _field); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { MessageBox.Show(this, ex.Message, "Can't change the serial number", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // The small dialog is built in code and starts with the current next number.
        var ask = new System.Windows.Controls.TextBox { Text = next.ToString(CultureInfo.InvariantCulture), Width = 120, Margin = new Thickness(0, 6, 0, 10) };
        var ok = new System.Windows.Controls.Button { Content = "Set", Width = 80, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "The next label prints this number (digits only; prefix, suffix and leading zeros are added):", TextWrapping = TextWrapping.Wrap, MaxWidth = 300 });
        panel.Children.Add(ask);
        var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        row.Children.Add(ok);
        row.Children.Add(new System.Windows.Controls.Button { Content = "Cancel", Width = 80, IsCancel = true });
        panel.Children.Add(row);
        var dialog = new Window { Title = "Next serial number", Content = panel, Owner = this, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
        // The dialog only closes as accepted with a whole number, so the two parses below
        // cannot fail.
        ok.Click += (_, _) => { if (long.TryParse(ask.Text.Trim(), CultureInfo.InvariantCulture, out _)) dialog.DialogResult = true; else ask.Focus(); };
        // Selecting the text lets the user type over the old number at once.
        dialog.Loaded += (_, _) => { ask.Focus(); ask.SelectAll(); };
        // Cancel or closing the dialog leaves the counter untouched.
        if (dialog.ShowDialog() != true) return;
        try {
            Session.Serials.Set(_doc, _field, long.Parse(ask.Text.Trim(), CultureInfo.InvariantCulture));
            // The log entry is written only after Set succeeds, and records the formatted number.
            Session.Log.Add(new PrintLogEntry(DateTime.UtcNow, Session.UserName, _doc.Name, null, "-", "-", 0, null, $"{_field.Name} next = {serial.Format(long.Parse(ask.Text.Trim(), CultureInfo.InvariantCulture))}", "Serial number changed"));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { MessageBox.Show(this, ex.Message, "Can't change the serial number", MessageBoxButton.OK, MessageBoxImage.Warning); }
        // Refreshes the shown next number whether or not the change worked.
        ShowNext();
    }

    void Ok_Click(object sender, RoutedEventArgs e) {
        string? error = null;
        if (_field.Source == FieldSource.Serial) {
            error = ReadSerial(out var serial);
            // An invalid entry leaves the field's existing Serial unchanged.
            if (error is null) _field.Serial = serial;
        } else {
            int? maxLength = null;
            string length = MaxLengthBox.Text.Trim();
            // An empty box means no length limit.
            if (length.Length > 0) {
                if (int.TryParse(length, CultureInfo.InvariantCulture, out int n) && n is >= 1 and <= 1000) maxLength = n;
                else error = "Longest must be a number of characters from 1 to 1000, or empty.";
            }
            // SelectedIndex is -1 when nothing is selected, and Math.Max turns that into index 0
            // (Text).
            var format = (PromptFormat)Math.Max(0, FormatBox.SelectedIndex);
            string dateFormat = DateFormatBox.Text.Trim();
            // Only the first error found is shown, so a bad length hides a bad date format.
            if (format == PromptFormat.Date && !ValidDateFormat(dateFormat) && error is null) error = "The date format isn't valid; pick one from the list.";
            // Splits the text into lines, trims them, drops blank lines and removes duplicates,
            // keeping first occurrences: "A\r\n\r\nB\r\nA" gives A, B.
            var choices = ChoicesBox.Text.Split('\n').Select(c => c.Trim()).Where(c => c.Length > 0).Distinct().ToList();
            // Building the settings only when there are no errors leaves the old Prompt in place
            // if OK fails. For non-date formats the earlier date format is kept, or "dd/MM/yyyy"
            // if there was none.
            if (error is null)
                _field.Prompt = new PromptSettings {
                    Question = QuestionBox.Text.Trim() is { Length: > 0 } q ? q : null,
                    Format = format,
                    DateFormat = format == PromptFormat.Date ? dateFormat : _field.Prompt?.DateFormat ?? "dd/MM/yyyy",
                    Default = DefaultBox.Text.Length > 0 ? DefaultBox.Text : null, MaxLength = maxLength,
                    Choices = choices.Count > 0 ? choices : null,
                    Required = RequiredBox.IsChecked == true, RememberLast = RememberBox.IsChecked == true, AskEachLabel = EachBox.IsChecked == true,
                };
        }
        // The window stays open so the user can correct the entry.
        if (error is not null) { ErrorText.Text = error; ErrorText.Visibility = Visibility.Visible; return; }
        DialogResult = true;
    }

    /// <summary>Whether <paramref name="format"/> formats a date that reading back with the same format accepts.</summary>
    static bool ValidDateFormat(string format) {
        // An empty format is rejected here, because ToString would treat it as the default format
        // rather than fail.
        if (format.Length == 0) return false;
        try {
            // Round-trips a fixed date: "dd/MM/yyyy" gives "09/03/2027", which parses back
            // exactly, so it passes. A format string that ToString cannot use throws
            // FormatException, which returns false.
            var sample = new DateTime(2027, 3, 9);
            return DateTime.TryParseExact(sample.ToString(format, CultureInfo.InvariantCulture), format, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
        } catch (FormatException) { return false; }
    }
}
