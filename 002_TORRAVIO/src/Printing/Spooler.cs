using System.Printing;
using System.Runtime.InteropServices;
using TORRAVIO.Inventory;

namespace TORRAVIO.Printing;

/// <summary>Sends raw bytes straight into a named Windows printer's spooler as RAW datatype, so the receipt printer used at the billing point gets real ESC/POS/PCL codes instead of being treated as a document printer (which would print the escape sequences as text).</summary>
public static class Spooler
{
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool OpenPrinter(string name, out nint h, nint defaults);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool ClosePrinter(nint h);
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)] private static extern int StartDocPrinter(nint h, int level, [In] DocInfo1 di);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndDocPrinter(nint h);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool StartPagePrinter(nint h);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndPagePrinter(nint h);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool WritePrinter(nint h, byte[] data, int count, out int written);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private class DocInfo1 { public string pDocName; public string? pOutputFile; public string pDatatype; }

    /// <summary>The Windows print queue called <paramref name="name"/>: a shared printer given as \\computer\printer, or one installed on this PC. Throws <see cref="PrintFailedException"/> when it cannot be found or used.</summary>
    public static PrintQueue? Resolve(string name)
    {
        try
        {
            if (name.StartsWith(@"\\"))
            {
                // "\\srv\queue" splits into server "srv" and queue "queue". A name with no queue
                // part fails on pn[1] and is reported by the catch below as a shared printer that
                // cannot be reached.
                string[] pn = name[2..].Split('\\', 2);
                return new PrintServer(@"\\" + pn[0]).GetPrintQueue(pn[1]);
            }

            // Local queues and connections to shared ones, matched on the full name or the short name.
            PrintQueue? q = new LocalPrintServer().GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                .FirstOrDefault(x => x.FullName.Equals(name, StringComparison.OrdinalIgnoreCase) || x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            return q ?? throw new PrintFailedException($"The Windows printer '{name}' is not installed on this PC ({PrinterStore.Terminal}). Add it in Windows Settings > Printers, or choose another printer.");
        }
        catch (PrintFailedException) { throw; }     // that message already says it - do not dress it up as something else below
        catch (Exception ex)
        {
            throw new PrintFailedException(name.StartsWith(@"\\")
                ? $"The shared printer {name} cannot be reached: check that the computer is on, the printer is shared, and this PC's Windows user may use it ({ex.Message})."
                : $"The Windows printer '{name}' cannot be used ({ex.Message}).", ex);
        }
    }

    /// <summary>Windows' own opinion of the printer, when it has one. An error here is not a reason to stop: Windows often says "in error" after a job has in fact been printed.</summary>
    public static string? Problem(PrintQueue q)
    {
        try
        {
            // PrintQueue caches its status, and Refresh is needed to read the current state.
            q.Refresh();
            if (q.IsOffline) return "Windows reports the printer '" + q.Name + "' is offline.";
            if (q.IsOutOfPaper || q.HasPaperProblem) return "Windows reports the printer '" + q.Name + "' is out of paper or has a paper problem.";
            if (q.IsDoorOpened) return "Windows reports the cover of '" + q.Name + "' is open.";
            if (q.IsInError || q.IsNotAvailable) return "Windows reports the printer '" + q.Name + "' is in error.";
            if (q.IsPaused) return "The Windows printer '" + q.Name + "' is paused.";
        }
        catch { }
        return null;
    }

    /// <summary>Sends <paramref name="bytes"/> to the Windows print queue <paramref name="queue"/> as one RAW job.</summary>
    public static void SendRaw(string queue, byte[] bytes, string docName)
    {
        if (!OpenPrinter(queue, out nint h, nint.Zero))
            throw new PrintFailedException($"The Windows printer '{queue}' cannot be opened (error {Marshal.GetLastWin32Error()}).");
        try
        {
            // The RAW datatype makes the spooler pass the bytes through untouched, so the escape
            // codes reach the printer.
            var di = new DocInfo1 { pDocName = docName, pDatatype = "RAW" };
            // StartDocPrinter returns a job ID, with 0 meaning failure. Only after it succeeds
            // does EndDocPrinter have to be called.
            if (StartDocPrinter(h, 1, di) == 0)
                throw new PrintFailedException($"Windows did not accept the print for '{queue}' (error {Marshal.GetLastWin32Error()}).");
            try
            {
                StartPagePrinter(h);
                // A short write counts as a partial print as well as a failed call.
                if (!WritePrinter(h, bytes, bytes.Length, out int written) || written != bytes.Length)
                    throw new PrintFailedException($"Windows accepted only part of the print for '{queue}'.") { Partial = true };
                EndPagePrinter(h);
            }
            finally { EndDocPrinter(h); }
        }
        finally { ClosePrinter(h); }
    }
}
