/*
 * Lists this PC's print queues, both local and connected, by full name in sorted order, and names
 * the default queue. The default lookup turns any failure into an empty string, while an error in
 * building the list reaches the caller.
 */
using System.Collections.Generic;
using System.Linq;
using System.Printing;

namespace TORRAVIO.Inventory
{
    /// <summary>The Windows printers of this PC.</summary>
    public static class Printers
    {
        public static List<string> Installed
        {
            get
            {
                using var server = new LocalPrintServer();
                return server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                    .Select(q => q.FullName).OrderBy(n => n).ToList();
            }
        }

        /// <summary>The Windows default printer, or "" when there is none.</summary>
        public static string Default
        {
            get
            {
                try { return LocalPrintServer.GetDefaultPrintQueue()?.FullName ?? ""; }
                catch { return ""; }
            }
        }
    }
}
