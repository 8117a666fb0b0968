/*
 * Names the connection and pairing phases a Connector can be in.
 */
namespace AgentPlatform.Connector;

public enum ConnectorState
{
    Disconnected,
    Connecting,
    Connected,
    PairingRequired,
    PairingApproved,
}
