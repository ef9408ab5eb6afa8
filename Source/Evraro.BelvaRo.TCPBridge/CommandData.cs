/*
 * Pairs a command code with its raw payload bytes. PrepareCommand builds one on send and
 * Commands.ProcessCommand builds one on receipt. The constructor also decodes the whole payload as
 * code page 1252 text into StringParameters, including any zero terminators and binary fields.
 */
using System.Text;

namespace Evraro.BelvaRo.TCPBridge
{
    public class CommandData
    {
        private CommandCode m_ID;
        private byte[] m_ByteParameters;
        private string m_StringParameters;

        public CommandCode ID
        {
            get
            {
                return m_ID;
            }
        }

        public byte[] ByteParameters
        {
            get
            {
                return m_ByteParameters;
            }
        }

        public string StringParameters
        {
            get
            {
                return m_StringParameters;
            }
        }

        public CommandData(CommandCode id, byte[] byteParameters)
        {
            m_ID = id;
            m_ByteParameters = byteParameters;
            m_StringParameters = Encoding.GetEncoding(1252).GetString(byteParameters);
        }
    }
}
