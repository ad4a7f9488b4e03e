namespace Welvaria.Core.Labels;

/// <summary>
/// How the printer decides a label has ended (Zebra tracks the gap in hardware; most EPSON models
/// sense a black mark).
/// </summary>
public enum MediaSensing
{
    /// <summary>
    /// Being first, this is value 0, so it is what Sensing holds when not set. Keep it first.
    /// </summary>
    PrintersSetting,
    Gap,
    BlackMark,
    Continuous
}

/// <summary>What the printer does once a label has printed.</summary>
public enum MediaFinish
{
    /// <summary>
    /// Being first, this is value 0, so it is the Finish a record starts with when not set.
    /// </summary>
    PrintersSetting,
    TearOff,
    Peel,
    /// <summary>An auto-cutter (EPSON only); ignored on a Zebra or when there is no cutter.</summary>
    Cut,
    Rewind
}

/// <summary>
/// How the printer knows where one label ends and the next begins, and what it does once a
/// label has printed.
///
/// The defaults:
///   Sensing PrintersSetting, GapMm 3, Finish PrintersSetting, CutEvery 1.
/// </summary>
public sealed record MediaSettings
{
    /// <summary>How the printer senses where a label ends.</summary>
    public MediaSensing Sensing { get; init; }

    /// <summary>The spacing between labels — the gap between die-cuts, or the black line printed on the media.</summary>
    public decimal GapMm { get; init; } = 3;

    /// <summary>What the printer does once a label has printed.</summary>
    public MediaFinish Finish { get; init; }

    /// <summary>How many labels print between cuts; 1 cuts after each label.</summary>
    public int CutEvery { get; init; } = 1;

    /// <summary>
    /// Any value not named here, including an undefined number, reads as the printer's setting.
    /// </summary>
    public static string DisplayName(MediaSensing sensing) => sensing switch
    {
        MediaSensing.Gap => "Gap / die-cut",
        MediaSensing.BlackMark => "Black mark",
        MediaSensing.Continuous => "Continuous",
        _ => "Printer's setting"
    };

    public static string DisplayName(MediaFinish finish) => finish switch
    {
        MediaFinish.TearOff => "Tear-off",
        MediaFinish.Peel => "Peel (dispense)",
        MediaFinish.Cut => "Cut",
        MediaFinish.Rewind => "Rewind",
        _ => "Printer's setting"
    };
}
