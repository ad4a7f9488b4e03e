namespace Welvaria.Core.Editing;

/// <summary>The unit lengths are shown in.</summary>
public enum LengthUnit { Millimetre, Inch }
