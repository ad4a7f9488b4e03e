using System.Globalization;

namespace Welvaria.Core.Labels;

/// <summary>
/// What a prompted field asks, and which prompted fields a template has.
/// </summary>
public static class PromptRules
{
    /// <summary>The question put to whoever prints (falls back to the field's name).</summary>
    public static string Question(DataField field)
    {
        // A blank or whitespace-only question falls back to the field's name, which is not
        // trimmed.
        if (!string.IsNullOrWhiteSpace(field.Prompt?.Question))
            return field.Prompt!.Question!.Trim();

        return field.Name;
    }

    /// <summary>The prompted fields the document asks, once before the batch or again for each label.</summary>
    public static IReadOnlyList<DataField> Asked(LabelDocument doc, bool eachLabel) =>
        doc.Fields
           .Where(f => f.Source == FieldSource.Prompt &&
                       (f.Prompt?.AskEachLabel ?? false) == eachLabel)
           .ToList();

    /// <summary>
    /// Why a value wouldn't do for a field, or null when it would.
    /// </summary>
    public static string? Check(DataField field, string value)
    {
        var prompt = field.Prompt ?? new PromptSettings();
        var question = Question(field);

        // Only a truly empty value counts as blank, so spaces go on to the later checks. An
        // optional blank passes before any other rule.
        if (value.Length == 0)
            return prompt.Required ? $"Enter {question}." : null;

        if (prompt.MaxLength is { } maxLength && value.Length > maxLength)
            return $"{question} can be at most {maxLength} character{(maxLength == 1 ? "" : "s")} ({value.Length} entered).";

        // An empty list allows any value. Otherwise the match is case-sensitive.
        if (prompt.Choices is { Count: > 0 } choices && !choices.Contains(value, StringComparer.Ordinal))
            return $"Choose {question} from the list.";

        switch (prompt.Format)
        {
            case PromptFormat.Number:
                // A number written in either culture is accepted, such as "1.234,5" under a
                // comma-decimal culture.
                if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out _) &&
                    !decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out _))
                    return $"{question} must be a number.";
                break;

            case PromptFormat.Date:
                // The whole value must match the pattern exactly, with no extra text.
                if (!DateTime.TryParseExact(value, prompt.DateFormat, CultureInfo.InvariantCulture,
                                            DateTimeStyles.None, out _))
                    return $"{question} must be a date written {prompt.DateFormat}.";
                break;
        }

        return null;
    }

    /// <summary>The text a date takes for the prompt, in the format the field asks for.</summary>
    public static string FormatDate(DataField field, DateTime date) =>
        date.ToString(field.Prompt?.DateFormat ?? "dd/MM/yyyy", CultureInfo.InvariantCulture);
}
