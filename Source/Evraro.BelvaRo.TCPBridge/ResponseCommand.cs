/*
 * Marker base class for the reply commands that the server sends back to a client.
 */
namespace Evraro.BelvaRo.TCPBridge
{
    public abstract class ResponseCommand : Command
    {
    }
}
