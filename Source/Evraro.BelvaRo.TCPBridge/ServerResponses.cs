/*
 * Registry of the reply handlers a client needs, each created once here and indexed by its command
 * code through the Commands base constructor. A reply type left out of this list cannot be
 * dispatched on the client, because ProcessCommand finds no entry for its code.
 */
namespace Evraro.BelvaRo.TCPBridge
{
    public class ServerResponses : Commands
    {
        public override void InitCommandInstances()
        {
            m_CommandInstances.Add(new ConnectResponse());
            m_CommandInstances.Add(new AuthenticateResponse());
            m_CommandInstances.Add(new ExecuteQueryResponse());
            m_CommandInstances.Add(new ExecuteNonQueryResponse());
            m_CommandInstances.Add(new ExecuteScalarResponse());
            m_CommandInstances.Add(new GetTableSchemaResponse());
            m_CommandInstances.Add(new NewCallsResponse());
            m_CommandInstances.Add(new GetLocalDatabaseInfoResponse());
        }
    }
}
