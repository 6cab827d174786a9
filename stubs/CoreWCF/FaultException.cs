// Stands in for CoreWCF (not served by NuGet): typed faults, built on System.ServiceModel's fault types
// so the dispatcher can turn them into SOAP faults with their detail.
namespace CoreWCF;

/// <summary>The human-readable text of a fault.</summary>
public sealed class FaultReason
{
    public FaultReason(string text) => Text = text;

    public string Text { get; }
}

/// <summary>A fault that reaches the caller with its detail, as declared by [FaultContract].</summary>
public class FaultException<TDetail> : System.ServiceModel.FaultException<TDetail>
{
    public FaultException(TDetail detail, FaultReason reason)
        : base(detail, new System.ServiceModel.FaultReason(reason.Text))
    {
    }
}
