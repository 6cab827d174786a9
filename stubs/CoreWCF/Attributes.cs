// Stands in for CoreWCF (not served by NuGet): the contract and behaviour attributes the data service uses.
namespace CoreWCF;

/// <summary>Marks an interface as a service contract; its operations are dispatched by the action
/// <c>{Namespace}/{interface name}/{operation}</c>.</summary>
[AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class, Inherited = false)]
public sealed class ServiceContractAttribute : Attribute
{
    public string Namespace { get; set; } = "http://tempuri.org/";
}

/// <summary>Marks a contract method as an operation served over the endpoint.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class OperationContractAttribute : Attribute
{
}

/// <summary>A fault detail type the operation may send back as a typed fault.</summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class FaultContractAttribute : Attribute
{
    public FaultContractAttribute(Type detailType) => DetailType = detailType;

    public Type DetailType { get; }
}

/// <summary>One service instance for every call.</summary>
public enum InstanceContextMode
{
    Single
}

/// <summary>Calls run at the same time on the one instance.</summary>
public enum ConcurrencyMode
{
    Multiple
}

/// <summary>How the service is run: this stand-in runs one instance with concurrent calls.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class ServiceBehaviorAttribute : Attribute
{
    public InstanceContextMode InstanceContextMode { get; set; }
    public ConcurrencyMode ConcurrencyMode { get; set; }
    /// <summary>When true, an unexpected exception's message goes to the caller in the fault.</summary>
    public bool IncludeExceptionDetailInFaults { get; set; }
}
