namespace Welvaria.Core.Printing;

/// <summary>
/// Line breaking and line widths for text in a printer's own font, where the printer can't be
/// asked how wide a text is. Widths follow a plain sans-serif font: a character's width is a share
/// of the cell height, narrow for "il.,", wide for "MW", digits and most small letters in between.
/// </summary>
public static class TextLayout
{
    /// <summary>
    /// The text broken into lines at spaces so each line fits <paramref name="boxWidthDots"/>; a
    /// line break in the text always starts a new line, and a word wider than the box stands alone
    /// on its line.
    /// </summary>
    public static List<string> Wrap(string text, int cellDots, int boxWidthDots)
    {
        var lines = new List<string>();
        foreach (var paragraph in text.ReplaceLineEndings("\n").Split('\n'))
        {
            var line = "";
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var longer = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && Width(longer, cellDots) > boxWidthDots)
                {
                    lines.Add(line);
                    longer = word;
                }
                line = longer;
            }
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>The width in dots of one line in a font whose cells are <paramref name="cellDots"/> high.</summary>
    public static double Width(string line, int cellDots) => line.Sum(Share) * cellDots;

    /// <summary>A character's width as a share of the cell height.</summary>
    private static double Share(char c) => c switch
    {
        'i' or 'j' or 'l' or '.' or ',' or ':' or ';' or '\'' or '!' or '|' => 0.25,
        ' ' or 'f' or 't' or 'r' or 'I' or '(' or ')' or '[' or ']' or '-' => 0.33,
        'm' or 'w' or 'M' or 'W' or '@' or '%' => 0.85,
        >= 'A' and <= 'Z' => 0.67,
        _ => 0.55,
    };
}
