using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Welvaria.Core.Labels;

namespace Welvaria.Designer;

/// <summary>
/// The editors for the values a label asks when it is printed: one row per prompted field, in the
/// panel given, each starting from the answer remembered last time or the field's default.
/// </summary>
public sealed class PromptInputs
{
    private readonly LabelDocument _doc;
    private readonly List<(DataField Field, Func<string> Value)> _inputs = [];

    /// <param name="row">Makes a form row of a question and its editor (PrintWindow.Row).</param>
    public PromptInputs(LabelDocument doc, IReadOnlyList<DataField> fields, Panel host,
        Func<string, UIElement, UIElement> row)
    {
        _doc = doc;
        foreach (var field in fields)
        {
            var prompt = field.Prompt ?? new PromptSettings();
            // The remembered answer wins over the default; a field that doesn't remember starts
            // from its default every time.
            var start = (prompt.RememberLast ? DesignerSettings.LastPrompt(doc.Id, field.Name) : null)
                        ?? prompt.Default ?? "";
            var (editor, value) = Editor(field, prompt, start);
            _inputs.Add((field, value));
            host.Children.Add(row(PromptRules.Question(field), editor));
        }
    }

    /// <summary>A choice list, a date picker or a text box, and how to read what it holds.</summary>
    private static (UIElement Editor, Func<string> Value) Editor(DataField field, PromptSettings prompt, string start)
    {
        if (prompt.Choices is { Count: > 0 } choices)
        {
            // A start that isn't one of the choices leaves nothing chosen, which reads as blank.
            var list = new ComboBox { ItemsSource = choices, SelectedIndex = choices.IndexOf(start) };
            return (list, () => list.SelectedItem as string ?? "");
        }
        if (prompt.Format == PromptFormat.Date)
        {
            // The picker shows the date in this computer's style; the value is written in the
            // field's own DateFormat.
            var picker = new DatePicker();
            if (DateTime.TryParseExact(start, prompt.DateFormat, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var date))
                picker.SelectedDate = date;
            return (picker, () => picker.SelectedDate is { } chosen ? PromptRules.FormatDate(field, chosen) : "");
        }
        var box = new TextBox { Text = start };
        return (box, () => box.Text);
    }

    /// <summary>
    /// The answers by field name, or null with the first answer that won't do in
    /// <paramref name="problem"/>.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Read(out string? problem)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (field, value) in _inputs)
        {
            var text = value();
            problem = PromptRules.Check(field, text);
            if (problem is not null) return null;
            values[field.Name] = text;
        }
        problem = null;
        return values;
    }

    /// <summary>Keeps the answers of the fields that remember theirs, for the next print of this label.</summary>
    public void Remember(IReadOnlyDictionary<string, string> values)
    {
        var kept = _inputs
            .Where(i => i.Field.Prompt?.RememberLast == true && values.ContainsKey(i.Field.Name))
            .ToDictionary(i => i.Field.Name, i => values[i.Field.Name], StringComparer.OrdinalIgnoreCase);
        if (kept.Count > 0) DesignerSettings.RememberPrompts(_doc.Id, kept);
    }
}
