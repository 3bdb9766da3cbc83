/*
 * Holds one accepted TCP client together with its protocol name and unique connection id.
 */
namespace Norvinia.Media
{
    /// <summary>
    /// Structure to hold client info
    /// </summary>
    public class SocketTcpServerClientInfo
    {
        public MediaSocketTcpClient socketclient;
        public string protocol;
        public IMediaInterface media;
        public string uniqueConnId;

        /// <summary>
        /// socketclient and media are the same object, typed two ways.
        /// </summary>
        public SocketTcpServerClientInfo(MediaSocketTcpClient cli, string protocolStr, string connId)
        {
            this.socketclient = cli;
            this.media = cli;
            this.protocol = protocolStr;
            this.uniqueConnId = connId;
        }
    }
}
