namespace Welvaria.Core.Local;

/// <summary>What a user is allowed to do.</summary>
[Flags]
public enum UserRights
{
    /// <summary>
    /// Each right is one bit and rights combine with |, e.g. Design | Print is 3.
    /// </summary>
    None = 0,
    Design = 1,
    Print = 2,
    ChooseData = 4,
    ResetSerials = 8,
    ViewPrintLog = 16,
}
