/*
 * Test helper that opens a new TCP connection on each Send to a fixed port and writes one UTF-8
 * message. The text can first be encrypted with SynSecure.Crypte using the shared key and vector.
 * The byte count is stored later by the async send callback.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SynSync.Tests
{
    public class TestClient
    {
        #region _____Variables de classe______

          private int SendPort { get; set; }
          public int BytesSent { get; set; }

          public TcpClient moTcpClient { get; set; }
          public int TimeOutFake { get; set; }
          public string ReceivedMessage;

        #endregion

        #region ___________Constructeurs__________

        public TestClient(int iSendPort)
        {
            this.SendPort = iSendPort;
        }

        /// <summary>
        /// The finalizer closes whatever connection the last Send left open.
        /// </summary>
        ~TestClient()
        {
            if (moTcpClient != null)
                moTcpClient.Close();
        }

        #endregion


        public void Send(string _sSendMessage, bool _bEncrypt = true, string _sIPToSend = "127.0.0.1")
        {
            // A previous connection is closed first, so at most one stays open.
            if (moTcpClient != null)
                moTcpClient.Close();
            moTcpClient = new TcpClient();
            try
            {
                // A failed connect closes the new TcpClient and rethrows to the test.
                moTcpClient.Connect(new IPEndPoint(IPAddress.Parse(_sIPToSend), SendPort));
            }
            catch
            {
                moTcpClient.Close();
                throw;
            }
            Socket oClientSocket = moTcpClient.Client;
            byte[] abBytesToSend = null;
            if (_bEncrypt)
            {
                abBytesToSend = Encoding.UTF8.GetBytes(SynSecure.Crypte.CrypteChaine(_sSendMessage, Const.CONST_KEY_CRYPTE, Const.CONST_VECTOR_CRYPTE));
            }
            else
                abBytesToSend = Encoding.UTF8.GetBytes(_sSendMessage);
            

            // BeginSend returns at once; BytesSent is set later in the callback, so reading it
            // right after Send can still show the previous value. The connection stays open until
            // the next Send or finalisation.
            oClientSocket.BeginSend(abBytesToSend, 0, abBytesToSend.Length, SocketFlags.None,
                delegate(IAsyncResult ar) { BytesSent = oClientSocket.EndSend(ar); }, null);
        }
        
    }
}
