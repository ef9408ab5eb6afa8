/*
 * Marker base class for the request commands that a client sends to the server.
 */
namespace Evraro.BelvaRo.TCPBridge
{
    public abstract class ClientCommand : Command
    {
    }
}
