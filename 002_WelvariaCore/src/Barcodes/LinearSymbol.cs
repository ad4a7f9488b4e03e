namespace Welvaria.Core.Barcodes;

/// <summary>A linear symbol: a sequence of modules (true for a bar), a human-readable text and the guard module positions.</summary>
public sealed record LinearSymbol(
    IReadOnlyList<bool> Modules,
    string HumanReadable,
    string Data,
    IReadOnlyList<(int Start, int Length)> GuardModules,
    IReadOnlyList<TextSegment>? TextSegments = null) : IEncodedSymbol
{
    /// <summary>
    /// One module per list entry; the default text segment spans 0 to ModuleCount.
    /// </summary>
    public int ModuleCount => Modules.Count;

    /// <summary>
    /// A linear symbol's columns are its modules, so this equals ModuleCount.
    /// </summary>
    int IEncodedSymbol.Columns => Modules.Count;

    /// <summary>
    /// Linear symbols have no rows; the interface reserves null for them.
    /// </summary>
    int? IEncodedSymbol.Rows => null;

    /// <summary>The text to draw: the given segments, or else the human-readable text across the whole symbol.</summary>
    public IReadOnlyList<TextSegment> Segments => TextSegments ?? [new TextSegment(HumanReadable, 0, ModuleCount)];
}
