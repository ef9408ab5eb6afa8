/*
 * Waits, with a result, until a command or response type is signalled.
 */
using System;

namespace Evraro.BelvaRo.TCPBridge
{
    public interface ITCPPeer
    {
        bool WaitCommandMutex(Type command);
        bool WaitResponseMutex(Type response);
    }
}
