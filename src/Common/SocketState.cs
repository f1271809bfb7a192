using System.Net.Sockets;

namespace SynSync.Common
{
    public class SocketState
    {
        // Reception par morceaux (Taille MAX TCP/IP ~= 64ko)
        /// <summary>
        /// 128 ko : taille max tranfer VB /EWP
        /// </summary>
        public byte[] abBuffer = new byte[128 * 1024];
        public Socket moWorkingSocket;
    }
}
