using System.IO;
using System.Net;
using System.Net.Sockets;
using TORRAVIO.Printing;

namespace TORRAVIO
{
    /// <summary>
    /// A printer on the network: accepts TCP connections, answers their status queries
    /// (DLE EOT) and records what was sent, so that receipt printing over the network can be checked.
    /// </summary>
    internal sealed class FakePrinter : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly Thread _thread;
        private volatile bool _stop;
        public int Port { get; }
        public string Name { get; }
        public volatile string Mode = "OK";     // OK | OFFLINE | PAPEROUT
        public List<string> Jobs { get; } = new List<string>(); // decoded text of what was sent
        public List<byte[]> Raw { get; } = new List<byte[]>();  // exactly the bytes sent to the printer

        public FakePrinter(string name)
        {
            Name = name;
            // Port 0 lets the system pick a free loopback port, so several fake printers can run
            // at once.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _thread = new Thread(Loop) { IsBackground = true, Name = "fake printer " + name };
            _thread.Start();
        }

        private void Loop()
        {
            while (!_stop)
            {
                TcpClient client;
                // Stop() ends the listener, which makes AcceptTcpClient throw and ends the loop.
                try { client = _listener.AcceptTcpClient(); } catch { break; }
                // Each connection is served on its own, so several jobs may arrive at once.
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var received = new MemoryStream();
                var nstr = client.GetStream();
                var buf = new byte[4096];
                // A silent host is treated as finished after 4 seconds.
                client.ReceiveTimeout = 4000;
                try
                {
                    // Each job ends with the host closing the connection; that is the only end-of-job
                    // we get, and the DLE EOT queries in between must be answered.
                    int n;
                    while ((n = nstr.Read(buf, 0, buf.Length)) > 0)
                    {
                        received.Write(buf, 0, n);
                        // Looks for DLE EOT n (16, 4, n) within one read; a query split across two
                        // reads gets no answer. With n = 4 the paper status is reported (0x72 when
                        // out); with n = 1 the offline bit is set (0x1A) in OFFLINE mode; otherwise 0x12.
                        for (int i = 0; i + 2 < n; i++)
                            if (buf[i] == 16 && buf[i + 1] == 4)
                                nstr.WriteByte(buf[i + 2] == 4 ? (byte)(Mode == "PAPEROUT" ? 0x72 : 0x12) : (byte)(buf[i + 2] == 1 && Mode == "OFFLINE" ? 0x1A : 0x12));
                    }
                }
                catch { /* connection closed or timed out: job done */ }
                var received_bytes = received.ToArray();
                // A connection carrying only query bytes (16, 4, 1) is a status check, not a job.
                if (received_bytes.Length == 0 || received_bytes.All(b => b == 16 || b == 4 || b == 1))
                    return; // only a status query
                // Jobs is locked because several connections may finish at once on pool threads.
                lock (Jobs) { Raw.Add(received_bytes); Jobs.Add(EscPos.Decode(received_bytes)); }
            }
        }

        /// <summary>Waits for the expected number of jobs (or a timeout), takes them and clears. Returns what arrived — the caller asserts the count.</summary>
        public List<string> Take(int expected = 1, int waitMs = 3000)
        {
            var until = DateTime.Now.AddMilliseconds(waitMs);
            while (DateTime.Now < until)
            {
                lock (Jobs) { if (Jobs.Count >= expected) break; }
                Thread.Sleep(50);
            }
            // Waits once more after the loop, so a job that arrives just after the count is
            // reached is also taken.
            Thread.Sleep(150); // to give a job that just arrived a chance to settle
            lock (Jobs)
            {
                var list = Jobs.ToList();
                Jobs.Clear();
                Raw.Clear();
                return list;
            }
        }

        public void Stop()
        {
            _stop = true;
            try { _listener.Stop(); } catch { }
        }

        public void Dispose() { Stop(); }
    }
}
