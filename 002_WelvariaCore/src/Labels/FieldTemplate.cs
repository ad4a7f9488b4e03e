using System.Text;

namespace Welvaria.Core.Labels;

/// <summary>
/// A text with <c>{Field}</c> placeholders; <c>{{</c> and <c>}}</c> stand for literal braces.
/// </summary>
public static class FieldTemplate
{
    /// <summary>The text with each placeholder replaced; where <paramref name="valueOf"/> gives
    /// null, the placeholder stays as written.</summary>
    public static string Fill(string template, Func<string, string?> valueOf)
    {
        var text = new StringBuilder();
        Walk(template, literal => text.Append(literal),
            name => text.Append(valueOf(name) ?? Placeholder(name)));
        return text.ToString();
    }

    /// <summary>The field names the text's placeholders name, in order.</summary>
    public static IEnumerable<string> Names(string template)
    {
        var names = new List<string>();
        Walk(template, _ => { }, names.Add);
        return names;
    }

    /// <summary>The placeholder that prints a field.</summary>
    public static string Placeholder(string fieldName) => "{" + fieldName + "}";

    private static void Walk(string template, Action<string> literal, Action<string> placeholder)
    {
        for (var i = 0; i < template.Length; i++)
        {
            var c = template[i];
            if ((c == '{' || c == '}') && i + 1 < template.Length && template[i + 1] == c)
            {
                literal(c.ToString());
                i++;
            }
            else if (c == '{' && template.IndexOf('}', i + 1) is var end and > 0
                     && template.IndexOf('{', i + 1, end - i - 1) < 0)
            {
                placeholder(template[(i + 1)..end]);
                i = end;
            }
            else literal(c.ToString());
        }
    }
}
