using System;
using System.Runtime.InteropServices;

namespace Welvaria.Designer.Rendering;

/// <summary>
/// The printer driver's own account of its printer's label stock, read through the Win32
/// device-mode calls the spooler itself defines.
/// </summary>
public static class DriverStock
{
    // Byte offsets into DEVMODEW, the generic block every Windows driver fills in.
    private const int DevModeFields = 72;
    /// <summary>
    /// dmDeviceName's 32 UTF-16 characters take 64 bytes, and four 2-byte version and size fields
    /// follow, so dmFields sits at 72. The 2-byte printer members start at 76, with dmScale at 84
    /// before dmCopies at 86.
    /// </summary>
    private const int DevModeOrientation = 76;
    private const int DevModePaperSize = 78;
    private const int DevModePaperLength = 80;
    private const int DevModePaperWidth = 82;
    private const int DevModeCopies = 86;

    // dmFields bits for the members written below.
    private const int DmOrientation = 0x1;
    private const int DmPaperSize = 0x2;
    private const int DmPaperLength = 0x4;
    private const int DmPaperWidth = 0x8;
    private const int DmCopies = 0x100;
    private const short DmPaperUser = 256;   // DMPAPER_USER: the paper dimensions are ours.
    private const int DmOutBuffer = 2, DmInBuffer = 8;

    private const ushort DcMaxExtent = 5;    // DC_MAXEXTENT: the largest sheet, in tenths of a millimetre.

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out nint handle, nint defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(nint handle);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int DocumentProperties(nint window, nint printer, string deviceName,
        nint output, nint input, int mode);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int DeviceCapabilities(string device, string? port, ushort capability,
        nint output, nint devMode);

    /// <summary>The largest page the driver supports, or null when it will not say.</summary>
    public static (decimal Width, decimal Height)? MaxSize(string printer)
    {
        try
        {
            var value = DeviceCapabilities(printer, null, DcMaxExtent, 0, 0);
            // The low word is the width and the high word the height, in tenths of a millimetre:
            // 0x07D00410 gives 104.0 × 200.0 mm. Zero or negative means no answer.
            return value <= 0 ? null : ((value & 0xFFFF) / 10m, (value >> 16 & 0xFFFF) / 10m);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// The printer's default device mode, changed to portrait, one copy and a custom paper size
    /// of what the label really is, then validated by the driver (DM_IN_BUFFER | DM_OUT_BUFFER).
    /// <paramref name="note"/> reports a size the driver changed or refused. Null when the
    /// driver will not say.
    /// </summary>
    public static byte[]? DevMode(string printer, decimal widthMm, decimal lengthMm, out string? note)
    {
        note = null;
        // Any failure to open or query the printer returns null, which sends the job through XPS.
        if (!OpenPrinter(printer, out var handle, nint.Zero)) return null;
        try
        {
            // Mode 0 returns the full size in bytes, driver-private data included. The whole block
            // is copied back so CreateDC also gets the driver's own settings.
            var size = DocumentProperties(nint.Zero, handle, printer, 0, 0, 0);
            if (size < DevModePaperWidth + 2) return null;
            var block = Marshal.AllocHGlobal(size);
            try
            {
                // DM_OUT_BUFFER alone fills the block with the printer's current defaults.
                if (DocumentProperties(nint.Zero, handle, printer, block, 0, DmOutBuffer) < 0) return null;
                var fields = Marshal.ReadInt32(block, DevModeFields);
                // The driver only honours members whose dmFields bits are set; bits already set
                // are kept.
                Marshal.WriteInt32(block, DevModeFields,
                    fields | DmOrientation | DmPaperSize | DmPaperLength | DmPaperWidth | DmCopies);
                // 1 is DMORIENT_PORTRAIT.
                Marshal.WriteInt16(block, DevModeOrientation, 1);
                Marshal.WriteInt16(block, DevModePaperSize, DmPaperUser);
                // dmPaperLength runs in the feed direction and takes the label height;
                // dmPaperWidth takes its width.
                Marshal.WriteInt16(block, DevModePaperLength, Tenths(lengthMm));
                Marshal.WriteInt16(block, DevModePaperWidth, Tenths(widthMm));
                Marshal.WriteInt16(block, DevModeCopies, 1);
                // The same block goes in and out, so the driver validates the changes and
                // overwrites them with what it will actually use.
                if (DocumentProperties(nint.Zero, handle, printer, block, block,
                        DmInBuffer | DmOutBuffer) < 0)
                    return null;

                // The driver may reject or change a custom paper size; read back what it kept.
                var paperSize = Marshal.ReadInt16(block, DevModePaperSize);
                var width = (decimal)Marshal.ReadInt16(block, DevModePaperWidth) / 10;
                var length = (decimal)Marshal.ReadInt16(block, DevModePaperLength) / 10;
                // Half a millimetre of drift is accepted: asked for 62 mm, a kept 61.6 mm passes
                // and 61.4 mm raises the note.
                if (paperSize != DmPaperUser || Math.Abs(width - widthMm) > 0.5m
                    || Math.Abs(length - lengthMm) > 0.5m)
                {
                    // Still DMPAPER_USER means the driver resized the custom size; anything else
                    // means it swapped in one of its own forms.
                    note = paperSize == DmPaperUser
                        ? $"The driver for '{printer}' changed the label size from {widthMm:0.#} × {lengthMm:0.#} mm to {width:0.#} × {length:0.#} mm; the label may be cut off."
                        : $"The driver for '{printer}' doesn't take a custom label size; it prints on the stock set in its own settings, which must be {widthMm:0.#} × {lengthMm:0.#} mm.";
                }

                // Copied out because the unmanaged block is freed below; the caller pins the array
                // for CreateDC.
                var bytes = new byte[size];
                Marshal.Copy(block, bytes, 0, size);
                return bytes;
            }
            finally
            {
                Marshal.FreeHGlobal(block);
            }
        }
        finally
        {
            ClosePrinter(handle);
        }
    }

    /// <summary>
    /// Clamped to fit a short, so 0 mm becomes 1 (0.1 mm). Decimal Math.Round rounds halves to
    /// even, so 12.25 mm gives 122.
    /// </summary>
    private static short Tenths(decimal mm) => (short)Math.Clamp(Math.Round(mm * 10), 1, 32767);
}
