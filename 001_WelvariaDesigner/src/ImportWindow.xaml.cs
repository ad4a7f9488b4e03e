/*
 * Asks how to import a printer-language file. It shows the file name and the detected language,
 * and offers the supported densities with 203 selected at first. The Import button is enabled only
 * for a language that can be imported. The caller reads Dpi after ShowDialog returns true.
 */
using System.IO;
using System.Windows;
using Welvaria.Core.Import;
using Welvaria.Core.Labels;

namespace Welvaria.Designer;

/// <summary>Import options: the assumed dots per inch (the file doesn't record its density) for a printer language file.</summary>
public partial class ImportWindow : Window {
    public ImportWindow(string path, PrinterLanguageKind language) {
        InitializeComponent();
        FileText.Text = Path.GetFileName(path);
        LanguageText.Text = Welvaria.Core.Import.PrinterLanguage.CanImport(language)
            ? $"Detected {Welvaria.Core.Import.PrinterLanguage.DisplayName(language)}."
            : $"Detected {Welvaria.Core.Import.PrinterLanguage.DisplayName(language)}. It can't be imported; supported: ZPL (Zebra), EPL2 (Eltron), TSPL (TSC), EZPL (Godex), DPL (Honeywell/Datamax) and MPCL (Monarch/Paxar).";
        DpiBox.ItemsSource = LabelValidator.SupportedDpi;
        DpiBox.SelectedItem = 203;
        // With an unsupported language the dialog can only be cancelled, since this is its only
        // accept button.
        ImportButton.IsEnabled = Welvaria.Core.Import.PrinterLanguage.CanImport(language);
    }

    /// <summary>The chosen printer density.</summary>
    public int Dpi => (int)DpiBox.SelectedItem;

    /// <summary>
    /// Setting DialogResult closes the window and makes ShowDialog return true.
    /// </summary>
    void Import_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
