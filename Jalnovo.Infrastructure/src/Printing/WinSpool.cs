using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Jalnovo.Application.Printing;

namespace Jalnovo.Infrastructure.Printing;

/// <summary>
/// The Windows spooler, spoken to directly: a RAW document goes to the printer untouched, so the
/// ESC/POS bytes reach the device as they were built. Windows only.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WinSpool
{
    /// <summary>Spools <paramref name="data"/> as one RAW document; failures are <see cref="PrinterTransportException"/>.</summary>
    public static void PrintRaw(string printerName, byte[] data, string docName)
    {
        var handle = Open(printerName);
        try
        {
            var doc = new DocInfo { DocName = docName, DataType = "RAW" };
            if (StartDocPrinter(handle, 1, doc) == 0) Fail(printerName);
            try
            {
                if (!StartPagePrinter(handle)) Fail(printerName);
                // One call takes the whole job; a short write means the spooler dropped the rest.
                if (!WritePrinter(handle, data, data.Length, out var written) || written != data.Length) Fail(printerName);
                EndPagePrinter(handle);
            }
            finally
            {
                EndDocPrinter(handle);
            }
        }
        finally
        {
            ClosePrinter(handle);
        }
    }

    /// <summary>Whether the spooler knows the printer, without printing.</summary>
    public static void Check(string printerName) => ClosePrinter(Open(printerName));

    private static IntPtr Open(string printerName)
    {
        if (!OpenPrinter(printerName, out var handle, IntPtr.Zero)) Fail(printerName);
        return handle;
    }

    private static void Fail(string printerName)
    {
        var error = new Win32Exception(Marshal.GetLastWin32Error());
        throw new PrinterTransportException($"Windows could not print to {printerName}: {error.Message}", error);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        public string? DocName;
        public string? OutputFile;
        public string? DataType;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int StartDocPrinter(IntPtr handle, int level, [In] DocInfo doc);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);
}
