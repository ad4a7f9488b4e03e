/*
 * Sends raw printer bytes to a Windows print queue through winspool and lists the printers
 * installed there. Installed calls EnumPrinters twice: first with no buffer to learn how many
 * bytes are needed, then with an unmanaged buffer of that size, from which it reads PRINTER_INFO_4
 * records. SendAsync runs the blocking Send on a thread-pool task. Send opens the printer, starts
 * a RAW document and one page, writes every byte, then ends the page and document and closes the
 * handle in reverse order. Every failure becomes a PrinterException carrying the last Win32 error.
 */
using System.Runtime.InteropServices;

namespace Welvaria.Core.Printing;

/// <summary>
/// A printer installed in Windows, sent raw printer code through the spooler (winspool), which
/// hands it to the printer unchanged. Windows only.
/// </summary>
public sealed class WindowsPrinter : IRawPrinter
{
    /// <summary>
    /// EnumPrinters flags; OR-ed together (2 | 4 = 6) they list local printers and connections to
    /// shared ones in one call.
    /// </summary>
    private const int PrinterEnumLocal = 2, PrinterEnumConnections = 4;

    /// <summary>
    /// Document name the spooler shows for every job this instance sends.
    /// </summary>
    private readonly string _jobName;

    public WindowsPrinter(string printerName, string jobName)
    {
        DisplayName = printerName;
        _jobName = jobName;
    }

    /// <summary>The printer's name in Windows.</summary>
    public string DisplayName { get; }

    /// <summary>The names of the printers installed for this user, local and connected.</summary>
    public static IEnumerable<string> Installed()
    {
        const int flags = PrinterEnumLocal | PrinterEnumConnections;
        // With a zero-size buffer this call cannot succeed; its only use is to report in needed
        // how many bytes the records and their strings take.
        EnumPrinters(flags, null, 4, 0, 0, out var needed, out _);
        // No printers, or a failure before any size was reported, gives an empty list without
        // allocating anything.
        if (needed <= 0) return [];
        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            // If the second call fails, the result is an empty list rather than an exception.
            if (!EnumPrinters(flags, null, 4, buffer, needed, out _, out var count)) return [];
            // PRINTER_INFO_4: the printer's name, its server's name, its attributes.
            var size = Marshal.SizeOf<PrinterInfo4>();
            // The records lie back to back, so record i starts at buffer + i * size. Null names
            // are dropped by OfType. ToList runs the query now, while the buffer is still
            // allocated; a lazy sequence would read it after the finally had freed it.
            return Enumerable.Range(0, count)
                .Select(i => Marshal.PtrToStructure<PrinterInfo4>(buffer + i * size).PrinterName)
                .OfType<string>()
                .ToList();
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Task.Run keeps the blocking spooler calls off the caller's thread. The token only stops a
    /// task that has not started yet; it cannot cancel a write already in progress.
    /// </summary>
    public Task SendAsync(byte[] data, CancellationToken cancellationToken = default)
        => Task.Run(() => Send(data), cancellationToken);

    /// <summary>
    /// The cleanup is nested per step: once the printer is open ClosePrinter always runs, and once
    /// a document has started EndDocPrinter always runs, so a failed write still ends the job and
    /// releases the handle.
    /// </summary>
    private void Send(byte[] data)
    {
        if (!OpenPrinter(DisplayName, out var printer, 0))
            throw Failed($"The printer '{DisplayName}' can't be opened. Check that it is still installed in Windows.");
        try
        {
            // Level 1 in the next call matches this DocInfo1 layout; the RAW data type has the
            // spooler pass the bytes through unchanged.
            var doc = new DocInfo1 { DocName = _jobName, DataType = "RAW" };
            // StartDocPrinter returns a job id, and zero when it fails.
            if (StartDocPrinter(printer, 1, doc) == 0)
                throw Failed($"The printer '{DisplayName}' refused the job. Check that it is not paused or offline in Windows.");
            try
            {
                // A short write, where written is less than data.Length, counts as a failure as
                // well. The || short-circuits, so nothing is written if the page did not start.
                if (!StartPagePrinter(printer) || !WritePrinter(printer, data, data.Length, out var written) || written != data.Length)
                    throw Failed($"Writing to the printer '{DisplayName}' failed. Check its queue in Windows and that the printer is ready.");
                // Only reached on success; its result is not checked.
                EndPagePrinter(printer);
            }
            finally { EndDocPrinter(printer); }
        }
        finally { ClosePrinter(printer); }
    }

    /// <summary>
    /// The Win32Exception is built inside the throw expression, before the finally blocks run
    /// EndDocPrinter and ClosePrinter, so the error code is read before those calls can overwrite
    /// it.
    /// </summary>
    private static PrinterException Failed(string message)
        => new(message, new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));

    /// <summary>
    /// A class, so it is passed to StartDocPrinter as a pointer to the native DOC_INFO_1. The field
    /// order must match that struct. OutputFile stays null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo1
    {
        public string? DocName;
        public string? OutputFile;
        public string? DataType;
    }

    /// <summary>
    /// Read with PtrToStructure, which turns each string pointer into a managed string. The field
    /// order must match PRINTER_INFO_4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo4
    {
        public string? PrinterName;
        public string? ServerName;
        public int Attributes;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(int flags, string? name, int level, nint buffer, int size,
        out int needed, out int returned);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out nint handle, nint defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(nint handle);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(nint printer, int level, [In] DocInfo1 doc);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(nint printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(nint printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(nint printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(nint printer, byte[] data, int count, out int written);
}
