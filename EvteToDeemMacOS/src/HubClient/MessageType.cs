/*
 * Message type codes with fixed numeric values 1501 and 1504.
 */
namespace EvteTo.Deem.MacOS.HubClient;

public enum MessageType
{
    WFSetUpMessage = 1501,
    HMACFailureMessage = 1504
}
