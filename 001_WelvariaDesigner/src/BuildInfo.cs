using System.Globalization;
using System.Reflection;

namespace Welvaria.Designer;

/// <summary>
/// What this build is: its version, when it was built, how many days it runs as a test build, and
/// who hands it out. The values are set in the project file when it is built.
/// </summary>
public static class BuildInfo
{
    private static readonly Assembly Assembly = typeof(BuildInfo).Assembly;

    /// <summary>Major, minor and patch, e.g. "1.0.0".</summary>
    public static string Version => Assembly.GetName().Version?.ToString(3) ?? "";

    /// <summary>When this build was made, or null when it doesn't say.</summary>
    public static DateTime? BuiltUtc =>
        DateTime.TryParse(Metadata("BuiltUtc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var built)
            ? built.ToUniversalTime()
            : null;

    /// <summary>How many days a test build runs from <see cref="BuiltUtc"/>; 0 for a full build.</summary>
    public static int TestDays => int.TryParse(Metadata("TestDays"), CultureInfo.InvariantCulture, out var days) ? days : 0;

    public static string Distributor => Metadata("Distributor") ?? "";

    public static string DistributorUrl => Metadata("DistributorUrl") ?? "";

    public static string SupportEmail => Metadata("SupportEmail") ?? "";

    private static string? Metadata(string key) =>
        Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value;
}
