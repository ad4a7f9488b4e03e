namespace Welvaria.Core.Licensing;

/// <summary>
/// Where a test build stands - the point in time it runs out, and how many
/// days it has left.
/// </summary>
public sealed record TestBuildStatus(DateTime ExpiresUtc, int DaysLeft)
{
    /// <summary>Nothing is printed once the test is over.</summary>
    public bool Expired => DaysLeft <= 0;
}

/// <summary>
/// A test build runs for a number of days from when it was put together, no
/// matter where it is installed.
/// </summary>
public static class TestBuild
{
    /// <summary>Where a test build stands, or null for a full build.</summary>
    public static TestBuildStatus? Check(
        DateTime? builtUtc,
        int expiryDays,
        DateTime nowUtc,
        DateTime? lastSeenUtc)
    {
        if (builtUtc is not { } built || expiryDays <= 0) return null;

        // The latest of: now, the latest this build has been run, and when it
        // was built - the clock moving backwards is never something to count.
        var seen = new[] { nowUtc, lastSeenUtc ?? nowUtc, built }.Max();
        var expiresUtc = built.AddDays(expiryDays);
        // Part of a day counts as a whole day, so 0.5 days left shows as 1. Only reaching the end
        // gives 0, which counts as Expired.
        var daysLeft = (int)Math.Ceiling((expiresUtc - seen).TotalDays);

        // Past the end the count stays at 0 and never goes negative.
        return new TestBuildStatus(expiresUtc, Math.Max(0, daysLeft));
    }
}
