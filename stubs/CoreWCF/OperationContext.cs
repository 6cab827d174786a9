// Stands in for CoreWCF (not served by NuGet): the per-call context an operation reads its request's
// headers and properties from.
using CoreWCF.Channels;

namespace CoreWCF
{
    /// <summary>The call being served; null outside a call.</summary>
    public sealed class OperationContext
    {
        private static readonly AsyncLocal<OperationContext?> s_current = new();

        internal OperationContext(System.ServiceModel.Channels.MessageHeaders headers, MessageProperties properties)
        {
            IncomingMessageHeaders = headers;
            IncomingMessageProperties = properties;
        }

        public static OperationContext? Current
        {
            get => s_current.Value;
            internal set => s_current.Value = value;
        }

        public System.ServiceModel.Channels.MessageHeaders IncomingMessageHeaders { get; }

        public MessageProperties IncomingMessageProperties { get; }
    }
}

namespace CoreWCF.Channels
{
    /// <summary>Properties of the incoming message, by name.</summary>
    public sealed class MessageProperties : Dictionary<string, object>
    {
    }

    /// <summary>Where the call came from; stored under <see cref="Name"/>.</summary>
    public sealed class RemoteEndpointMessageProperty
    {
        internal RemoteEndpointMessageProperty(string address) => Address = address;

        /// <summary>The key of this property in the incoming message's properties.</summary>
        public static string Name => typeof(RemoteEndpointMessageProperty).FullName!;

        /// <summary>The caller's IP address (an IPv4 caller in dotted form).</summary>
        public string Address { get; }
    }
}
