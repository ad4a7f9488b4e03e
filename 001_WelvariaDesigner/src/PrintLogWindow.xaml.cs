/*
 * Shows the print log read once when the window opens, narrows it to entries whose text fields
 * contain the search text, and lists them in the grid with a count line. Export writes that same
 * filtered set to a CSV file.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Welvaria.Core.Local;
using Microsoft.Win32;

namespace Welvaria.Designer;

/// <summary>Everything the printers driven from this computer have printed.</summary>
public partial class PrintLogWindow : Window
{
	private readonly IReadOnlyList<PrintLogEntry> _entries;

	public PrintLogWindow()
	{
		InitializeComponent();
		try
		{
			// The log is read only here; each later search filters this in-memory list.
			_entries = Session.Log.Read();
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			// On a read failure the list stays empty, and the error stays in CountText because the
			// count line is only rewritten when there are entries or the text is empty.
			_entries = Array.Empty<PrintLogEntry>();
			CountText.Text = "The print log can't be read: " + exception.Message;
		}
		// Fills the grid and count before any typing; the handler uses neither argument.
		Search_Changed(this, null);
	}

	/// <summary>Only the prints that match what's typed.</summary>
	private IEnumerable<PrintLogEntry> Shown()
	{
		var search = SearchBox.Text.Trim();
		return search.Length == 0
			? _entries
			// Anywhere in the line: the printer, what was printed or what happened to it.
			: _entries.Where(entry => new[] { entry.User, entry.Label, entry.Printer, entry.Serials, entry.Data, entry.Result }
				.Any(value => value?.Contains(search, StringComparison.CurrentCultureIgnoreCase) ?? false));
	}

	private void Search_Changed(object sender, TextChangedEventArgs e)
	{
		var shown = Shown().ToList();
		Grid.ItemsSource = shown.Select(entry => new Row(entry)).ToList();
		// For example, two matching prints of 3 and 1 labels give "2 prints, 4 labels".
		if (_entries.Count > 0 || CountText.Text.Length == 0)
			CountText.Text = $"{shown.Count:N0} print{(shown.Count == 1 ? "" : "s")}, {shown.Sum(s => s.Labels):N0} labels";
	}

	private void Export_Click(object sender, RoutedEventArgs e)
	{
		var dialog = new SaveFileDialog
		{
			Title = "Export print log",
			Filter = "CSV for Excel (*.csv)|*.csv",
			FileName = $"welvaria print log {DateTime.Now:yyyy-MM-dd}.csv"
		};
		if (dialog.ShowDialog(this) != true) return;
		// Only the entries the current search shows are exported; the UTF-8 byte order mark lets
		// Excel read non-ASCII text.
		try { File.WriteAllText(dialog.FileName, PrintLog.ToCsv(Shown()), new System.Text.UTF8Encoding(true)); }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			MessageBox.Show(this, exception.Message, "Can't export", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	/// <summary>What the grid shows: the stored values, in words.</summary>
	private sealed record Row(PrintLogEntry Entry)
	{
		/// <summary>
		/// Stored in UTC, shown in this computer's local time.
		/// </summary>
		public string Time => Entry.TimeUtc.ToLocalTime().ToString("dd MMM yyyy HH:mm:ss");
		public string User => Entry.User;
		public string Label => Entry.Label;
		public string Printer => Entry.Printer + " (" + Entry.Language + ")";
		public int Labels => Entry.Labels;
		public string Serials => Entry.Serials;
		public string Data => Entry.Data;
		public string Result => Entry.Result;
	}
}
