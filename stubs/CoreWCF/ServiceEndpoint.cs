// Stands in for CoreWCF (not served by NuGet): the dispatcher of one endpoint. It maps a SOAP 1.2 /
// WS-Addressing 1.0 request to its contract operation by Action, reads the wrapped parameters and writes
// the wrapped result (or a fault) with the DataContractSerializer, as a WCF client expects them.
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel.Channels;
using System.Xml;
using CoreWCF.Channels;
using Microsoft.Extensions.Logging;

namespace CoreWCF.Dispatcher;

internal sealed class ServiceEndpoint
{
    private const string AddressingFault = "http://www.w3.org/2005/08/addressing/fault";
    private readonly object _instance;
    private readonly bool _includeExceptionDetail;
    private readonly Dictionary<string, Operation> _operations = new();
    private readonly ILogger _log;

    public ServiceEndpoint(object instance, Type contract, NetTcpBinding binding, string address, ILogger log)
    {
        _instance = instance;
        _includeExceptionDetail = instance.GetType().GetCustomAttribute<ServiceBehaviorAttribute>()?.IncludeExceptionDetailInFaults ?? false;
        _log = log;
        Binding = binding;
        Address = address;
        var ns = contract.GetCustomAttribute<ServiceContractAttribute>()?.Namespace
                 ?? throw new InvalidOperationException(contract + " has no [ServiceContract].");
        // On an interface, Type.GetMethods lists only the methods declared on it. So operations of
        // inherited contracts are not served here, though WCF serves them.
        foreach (var method in contract.GetMethods().Where(m => m.IsDefined(typeof(OperationContractAttribute))))
        {
            var operation = new Operation(method, ns, $"{ns.TrimEnd('/')}/{contract.Name}/{method.Name}");
            _operations[operation.Action] = operation;
        }
    }

    public NetTcpBinding Binding { get; }

    public string Address { get; }

    /// <summary>Serves one request; the reply relates to the request's MessageId.</summary>
    public async Task<Message> DispatchAsync(Message request, RemoteEndpointMessageProperty caller)
    {
        Message reply;
        Operation? operation = null;
        try
        {
            // WCF answers an unknown action with an ActionNotSupported fault that reports a
            // ContractFilter mismatch. Here it becomes a plain Sender fault with this reason.
            if (!_operations.TryGetValue(request.Headers.Action ?? "", out operation))
                throw new System.ServiceModel.FaultException($"The service has no operation for the action '{request.Headers.Action}'.");
            var invoker = DispatchOperationRuntimeHelpers.GetOperationInvoker(operation.Method);
            var inputs = invoker?.AllocateInputs() ?? new object[operation.Inputs.Length];
            using (var reader = request.GetReaderAtBodyContents())
            {
                reader.ReadStartElement(operation.Method.Name, operation.Namespace);
                for (int i = 0; i < inputs.Length; i++)
                    if (reader.IsStartElement(operation.Inputs[i].Name, operation.Namespace))
                        inputs[i] = operation.Inputs[i].Serializer.ReadObject(reader, false)!;
            }
            OperationContext.Current = new OperationContext(request.Headers,
                new Channels.MessageProperties { [RemoteEndpointMessageProperty.Name] = caller });
            object? result = invoker != null
                ? (await invoker.InvokeAsync(_instance, inputs)).Item1
                : operation.Method.Invoke(_instance, BindingFlags.DoNotWrapExceptions, null, inputs, null);
            reply = Message.CreateMessage(request.Version, operation.Action + "Response", new ResultWriter(operation, result));
        }
        catch (System.ServiceModel.FaultException fault)
        {
            // A declared fault goes out with its detail and the action {operation action}{detail type}Fault,
            // which the client matches against its [FaultContract]s.
            var detail = fault.GetType().GetProperty("Detail")?.GetValue(fault);
            reply = detail == null
                ? Message.CreateMessage(request.Version, fault.Code, fault.Reason.ToString(), AddressingFault)
                : Message.CreateMessage(request.Version, fault.Code, fault.Reason.ToString(), detail,
                                        operation!.Action + detail.GetType().Name + "Fault");
        }
        catch (Exception exception)
        {
            _log.LogError(exception, "{Action} failed", request.Headers.Action);
            // With this setting, WCF also sends an ExceptionDetail as the fault's detail. Here
            // only the message goes out, as the reason.
            var reason = _includeExceptionDetail ? exception.Message
                : "The server was unable to process the request due to an internal error.";
            reply = Message.CreateMessage(request.Version, new System.ServiceModel.FaultCode("Receiver",
                new System.ServiceModel.FaultCode("InternalServiceFault", "http://schemas.microsoft.com/net/2005/12/windowscommunicationfoundation/dispatcher")),
                reason, AddressingFault);
        }
        reply.Headers.RelatesTo = request.Headers.MessageId;
        return reply;
    }

    private sealed class Operation(MethodInfo method, string ns, string action)
    {
        public MethodInfo Method { get; } = method;
        public string Namespace { get; } = ns;
        public string Action { get; } = action;
        public (string Name, DataContractSerializer Serializer)[] Inputs { get; } = method.GetParameters()
            .Select(p => (p.Name!, new DataContractSerializer(p.ParameterType, p.Name!, ns))).ToArray();
        public DataContractSerializer? Result { get; } = method.ReturnType == typeof(void) ? null
            : new DataContractSerializer(method.ReturnType, method.Name + "Result", ns);
    }

    /// <summary><c>&lt;{Op}Response xmlns=ns&gt;&lt;{Op}Result&gt;…&lt;/{Op}Result&gt;&lt;/{Op}Response&gt;</c>.</summary>
    private sealed class ResultWriter(Operation operation, object? result) : BodyWriter(true)
    {
        protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
        {
            writer.WriteStartElement(operation.Method.Name + "Response", operation.Namespace);
            // Only the return value is written. WCF also writes out and ref parameters into the
            // response wrapper.
            operation.Result?.WriteObject(writer, result);
            writer.WriteEndElement();
        }
    }
}
