using Welvaria.Core.Local;

namespace Welvaria.Designer;

/// <summary>
/// Who is signed in, and the files everyone on this computer shares: the users, the serial
/// numbers and the print log. App opens them at start.
/// </summary>
public static class Session
{
    /// <summary>The person signed in, or null before anyone is.</summary>
    public static LocalUser? User { get; set; }

    /// <summary>The signed-in person's name, or "" before anyone is.</summary>
    public static string UserName => User?.Name ?? "";

    public static UserStore Users { get; set; } = null!;

    public static SerialCounters Serials { get; set; } = null!;

    public static PrintLog Log { get; set; } = null!;

    /// <summary>
    /// Whether the signed-in person may do all of this. Nobody prints once a test build has run
    /// out, the admin included.
    /// </summary>
    public static bool Can(UserRights rights)
    {
        if (rights.HasFlag(UserRights.Print) && App.TestBuild is { Expired: true }) return false;
        return User?.Can(rights) == true;
    }
}
