// Stands in for CoreWCF (not served by NuGet): the net.tcp binding settings the listener honours.
using System.Xml;

namespace CoreWCF;

/// <summary>Transport security of the binding; only none is served here.</summary>
public enum SecurityMode
{
    None
}

/// <summary>net.tcp with .NET Message Framing and the binary session encoder.</summary>
public sealed class NetTcpBinding
{
    public NetTcpBinding(SecurityMode securityMode)
    {
    }

    /// <summary>Largest request accepted; a larger one ends the connection with a framing fault.</summary>
    public long MaxReceivedMessageSize { get; set; } = 65536;
    /// <summary>Largest reply buffer written.</summary>
    public int MaxBufferSize { get; set; } = 65536;
    /// <summary>How long writing a reply may take.</summary>
    public TimeSpan SendTimeout { get; set; } = TimeSpan.FromMinutes(1);
    /// <summary>How long a connection may wait idle for its next message before it is closed.</summary>
    public TimeSpan ReceiveTimeout { get; set; } = TimeSpan.FromMinutes(10);
    public XmlDictionaryReaderQuotas ReaderQuotas { get; } = new();
}
