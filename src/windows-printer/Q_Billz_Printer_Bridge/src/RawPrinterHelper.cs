/*
 * Sends one byte array to a named Windows printer as a single RAW spooler document. It opens the
 * printer, starts a document and a page, writes, ends the page and document, and then closes the
 * handle in finally. The RAW data type makes the spooler pass the bytes to the device unchanged. A
 * failure to open the printer or start the document, or a short write, becomes a Win32Exception
 * carrying the last Win32 error.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace IxdaNor
{
    // Sends bytes as one RAW document to a printer through the Windows spooler.
    public static class RawPrinterHelper
    {
        /// <summary>
        /// Field order and Unicode strings must match what StartDocPrinterW expects at level 1;
        /// reordering the fields breaks the marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DocInfo
        {
            public string DocName;
            public string OutputFile;
            public string DataType;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool StartDocPrinter(IntPtr printer, int level, [In] DocInfo docInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr printer);

        public static void Send(string printerName, byte[] bytes, string docName)
        {
            if (!OpenPrinter(printerName, out IntPtr printer, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not open printer '" + printerName + "'.");
            try
            {
                DocInfo doc = new DocInfo { DocName = docName, DataType = "RAW" };
                if (!StartDocPrinter(printer, 1, doc))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Printer '" + printerName + "' refused the document.");
                int written = 0;
                // If the page cannot start, nothing is written and written stays 0. The document
                // is still ended, and the length check below reports the failure, except when
                // bytes is empty (0 == 0).
                if (StartPagePrinter(printer))
                {
                    WritePrinter(printer, bytes, bytes.Length, out written);
                    EndPagePrinter(printer);
                }
                EndDocPrinter(printer);
                // For example, 10 bytes of which 6 were accepted gives "took 6 of 10 bytes".
                if (written != bytes.Length)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Printer '" + printerName + "' took " + written + " of " + bytes.Length + " bytes.");
            }
            finally
            {
                // Runs on every path after a successful open, including the throws above, so the
                // printer handle is always released.
                ClosePrinter(printer);
            }
        }
    }
}
