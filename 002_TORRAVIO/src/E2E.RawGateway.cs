using System.Globalization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Restaurant.Contracts;
using TORRAVIO.Data;

namespace TORRAVIO;

/// <summary>
/// A connection to the data gateway that sends only the terminal key it is given (none without one)
/// and no session, so the end-to-end checks can read what the service answers such a caller.
/// </summary>
internal sealed class RawGateway : IDisposable
{
    private readonly ChannelFactory<IDataGateway> _factory;
    private readonly string _terminal;

    public RawGateway(string terminal = null)
    {
        _terminal = terminal;
        _factory = new ChannelFactory<IDataGateway>(new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue },
            new EndpointAddress(GatewayClient.EndpointAddress));
    }

    /// <summary>"OK " and the result, "REFUSED: " and the service's reason, or "ERROR: " when the call did not get through.</summary>
    public string Try<T>(Func<IDataGateway, T> call)
    {
        IDataGateway channel = _factory.CreateChannel();
        try
        {
            using (new OperationContextScope((IContextChannel)channel))
            {
                if (_terminal != null)
                    OperationContext.Current.OutgoingMessageHeaders.Add(
                        MessageHeader.CreateHeader(TerminalKey.HeaderName, "http://norrotec.in/restaurant/2026", _terminal));
                return "OK " + Convert.ToString(call(channel), CultureInfo.InvariantCulture);
            }
        }
        catch (FaultException<GatewayFault> fault) { return "REFUSED: " + (fault.Detail?.Message ?? fault.Message); }
        catch (FaultException fault) { return "REFUSED: " + fault.Message; }
        catch (Exception error) when (error is CommunicationException || error is TimeoutException) { return "ERROR: " + error.Message; }
        finally
        {
            try { ((ICommunicationObject)channel).Close(); } catch { ((ICommunicationObject)channel).Abort(); }
        }
    }

    public void Dispose()
    {
        try { _factory.Close(); } catch { _factory.Abort(); }
    }
}
