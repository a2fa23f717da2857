/*
 * Wraps the winspool print-job sequence for one buffer: open the printer, start a RAW document,
 * start a page and write, then end the page, end the document and close, in reverse order. The
 * nested try/finally blocks pair each opening step that succeeded with its closing call. A failure
 * at any step therefore still ends what was started and releases the handle. The ANSI entry points
 * and the sequential DocInfo1 layout match the level-1 document info that the start call reads.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PdvPrintBridge.Services;

/// <summary>
/// Sends bytes to a printer through the Windows spooler as one RAW document, so the printer gets
/// them exactly as the client sent them.
/// </summary>
internal static class RawPrinterHelper
{
    /// <summary>
    /// Field order matters because the start call reads the three ANSI string pointers by position;
    /// the level 1 passed there selects this shape.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private sealed class DocInfo1
    {
        [MarshalAs(UnmanagedType.LPStr)] public string? DocName;
        /// <summary>
        /// Left null so the document goes to the printer rather than to a file.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)] public string? OutputFile;
        [MarshalAs(UnmanagedType.LPStr)] public string? DataType;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
    private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
    private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo1 docInfo);

    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

    /// <summary>
    /// Throws a Win32Exception with the spooler's error when any step fails.
    /// </summary>
    public static void SendBytes(string printerName, byte[] bytes, string documentName)
    {
        // An unknown printer name fails here, before any handle exists, so nothing needs closing.
        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error());

        try
        {
            var docInfo = new DocInfo1 { DocName = documentName, DataType = "RAW" };
            // Zero means failure. The error code is captured into the exception before the finally
            // blocks run, so the closing calls cannot overwrite it.
            if (StartDocPrinter(printer, 1, docInfo) == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            try
            {
                if (!StartPagePrinter(printer))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                try
                {
                    // The whole buffer is passed in a single WritePrinter call.
                    if (!WritePrinter(printer, bytes, bytes.Length, out _))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                finally
                {
                    // The closing calls' results are ignored, so the exception from an earlier
                    // step is what reaches the caller.
                    EndPagePrinter(printer);
                }
            }
            finally
            {
                EndDocPrinter(printer);
            }
        }
        finally
        {
            ClosePrinter(printer);
        }
    }
}
