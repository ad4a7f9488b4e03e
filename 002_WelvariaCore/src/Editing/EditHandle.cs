namespace Welvaria.Core.Editing;

/// <summary>One of the eleven things that respond to a pointer over selected objects.</summary>
public enum EditHandle { NW, N, NE, E, SE, S, SW, W, Rotate, LineStart, LineEnd }
