// Stands in for CoreWCF (not served by NuGet): the net.tcp listener. It speaks .NET Message Framing
// ([MC-NMF]) in duplex mode with the binary session encoding (one encoder per connection for both
// directions) and serves the requests of a connection one after the other.
using System.Net;
using System.Net.Sockets;
using System.ServiceModel.Channels;
using System.Text;
using CoreWCF.Channels;
using CoreWCF.Dispatcher;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CoreWCF.Configuration;

internal sealed class NetTcpListener(IPEndPoint endpoint, ServiceBuilder services, ILogger<NetTcpListener> log) : BackgroundService
{
    // Record types and values of [MC-NMF] 2.2.3.
    private const byte VersionRecord = 0x00, ModeRecord = 0x01, ViaRecord = 0x02, KnownEncodingRecord = 0x03,
        SizedEnvelopeRecord = 0x06, EndRecord = 0x07, FaultRecord = 0x08, PreambleAckRecord = 0x0B, PreambleEndRecord = 0x0C;
    private const byte DuplexMode = 0x02, BinarySessionEncoding = 0x08;
    private const string FramingFaults = "http://schemas.microsoft.com/ws/2006/05/framing/faults/";

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        var listener = new TcpListener(endpoint);
        listener.Start();
        log.LogInformation("net.tcp listening on {Endpoint}", endpoint);
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync(stop);
                _ = ServeAsync(client, stop);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        finally { listener.Stop(); }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken stop)
    {
        using var connection = client;
        client.NoDelay = true;
        var remote = (IPEndPoint)client.Client.RemoteEndPoint!;
        var caller = new RemoteEndpointMessageProperty(
            (remote.Address.IsIPv4MappedToIPv6 ? remote.Address.MapToIPv4() : remote.Address).ToString());
        var output = client.GetStream();
        var input = new BufferedStream(output);
        try
        {
            var service = await ReadPreambleAsync(input, output, stop);
            if (service == null) return;
            var encoding = new BinaryMessageEncodingBindingElement();
            service.Binding.ReaderQuotas.CopyTo(encoding.ReaderQuotas);
            var encoder = encoding.CreateMessageEncoderFactory().CreateSessionEncoder();
            // With a pool size of 0, no reply buffer is kept for reuse. WCF's NetTcpBinding pools
            // buffers up to its MaxBufferPoolSize, and this binding has no such setting.
            var buffers = BufferManager.CreateBufferManager(0, service.Binding.MaxBufferSize);
            await output.WriteAsync(new[] { PreambleAckRecord }, stop);
            while (true)
            {
                byte record;
                using (var idle = Timeout(service.Binding.ReceiveTimeout, stop))
                    record = await ReadByteAsync(input, idle.Token);
                if (record != SizedEnvelopeRecord)
                {
                    // The End record is answered with one; anything else ends the connection.
                    if (record == EndRecord) await output.WriteAsync(new[] { EndRecord }, stop);
                    return;
                }
                int size = await ReadSizeAsync(input, stop);
                if (size < 0 || size > service.Binding.MaxReceivedMessageSize)
                {
                    await FaultAsync(output, "MaxMessageSizeExceededFault", stop);
                    return;
                }
                var data = new byte[size];
                await input.ReadExactlyAsync(data, stop);
                using var request = encoder.ReadMessage(new ArraySegment<byte>(data), buffers);
                using var reply = await service.DispatchAsync(request, caller);
                // Each reply is encoded whole into one buffer, as WCF does with buffered transfer.
                // WCF's net.tcp also offers streamed transfer, and this listener has no path for
                // it.
                var body = encoder.WriteMessage(reply, service.Binding.MaxBufferSize, buffers);
                using (var send = Timeout(service.Binding.SendTimeout, stop))
                    await output.WriteAsync(Record(SizedEnvelopeRecord, body), send.Token);
                buffers.ReturnBuffer(body.Array!);
            }
        }
        catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException)
        {
            log.LogDebug("net.tcp connection from {Caller} ended: {Message}", caller.Address, exception.Message);
        }
        catch (Exception exception)
        {
            log.LogWarning("net.tcp connection from {Caller} dropped: {Message}", caller.Address, exception.Message);
        }
    }

    /// <summary>Version, mode, via and encoding up to the Preamble End record; the endpoint of the via,
    /// or null when the connection is refused.</summary>
    private async Task<ServiceEndpoint?> ReadPreambleAsync(Stream input, Stream output, CancellationToken stop)
    {
        if (await ReadByteAsync(input, stop) != VersionRecord) return null;
        var major = await ReadByteAsync(input, stop);
        await ReadByteAsync(input, stop);
        if (major != 1) return await FaultAsync(output, "UnsupportedVersion", stop);
        if (await ReadByteAsync(input, stop) != ModeRecord) return null;
        if (await ReadByteAsync(input, stop) != DuplexMode) return await FaultAsync(output, "UnsupportedMode", stop);
        if (await ReadByteAsync(input, stop) != ViaRecord) return null;
        var via = new byte[await ReadSizeAsync(input, stop)];
        await input.ReadExactlyAsync(via, stop);
        if (await ReadByteAsync(input, stop) != KnownEncodingRecord || await ReadByteAsync(input, stop) != BinarySessionEncoding)
            return await FaultAsync(output, "ContentTypeInvalid", stop);
        // An Upgrade Request (transport security) is not served: security mode None only.
        if (await ReadByteAsync(input, stop) != PreambleEndRecord) return null;
        return services.Find(new Uri(Encoding.UTF8.GetString(via)).AbsolutePath) ?? await FaultAsync(output, "EndpointNotFound", stop);
    }

    private async Task<ServiceEndpoint?> FaultAsync(Stream output, string fault, CancellationToken stop)
    {
        log.LogWarning("net.tcp connection refused: {Fault}", fault);
        await output.WriteAsync(Record(FaultRecord, Encoding.UTF8.GetBytes(FramingFaults + fault)), stop);
        return null;
    }

    /// <summary>A record with a size: the type, the size in 7-bit groups (low first, high bit = more), the bytes.</summary>
    private static byte[] Record(byte type, ArraySegment<byte> payload)
    {
        using var record = new MemoryStream(payload.Count + 6);
        using var writer = new BinaryWriter(record);
        writer.Write(type);
        writer.Write7BitEncodedInt(payload.Count);
        writer.Write(payload);
        return record.ToArray();
    }

    private static async Task<int> ReadSizeAsync(Stream input, CancellationToken stop)
    {
        int size = 0;
        for (int shift = 0; shift < 35; shift += 7)
        {
            var part = await ReadByteAsync(input, stop);
            size |= (part & 0x7F) << shift;
            if (part < 0x80) return size;
        }
        throw new InvalidDataException("A record size is longer than five bytes.");
    }

    private static async Task<byte> ReadByteAsync(Stream input, CancellationToken stop)
    {
        var one = new byte[1];
        await input.ReadExactlyAsync(one, stop);
        return one[0];
    }

    private static CancellationTokenSource Timeout(TimeSpan timeout, CancellationToken stop)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(stop);
        source.CancelAfter(timeout);
        return source;
    }
}
