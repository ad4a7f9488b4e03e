using System.Text;

namespace Welvaria.Core.Printing;

/// <summary>
/// Carries binary data (a picture's bytes) inside printer code, which is built as a string, and
/// turns the finished code into the bytes sent to the printer.
/// </summary>
/// <remarks>
/// Each carried byte b is the character U+DC00 + b, a low surrogate standing alone. Text never
/// holds one (in text a low surrogate only follows a high surrogate, as the second half of a
/// pair), so carried bytes cannot be mistaken for text or text for carried bytes.
/// </remarks>
public static class RawBytes
{
    private const char First = '\uDC00';

    /// <summary>The bytes as characters to append to printer code.</summary>
    public static string Encode(byte[] bytes) => string.Create(bytes.Length, bytes, static (chars, data) =>
    {
        for (int i = 0; i < data.Length; i++) chars[i] = (char)(First + data[i]);
    });

    /// <summary>
    /// The bytes to send: text as UTF-8 (the code selects UTF-8 on the printer), carried bytes as
    /// they were given to <see cref="Encode"/>.
    /// </summary>
    public static byte[] ToBytes(string code)
    {
        var output = new MemoryStream(code.Length);
        int start = 0;
        for (int i = 0; i < code.Length; i++)
        {
            if (!IsCarried(code, i)) continue;
            WriteText(output, code.AsSpan(start, i - start));
            output.WriteByte((byte)(code[i] - First));
            start = i + 1;
        }
        WriteText(output, code.AsSpan(start));
        return output.ToArray();
    }

    /// <summary>A lone low surrogate from U+DC00 to U+DCFF, not the second half of a pair.</summary>
    private static bool IsCarried(string code, int i)
        => code[i] is >= First and <= '\uDCFF' && (i == 0 || !char.IsHighSurrogate(code[i - 1]));

    private static void WriteText(MemoryStream output, ReadOnlySpan<char> text)
    {
        if (text.IsEmpty) return;
        var buffer = new byte[Encoding.UTF8.GetMaxByteCount(text.Length)];
        output.Write(buffer, 0, Encoding.UTF8.GetBytes(text, buffer));
    }
}
