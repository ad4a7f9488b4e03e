namespace Welvaria.Core.Printing;

/// <summary>
/// A black-and-white picture at printer resolution, one bit a dot. Rows are packed eight dots to a
/// byte, the leftmost dot in the highest bit, and a set bit is a black dot.
/// </summary>
public sealed class MonoBitmap
{
    private readonly byte[] _bits;

    /// <summary>An all-white bitmap of the given size in dots.</summary>
    public MonoBitmap(int width, int height)
    {
        Width = width;
        Height = height;
        _bits = new byte[BytesPerRow * height];
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>Bytes in one packed row; the bits past <see cref="Width"/> in the last byte stay white.</summary>
    public int BytesPerRow => (Width + 7) / 8;

    /// <summary>Whether the dot at (x, y), counted from the top-left corner, is black.</summary>
    public bool this[int x, int y]
    {
        get => (_bits[y * BytesPerRow + x / 8] & (0x80 >> (x % 8))) != 0;
        set
        {
            if (value) _bits[y * BytesPerRow + x / 8] |= (byte)(0x80 >> (x % 8));
            else _bits[y * BytesPerRow + x / 8] &= (byte)~(0x80 >> (x % 8));
        }
    }

    /// <summary>One packed row, black dots as set bits.</summary>
    public ReadOnlySpan<byte> Row(int y) => _bits.AsSpan(y * BytesPerRow, BytesPerRow);

    /// <summary>
    /// The bitmap turned clockwise by whole quarter turns, so a 40 × 10 bitmap turned once is
    /// 10 × 40 and its top-left dot lands at the top-right.
    /// </summary>
    public MonoBitmap Turn(int quarterTurns)
    {
        int turns = ((quarterTurns % 4) + 4) % 4;
        if (turns == 0) return this;
        var turned = turns % 2 == 0 ? new MonoBitmap(Width, Height) : new MonoBitmap(Height, Width);
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
            {
                if (!this[x, y]) continue;
                var (tx, ty) = turns switch
                {
                    1 => (Height - 1 - y, x),
                    2 => (Width - 1 - x, Height - 1 - y),
                    _ => (y, Width - 1 - x),
                };
                turned[tx, ty] = true;
            }
        return turned;
    }
}

/// <summary>A bitmap and where its top-left corner goes on the label, in dots.</summary>
public sealed record PlacedPicture(MonoBitmap Bitmap, int X, int Y);
