using App.Pipes;

namespace Messaging
{
    public class ConnectionContext
    {
        public SocketTcpMedia socketclient;

        public string protocol;

        public ConnectionBase media;

        public string uniqueConnId;

        public ConnectionContext(SocketTcpMedia client, string protocolName, string connectionId)
        {
            socketclient = client;
            media = client;
            protocol = protocolName;
            uniqueConnId = connectionId;
        }
    }
}
