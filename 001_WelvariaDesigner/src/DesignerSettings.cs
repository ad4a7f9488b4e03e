using System.Globalization;
using System.IO;
using System.Text.Json;
using Welvaria.Core.Editing;

namespace Welvaria.Designer;

/// <summary>What the designer remembers about this user between runs.</summary>
public static class DesignerSettings
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "welvaria", "designer.json");

    /// <summary>
    /// Every member defaults to null, so a file written with fewer members still reads. Null means
    /// not set.
    /// </summary>
    private sealed record Stored(
        LengthUnit? Unit = null,
        DateTime? LastSeenUtc = null,
        string LastUser = null,
        Dictionary<string, string> LastPrompts = null);

    private static Stored _stored;
    /// <summary>
    /// Read once per run. A missing or unreadable file gives defaults and is not read again.
    /// </summary>
    private static Stored Current => _stored ??= Load() ?? new Stored();

    public static LengthUnit Unit
    {
        // An unset unit follows the region's metric setting and is not saved until the user picks
        // one.
        get => Current.Unit ?? Length.ForRegion(RegionInfo.CurrentRegion.IsMetric);
        set
        {
            // The first pick always saves, even when it matches the regional default, because the
            // stored value is still null.
            if (Current.Unit == value) return;
            Save(Current with { Unit = value });
            UnitChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    public static event EventHandler UnitChanged;

    /// <summary>The symbol of the chosen unit.</summary>
    public static string UnitSymbol => Length.Symbol(Unit);

    /// <summary>A UTC time remembered between runs; null until first set.</summary>
    public static DateTime? LastSeenUtc { get => Current.LastSeenUtc; set => Save(Current with { LastSeenUtc = value }); }

    /// <summary>A user name remembered between runs; null until first set.</summary>
    public static string LastUser { get => Current.LastUser; set => Save(Current with { LastUser = value }); }

    /// <summary>The value typed last time for this prompt on this label, or null.</summary>
    public static string LastPrompt(Guid label, string field) =>
        Current.LastPrompts?.GetValueOrDefault($"{label:N}/{field.ToUpperInvariant()}");

    /// <summary>Remembers what a print was told, for the next print of the same label.</summary>
    public static void RememberPrompts(Guid label, IReadOnlyDictionary<string, string> values)
    {
        // A copy, so the cached settings change only through Save. Prompts of other labels are
        // kept.
        var all = new Dictionary<string, string>(Current.LastPrompts ?? new());
        foreach (var (field, value) in values) all[PromptKey(label, field)] = value;
        Save(Current with { LastPrompts = all });
    }

    /// <summary>
    /// LastPrompt builds the same key and must stay in step with this. Field names that differ only
    /// in case share one entry.
    /// </summary>
    private static string PromptKey(Guid label, string field) => $"{label:N}/{field.ToUpperInvariant()}";

    private static Stored Load()
    {
        try { return JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private static void Save(Stored settings)
    {
        // Kept in memory first, so a failed write still holds the value for the rest of this run.
        _stored = settings;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // Write failures are dropped, and the settings then last only for this run.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
