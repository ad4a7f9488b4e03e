/*
 * Sends label pages to a printer by one of two paths. PrintAsync asks DriverStock for a device
 * mode sized to the first page's label. When it gets one, each page is rendered by WPF into a
 * 32-bit bitmap at the device's resolution and drawn with GDI between StartPage and EndPage, once
 * per copy. Without one, the pages go through an XPS document writer, with a paginator that
 * repeats each page per copy. Both paths build the white, stretched label visual through Sheet,
 * report progress once per printed page and hand back the collected warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Documents.Serialization;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps;
using Welvaria.Core.Labels;
using Welvaria.Core.Printing;

namespace Welvaria.Designer.Rendering;

/// <summary>
/// Prints labels straight through a printer's own driver, taking its label stock from the
/// driver's settings.
/// </summary>
public static class DriverPrinting
{
    /// <summary>
    /// Returns the warnings gathered while printing. outputFile is only passed on to the driver
    /// path, where StartDoc can spool to that file.
    /// </summary>
    public static async Task<IReadOnlyList<string>> PrintAsync(string printerName,
        IReadOnlyList<PrintPage> pages, string jobName, IProgress<int>? progress = null,
        CancellationToken cancellationToken = default, string? outputFile = null)
    {
        var warnings = new List<string>();

        // Only the first page's setup sizes the stock, so every page is printed on that label
        // size. An empty list still gets a 10 × 10 mm size for the driver call.
        var setup = pages.Count > 0 ? pages[0].Doc.Setup : new LabelSetup { WidthMm = 10, HeightMm = 10 };
        byte[]? devMode;
        string? devNote;
        // A missing spooler library or entry point is treated like a driver that gives no device
        // mode, so printing falls back to XPS. Any other exception propagates.
        try { devMode = DriverStock.DevMode(printerName, setup.WidthMm, setup.HeightMm, out devNote); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        { devMode = null; devNote = null; }

        // The driver's note about a changed or refused size is kept as a warning even though
        // printing goes on.
        if (devNote is not null) warnings.Add(devNote);
        if (devMode is null)
            return await PrintXpsAsync(printerName, pages, jobName, warnings, progress, cancellationToken);

        await PrintGdiAsync(printerName, devMode, pages, jobName, warnings, progress,
            cancellationToken, outputFile);
        return warnings;
    }

    // --- Driver path -------------------------------------------------------

    /// <summary>The device context's physical offset, read so designer DIPs land at paper zero.</summary>
    private const int LogPixelsX = 88, LogPixelsY = 90, PhysicalOffsetX = 112, PhysicalOffsetY = 113;
    /// <summary>
    /// DibRgbColors marks the bitmap's colours as literal RGB values. SrcCopy copies the source
    /// pixels unchanged onto the page.
    /// </summary>
    private const uint DibRgbColors = 0, SrcCopy = 0xCC0020;
    /// <summary>
    /// 96 DIPs per inch over 25.4 mm per inch, about 3.78, so a 50 mm label is about 188.98 DIPs.
    /// </summary>
    private const double DipPerMm = 96.0 / 25.4;

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateDC(string? driver, string device, string? output, nint devMode);

    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] private static extern int GetDeviceCaps(nint dc, int index);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDoc(nint dc, ref DocInfo doc);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern int StartPage(nint dc);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern int EndPage(nint dc);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern int EndDoc(nint dc);
    [DllImport("gdi32.dll")] private static extern int AbortDoc(nint dc);

    [DllImport("gdi32.dll")]
    private static extern int StretchDIBits(nint dc, int x, int y, int width, int height,
        int srcX, int srcY, int srcWidth, int srcHeight, int[] bits, ref BitmapInfoHeader info,
        uint usage, uint rop);

    /// <summary>
    /// The call order is CreateDC, StartDoc, then StartPage, StretchDIBits and EndPage for each
    /// copy, then EndDoc. The finally block undoes whichever of these steps were reached.
    /// </summary>
    private static async Task PrintGdiAsync(string printerName, byte[] devMode,
        IReadOnlyList<PrintPage> pages, string jobName, List<string> warnings,
        IProgress<int>? progress, CancellationToken cancellationToken, string? outputFile)
    {
        // Pinned because CreateDC receives the array's address, which must not move while the
        // device context exists. It is freed last, in finally.
        var settings = GCHandle.Alloc(devMode, GCHandleType.Pinned);
        nint dc = nint.Zero;
        // True from a successful StartDoc until EndDoc, so an exception or cancellation in between
        // makes finally abort the spooled document instead of leaving it open.
        var started = false;
        try
        {
            dc = CreateDC("WINSPOOL", printerName, null, settings.AddrOfPinnedObject());
            if (dc == nint.Zero)
                throw new PrinterException(
                    $"The driver for '{printerName}' refused the job (error {Marshal.GetLastWin32Error()}).", null);

            // Reading the device's dots per inch lets the bitmap carry exactly one pixel per
            // printer dot.
            var dpiX = GetDeviceCaps(dc, LogPixelsX);
            var dpiY = GetDeviceCaps(dc, LogPixelsY);
            // The physical offset is the unprintable margin, in device pixels. Drawing at its
            // negative puts the bitmap's origin at the paper's corner rather than the printable
            // area's corner.
            var offsetX = GetDeviceCaps(dc, PhysicalOffsetX);
            var offsetY = GetDeviceCaps(dc, PhysicalOffsetY);

            var docInfo = new DocInfo
            {
                Size = Marshal.SizeOf<DocInfo>(), Name = jobName, Output = outputFile,
            };
            if (StartDoc(dc, ref docInfo) <= 0)
                throw new PrinterException(
                    $"The driver for '{printerName}' refused the job (error {Marshal.GetLastWin32Error()}).", null);
            started = true;

            // Every finished page is reported.
            var sent = 0;
            foreach (var page in pages)
            {
                // Each page is rendered once, and that bitmap is reused for all its copies.
                var (width, height, pixels) = Draw(page, dpiX, dpiY, warnings);
                for (var copy = 0; copy < page.Copies; copy++)
                {
                    // Checked before every copy. The exception leaves through finally, which
                    // aborts the job.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (StartPage(dc) <= 0)
                        throw new PrinterException(
                            $"The driver for '{printerName}' stopped the job (error {Marshal.GetLastWin32Error()}).", null);
                    // A negative height makes a top-down bitmap, matching CopyPixels, whose first
                    // row is the top. BitCount 32 matches one Pbgra32 pixel per int, and
                    // Compression stays 0, which is uncompressed RGB.
                    var info = new BitmapInfoHeader
                    {
                        Size = Marshal.SizeOf<BitmapInfoHeader>(),
                        Width = width, Height = -height, Planes = 1, BitCount = 32,
                    };
                    // Source and destination sizes are equal, so the bitmap is copied one to one
                    // without scaling.
                    StretchDIBits(dc, -offsetX, -offsetY, width, height, 0, 0, width, height,
                        pixels, ref info, DibRgbColors, SrcCopy);
                    if (EndPage(dc) <= 0)
                        throw new PrinterException(
                            $"The driver for '{printerName}' stopped the job (error {Marshal.GetLastWin32Error()}).", null);
                    // Counts physical copies, not distinct pages.
                    progress?.Report(++sent);

                    // Yields after every label so the window keeps repainting.
                    await System.Windows.Threading.Dispatcher.Yield(
                        System.Windows.Threading.DispatcherPriority.Background);
                }
            }
            EndDoc(dc);
            // Clearing the flag after EndDoc keeps finally from aborting a finished job.
            started = false;
        }
        finally
        {
            if (started) AbortDoc(dc);
            if (dc != nint.Zero) DeleteDC(dc);
            settings.Free();
        }
    }

    /// <summary>
    /// Renders one page to a 32-bit bitmap at the device's resolution.
    /// </summary>
    private static (int Width, int Height, int[] Pixels) Draw(PrintPage page, int dpiX, int dpiY,
        List<string> warnings)
    {
        var setup = page.Doc.Setup;
        var size = new Size((double)setup.WidthMm * DipPerMm, (double)setup.HeightMm * DipPerMm);
        var visual = Sheet(page, size, warnings);

        // For example, 50 mm at 203 dpi gives round(50 / 25.4 × 203) = round(399.6) = 400 pixels.
        // The minimum of 1 keeps a zero-size label from producing an empty bitmap.
        var width = Math.Max(1, (int)Math.Round((double)setup.WidthMm / 25.4 * dpiX));
        var height = Math.Max(1, (int)Math.Round((double)setup.HeightMm / 25.4 * dpiY));
        // With the device's dpi, the DIP layout scales to device pixels. The 188.98 DIPs become
        // 188.98 × 203 / 96 ≈ 399.6 pixels, filling the 400-pixel width.
        var target = new RenderTargetBitmap(width, height, dpiX, dpiY, PixelFormats.Pbgra32);
        target.Render(visual);

        var pixels = new int[width * height];
        // The stride is width × 4 bytes, since each Pbgra32 pixel fills one int.
        target.CopyPixels(pixels, width * 4, 0);
        return (width, height, pixels);
    }

    /// <summary>
    /// Builds a standalone visual that is in no window. Without the explicit Measure, Arrange and
    /// UpdateLayout, it would render with no layout.
    /// </summary>
    private static Border Sheet(PrintPage page, Size size, List<string> warnings)
    {
        var label = LabelCanvasBuilder.BuildForPrint(page.Doc, page.Values, warnings);

        // White behind the artwork, so transparent areas print blank. The label is stretched
        // to fill the page in both directions.
        var sheet = new Border { Width = size.Width, Height = size.Height, Background = Brushes.White };
        // Stretch.Fill scales width and height separately, so the label's aspect ratio can change
        // to fill the sheet.
        sheet.Child = new Viewbox { Child = label, Stretch = Stretch.Fill };
        sheet.Measure(size);
        sheet.Arrange(new System.Windows.Rect(size));
        sheet.UpdateLayout();
        return sheet;
    }

    /// <summary>
    /// Field order and sizes follow the Win32 BITMAPINFOHEADER, 40 bytes, so the struct can be
    /// passed by reference to StretchDIBits.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
    }

    /// <summary>
    /// Follows the Win32 DOCINFOW layout. Size must hold the struct's own size, and a non-null
    /// Output spools the job to that file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo
    {
        public int Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string? Name, Output, DataType;
        public int Type;
    }

    // --- XPS fallback ------------------------------------------------------

    /// <summary>
    /// Used when the driver's settings cannot be read: sends the pages through XPS, one page
    /// per copy, and reports each written page.
    /// </summary>
    private static Task<IReadOnlyList<string>> PrintXpsAsync(string printerName,
        IReadOnlyList<PrintPage> pages, string jobName, List<string> warnings,
        IProgress<int>? progress, CancellationToken cancellationToken)
    {
        // The returned task is completed from WritingCompleted, so the method returns before the
        // pages are written.
        var done = new TaskCompletionSource<IReadOnlyList<string>>();
        LocalPrintServer? server = null;
        PrintQueue? queue = null;

        // Called exactly once: either from WritingCompleted or from the catch when setup fails
        // synchronously.
        void Release()
        {
            // A queue on another server (\\srv\Labels) comes with its own PrintServer, released too.
            var remote = queue?.HostingPrintServer;
            queue?.Dispose();
            // Skips the hosting server when it is the local server, which is disposed on the next
            // line.
            if (remote != server) remote?.Dispose();
            server?.Dispose();
        }

        try
        {
            server = new LocalPrintServer();
            queue = FindQueue(server, printerName);

            var setup = pages.Count > 0 ? pages[0].Doc.Setup : new LabelSetup { WidthMm = 10, HeightMm = 10 };
            var size = new Size((double)setup.WidthMm * DipPerMm, (double)setup.HeightMm * DipPerMm);

            // The page size and orientation handed to the printer match the label.
            var ticket = queue.DefaultPrintTicket.Clone();
            // PrintTicket media sizes are in 1/96-inch units, the same DIPs computed above.
            ticket.PageMediaSize = new PageMediaSize(size.Width, size.Height);
            ticket.PageOrientation = PageOrientation.Portrait;

            // Copies are already expanded into pages by the paginator, so a higher ticket count
            // would multiply them again.
            ticket.CopyCount = 1;
            queue.CurrentJobSettings.Description = jobName;

            var writer = PrintQueue.CreateXpsDocumentWriter(queue);
            var sent = 0;
            writer.WritingProgressChanged += (_, e) =>
            {
                // Only page-level events count, giving one report per written page.
                if (e.WritingLevel == WritingProgressChangeLevel.FixedPageWritingProgress)
                    progress?.Report(++sent);
            };

            writer.WritingCompleted += (_, e) =>
            {
                // Resources are released before the task completes, so continuations run after the
                // queue and servers are disposed.
                Release();
                if (e.Cancelled) done.TrySetCanceled(cancellationToken);
                else if (e.Error is { } error)
                    done.TrySetException(new PrinterException(
                        $"The driver for '{printerName}' refused the job: {error.Message}", error));
                else done.TrySetResult(warnings);
            };

            cancellationToken.Register(() =>
            {
                // An InvalidOperationException from CancelAsync is ignored, so the token's
                // callback never throws.
                try { writer.CancelAsync(); } catch (InvalidOperationException) { }
            });

            writer.WriteAsync(new LabelPaginator(pages, size, warnings), ticket);
        }
        catch (Exception e) when (e is PrintSystemException or PrintQueueException or InvalidOperationException)
        {
            Release();
            throw new PrinterException(
                $"The driver for '{printerName}' refused the job: {e.Message}", e);
        }

        return done.Task;
    }

    /// <summary>
    /// Repeats each PrintPage by its copy count: pages with 2 and 3 copies give 5 pages. A page
    /// with 0 copies is dropped, and a negative count makes Enumerable.Repeat throw.
    /// </summary>
    private sealed class LabelPaginator : DocumentPaginator
    {
        private readonly List<PrintPage> _pages;
        private Size _size;
        private readonly List<string> _warnings;

        public LabelPaginator(IReadOnlyList<PrintPage> pages, Size size, List<string> warnings)
        {
            _pages = pages.SelectMany(p => Enumerable.Repeat(p, p.Copies)).ToList();
            _size = size;
            _warnings = warnings;
        }

        public override bool IsPageCountValid => true;
        public override int PageCount => _pages.Count;
        /// <summary>
        /// The setter ignores new values, so every page keeps the label size.
        /// </summary>
        public override Size PageSize { get => _size; set { } }
        public override IDocumentPaginatorSource? Source => null;

        /// <summary>
        /// Builds a fresh sheet for each requested page number.
        /// </summary>
        public override DocumentPage GetPage(int pageNumber)
            => new(Sheet(_pages[pageNumber], _size, _warnings), _size, new System.Windows.Rect(_size), new System.Windows.Rect(_size));
    }

    /// <summary>
    /// A name like \\srv\Labels is split at the last backslash into server \\srv and queue Labels.
    /// Any other name is looked up on the local server.
    /// </summary>
    private static PrintQueue FindQueue(LocalPrintServer server, string name)
    {
        if (name.StartsWith(@"\\", StringComparison.Ordinal))
        {
            var split = name.LastIndexOf('\\');
            // Requires a server name before the split. For \\srv alone the last backslash is at
            // index 1, so the local lookup is used.
            if (split > 2)
                return new PrintServer(name[..split]).GetPrintQueue(name[(split + 1)..]);
        }
        return server.GetPrintQueue(name);
    }
}
