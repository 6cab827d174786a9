using System.Net.Sockets;

namespace TORRAVIO.Printing;

/// <summary>Prints straight to a network printer: opens port 9100 and streams the bytes, so no Windows spooler, no driver, no printer object. A kitchen printer is on the Ethernet socket; this is how a branch prints without any driver installed.</summary>
public static class RawTcp
{
    public static int ConnectTimeoutMs { get; set; } = 3000;
    public static int WriteTimeoutMs { get; set; } = 5000;

    /// <summary>Sends the bytes and returns. Throwing means the slip was NOT printed in full - the caller decides whether that is an error for the user or a new slip for the kitchen.</summary>
    public static void Send(string host, int port, byte[] bytes)
    {
        Socket? socket = null;
        try
        {
            socket = Connect(host, port, out string? why);
            if (socket == null)
            {
                // There is only one retry. Its message is preferred over the first one's, since it
                // describes the printer's latest state.
                Thread.Sleep(300);                          // a printer that was still waking up is reachable a moment later
                socket = Connect(host, port, out string? again);
                if (socket == null) throw new PrintFailedException(again ?? why ?? "");
            }

            socket.SendTimeout = WriteTimeoutMs;
            int sent = 0;
            try
            {
                while (sent < bytes.Length)
                    sent += socket.Send(bytes, sent, Math.Min(8192, bytes.Length - sent), SocketFlags.None);
                socket.Shutdown(SocketShutdown.Send);       // tell the printer our side is finished; the answer, if any, is ignored
            }
            catch (SocketException ex)                      // the printer stopped receiving - part of the slip may have come out
            {
                throw new PrintFailedException(
                    sent == 0 ? $"The printer at {host}:{port} did not accept the print ({Plain(ex)})."
                              : $"The printer at {host}:{port} stopped receiving in the middle of the print ({Plain(ex)}).",
                    ex) { Partial = sent > 0 };
            }
        }
        finally
        {
            // Close(2) allows up to 2 s for queued bytes to go out. An error while closing must
            // not hide the real outcome.
            try { socket?.Close(2); } catch { }
        }
    }

    /// <summary>The connected socket and a null <c>error</c>, or null and the reason. Never throws - the caller needs to know whether to retry it too.</summary>
    private static Socket? Connect(string host, int port, out string? error)
    {
        error = null;
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };     // a slip is one small thing, not worth buffering
        try
        {
            // The Wait times out into the branch below. A refused or unknown host surfaces as an
            // AggregateException wrapping the SocketException.
            if (!socket.ConnectAsync(host, port).Wait(ConnectTimeoutMs))
            {
                // Integer division, so the default 3000 ms reads "3 s".
                error = $"The printer at {host}:{port} did not answer within {ConnectTimeoutMs / 1000} s (switched off, unplugged or a wrong address).";
                socket.Dispose();
                return null;
            }
            return socket;
        }
        catch (AggregateException ex) when (ex.InnerException is SocketException se)
        {
            // The common codes are translated into plain advice. Anything else falls back to
            // Plain.
            error = se.SocketErrorCode switch
            {
                SocketError.ConnectionRefused => $"The device at {host}:{port} refused the connection: it is not a network printer on port {port}, or its raw printing (9100) is off.",
                SocketError.HostNotFound or SocketError.NoData => "The printer name '" + host + "' was not found on the network.",
                _ => $"The printer at {host}:{port} cannot be reached ({Plain(se)})."
            };
            socket.Dispose();
            return null;
        }
        catch (Exception ex)
        {
            error = $"The printer at {host}:{port} cannot be reached ({ex.Message}).";
            socket.Dispose();
            return null;
        }
    }

    /// <summary>Asks the printer what it thinks is wrong with the paper, and says nothing at all unless it is sure. Most kitchen printers ignore the query or answer with garbage; in that case we report only that we could connect, rather than guessing.</summary>
    public static string Status(string host, int port)
    {
        Socket? socket = Connect(host, port, out string? why);
        // A printer that cannot be reached is reported as a failure, not as a status string.
        if (socket == null) throw new PrintFailedException(why ?? "");
        try
        {
            // The short timeouts keep a printer that never answers from blocking the check for
            // long.
            socket.ReceiveTimeout = 1000;
            socket.SendTimeout = 1000;

            static int? Ask(Socket s, byte n)
            {
                try
                {
                    s.Send([0x10, 0x04, n]);                // DLE EOT n - the printer's own, four-part status message
                    byte[] reply = new byte[1];
                    return s.Receive(reply) == 1 ? reply[0] : null;
                }
                catch (SocketException) { return null; }
            }

            // When the first query gets no reply, no status is claimed at all. The paper query is
            // asked only after a reply, and its silence is tolerated.
            int? printer = Ask(socket, 1);
            if (printer is null) return $"Connected to {host}:{port}. The printer does not report its status - use Test print to check it prints.";
            int? paper = Ask(socket, 4);

            // Offline is tested first, so a printer that is both offline and out of paper is
            // reported as offline.
            if (((int)printer & 0x08) != 0)
                return $"Connected to {host}:{port}, but the printer reports it is OFFLINE (cover open, paper out or an error).";
            if (paper is not null && ((int)paper & 0x60) != 0)
                return $"Connected to {host}:{port}, but the printer reports it is OUT OF PAPER.";
            if (paper is not null && ((int)paper & 0x0c) != 0)
                return $"Connected to {host}:{port}. The paper is nearly finished.";
            return $"Connected to {host}:{port}. The printer reports it is ready.";
        }
        finally
        {
            try { socket.Close(1); } catch { }
        }
    }

    private static string Plain(SocketException ex) => ex.SocketErrorCode switch
    {
        SocketError.ConnectionReset => "connection closed by the printer",
        SocketError.ConnectionAborted => "connection aborted",
        SocketError.TimedOut => "no answer in time",
        _ => ex.SocketErrorCode.ToString()
    };
}
