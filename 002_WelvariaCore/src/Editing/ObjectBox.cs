namespace Welvaria.Core.Editing;

/// <summary>An object's rectangle (X/Y/width/height in mm, plus rotation).</summary>
public readonly record struct ObjectBox(decimal X, decimal Y, decimal Width, decimal Height, decimal Rotation)
{
    public static ObjectBox Of(Labels.LabelObject obj) => new(obj.X, obj.Y, obj.WidthMm, obj.HeightMm, obj.Rotation);

    /// <summary>
    /// Writes all five values back, including rotation, so values the box left alone are rewritten
    /// with what Of read.
    /// </summary>
    public void ApplyTo(Labels.LabelObject obj)
    {
        obj.X = X;
        obj.Y = Y;
        obj.WidthMm = Width;
        obj.HeightMm = Height;
        obj.Rotation = Rotation;
    }

    /// <summary>The centre of the rectangle in mm.</summary>
    public PointMm Center => new((double)(X + Width / 2), (double)(Y + Height / 2));
}
