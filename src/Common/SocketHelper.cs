using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace SynSync.Common
{
    /// <summary>
    /// Class used to bring a standard way to communicate and definition protocol on the network
    /// </summary>
    public class SocketHelper
    {
        /// <summary>
        /// Backing field for DefaultCommunicationTimeOut. Zero here, including the unset default,
        /// is read back as 30 by the getter.
        /// </summary>
        private int _DefaultCommunicationTimeOut;
        /// <summary>
        /// Time out used when a message is sent or retrieved
        /// </summary>
        public int DefaultCommunicationTimeOut 
        {
            get
            {
                // Any value of 0 or less reads as 30. Callers use it as seconds in TimeSpan(0, 0,
                // x) and in Poll (x * 1,000,000 microseconds).
                if (_DefaultCommunicationTimeOut > 0)
                    return _DefaultCommunicationTimeOut;
                else
                    return 30;
            }
            set
            {
                // A negative value is stored as 30. Zero is stored as is, but the getter still
                // returns 30 for it.
                if (value < 0) _DefaultCommunicationTimeOut = 30;
                else _DefaultCommunicationTimeOut = value;
            }
        }

        /// <summary>
        /// Address SendMessageToLocalPort connects to. It is filled once, in the constructor.
        /// </summary>
        private string msMonIp;

        /// <summary>
        /// Default constructor
        /// </summary>
        public SocketHelper()
        {
            // On récupère l'ip de la machine sur laquelle nous sommes
            syncom.SynCom oSyncom = new syncom.SynCom();
            msMonIp = oSyncom.GetMonIp(); 
        }

        /// <summary>
        /// Tyr to broadcast a message to loopback adapter on a specified port
        /// </summary>
        /// <param name="oClearMessage">Original Message not serialized</param>
        /// <param name="iPort">Local port (loopback) used to send the order, > 0</param>
        /// <param name="sExpectedResponse">Default expected response, could result a bool value. Default value = empty string</param>
        /// <returns>TRUE if result is OK (ou others circonstance cf. sExpectedResponse). FALSE, else</returns>
        public bool SendMessageToLocalPort(SyncMessage oClearMessage, Int32 iPort, string sExpectedResponse = "")
        {
            if (oClearMessage == null) throw new ArgumentNullException("oClearMessage", "Server.SendMessageToLocalPort() : Message must not be null");
            // Port must be strictly positive. Zero is rejected too, whatever the message text
            // says.
            if (iPort <= 0) throw new ArgumentException(String.Format("Server.SendMessageToLocalPort() : Port value is not correct (must be greater or equal to 0). Actual {0}", iPort), "iPort");
            
            bool bRetour = true;

            try
            {
                // Opens a new TCP connection for this one message. A null reply means the exchange
                // gave no response in time.
                SyncMessage oMessageRetour = ConnectSendMessageAndRetrieveResponse(oClearMessage, msMonIp, iPort);
                // Si oMessageRetour = NULL, cela signifie qu'une erreur est survenue
                if (oMessageRetour == null) return false;
                // A non-empty reply succeeds when no response is expected (null or empty
                // sExpectedResponse) or when it matches exactly. An empty reply always gives
                // false.
                if (!String.IsNullOrEmpty(oMessageRetour.Message))
                    bRetour = String.IsNullOrEmpty(sExpectedResponse) || oMessageRetour.Message == sExpectedResponse;
                else
                    return !String.IsNullOrEmpty(oMessageRetour.Message);
            }
            catch (Exception ex)
            {
                bRetour = false;
                // Every failure, including argument checks in the callee, resurfaces as a plain
                // Exception carrying the port and the inner exception text.
                throw new Exception(String.Format("SocketHelper.SendMessageToLocalPort() : Exception. Cannot broadcast to local port {0}. ", iPort) + ex.ToString());
            }

            return bRetour;
        }

        /// <summary>
        /// Send the provided message / order to the remote end point of the socket
        /// </summary>
        /// <param name="oMessage">Message to send to server.</param>
        /// <param name="oSocketMessage">Socket that manage the connection with the client.</param>
        /// <returns></returns>
        public bool SendMessage(SyncMessage oMessage, Socket oSocketMessage)
        {
            if (oMessage == null) throw new ArgumentNullException("oMessage", "SocketHelper.SendMessage : Message provided cannot be NULL");
            if (oSocketMessage == null) throw new ArgumentNullException("oSocketMessage", "SocketHelper.SendMessage : Socket provided is NULL, treatment cannot be done");
            // The remote end point is required up front because the catch block reads its address
            // and port to build the error message.
            if (oSocketMessage.RemoteEndPoint == null) throw new ArgumentException("oSocketMessage", "SocketHelper.SendMessage : Remote end point cannot be null");

            IPEndPoint oRemoteEndPoint = oSocketMessage.RemoteEndPoint as IPEndPoint;
            Int32 iSendBytesNb = 0;

            try
            {
                // Stamped before serializing, so the bytes on the wire carry this send time.
                oMessage.SendTime = DateTime.Now;
                byte[] aMsg = Tools.BinarySerialize(oMessage);
                IAsyncResult iAsyncSend = oSocketMessage.BeginSend(aMsg, 0, aMsg.Length, SocketFlags.None, null, null);
                // Waits at most DefaultCommunicationTimeOut seconds. On timeout EndSend is not
                // called, and the method returns false with no exception.
                bool bWaitForASend = iAsyncSend.AsyncWaitHandle.WaitOne(new TimeSpan(0, 0, DefaultCommunicationTimeOut));

                if (bWaitForASend)
                {
                    SocketError oError;
                    iSendBytesNb = oSocketMessage.EndSend(iAsyncSend, out oError);
                    // We ensure that we have sent some bytes
                    if (iSendBytesNb == 0)
                        throw new Exception("Error during send. Socket Error : " + oError.ToString());
                }
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("SocketHelper.SendMessage : Cannot send message to {0} on port {1}. Exception : {2}", oRemoteEndPoint.Address.ToString(), oRemoteEndPoint.Port, ex.ToString()));
            }

            // True only when EndSend reported at least one byte sent.
            return (iSendBytesNb > 0);
        }
                       


        /// <summary>
        /// Connect to the server (ip, port), send the message and retrieve the response (if any).
        /// </summary>
        /// <param name="oMessage">Message to send.</param>
        /// <param name="sIP">Server's ip</param>
        /// <param name="iPort">Server's port</param>
        /// <param name="iReceivePort">Port used to locally send the result of the message (to loopback adapter)</param>
        /// <returns>Response if any, NULL</returns>
        public SyncMessage ConnectSendMessageAndRetrieveResponse(SyncMessage oMessage, string sIP, int iPort, int iReceivePort = 0)
        {
            if (oMessage == null) throw new ArgumentNullException("oMessage", "SocketHelper.SendMessageAndRetrieveReponse : Message provided cannot be NULL");
            if (String.IsNullOrEmpty(sIP)) throw new ArgumentNullException("sIP", "SocketHelper.SendMessageAndRetrieveReponse : IP provided cannot be NULL nor empty");
            if (iPort <= 0) throw new ArgumentNullException("iPort", String.Format("SocketHelper.SendMessageAndRetrieveReponse : Port provided is not correct (must be greater or equal to 0). Actual {0}", iPort));

            try
            {
                IPAddress oIpAddress;
                // Only a literal IP address is accepted. Host names fail TryParse and are
                // rejected.
                bool bIPAddress = IPAddress.TryParse(sIP, out oIpAddress);
                if (!bIPAddress) throw new ArgumentException("sIP", String.Format("SocketHelper.SendMessageAndRetrieveReponse : IP provided seems not be in correct format. Actual {0}", sIP));


                // The client is disposed as soon as the response is returned, so each call uses
                // and closes its own connection.
                using (TcpClient oClient = new TcpClient())
                {
                    oClient.Connect(new IPEndPoint(oIpAddress, iPort));
                    Socket oSocket = oClient.Client;
                    // Timeout pour la réception
                    oSocket.ReceiveTimeout = DefaultCommunicationTimeOut;

                    // Any exception from the exchange is wrapped below with the ip and port.
                    return SendMessageAndRetrieveResponse(oMessage, oSocket);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("SocketHelper.SendMessageAndRetrieveReponse() : Exception. Cannot send message to ip {0} on port {1}. {2}", sIP, iPort, ex.ToString()));
            }
        }

        /// <summary>
        /// Send the provided message / order to a remote host and retrieve its response (waiting at most DefaultCommunicationTimeOut seconds for each step. Retrieving the response by reads of 128KB at most)
        /// </summary>
        /// <param name="oMessage">Message to send to server.</param>
        /// <param name="oSocketMessage">Socket that manage the connection with the client.</param>
        /// <returns></returns>
        public SyncMessage SendMessageAndRetrieveResponse(SyncMessage oMessage, Socket oSocketMessage)
        {
            if (oMessage == null) throw new ArgumentNullException("sMessage", "SocketHelper.SendMessageAndRetrieveResponse : Message provided cannot be NULL nor empty");
            if (oSocketMessage == null) throw new ArgumentNullException("oSocketMessage", "SocketHelper.SendMessageAndRetrieveResponse : Socket provided is NULL, treatment cannot be done");

            SyncMessage oResponseMessage = null;

            try
            {
                oMessage.SendTime = DateTime.Now;
                byte[] aMsg = Tools.BinarySerialize(oMessage);
                IAsyncResult iAsyncSend = oSocketMessage.BeginSend(aMsg, 0, aMsg.Length, SocketFlags.None, null, null);
                // If the send does not complete within the timeout, nothing is read and the method
                // returns null.
                bool bWaitResultSend = iAsyncSend.AsyncWaitHandle.WaitOne(new TimeSpan(0, 0, DefaultCommunicationTimeOut));

                if (bWaitResultSend)
                {
                    SocketError oError;
                    int iSendNb = oSocketMessage.EndSend(iAsyncSend, out oError);
                    if (iSendNb > 0)
                    {
                        // Checks Available every 50 ms for up to DefaultCommunicationTimeOut
                        // seconds. With 30 s that is at most 600 checks before the
                        // TimeoutException.
                        if (RetryUntilSuccessOrTimeout(() => oSocketMessage.Available > 0, new TimeSpan(0, 0, DefaultCommunicationTimeOut), 50))
                        {
                            int iByteRead = 0;
                            // 131072 = 128 * 1024. Larger messages are completed by
                            // ReceiveMessage.
                            byte[] aBytes = new byte[131072]; // 128 Ko

                            IAsyncResult iAsyncRead = oSocketMessage.BeginReceive(aBytes, 0, aBytes.Length, SocketFlags.None, out oError, null, null);
                            // If the read does not complete within the timeout, the method returns
                            // null instead of throwing.
                            bool bWaitResultRead = iAsyncRead.AsyncWaitHandle.WaitOne(new TimeSpan(0, 0, DefaultCommunicationTimeOut));

                            if (bWaitResultRead)
                            {
                                iByteRead = oSocketMessage.EndReceive(iAsyncRead, out oError);
                                if (iByteRead > 0)
                                {
                                    // Deserialize response into SyncMessage
                                    try
                                    {
                                        // Only the first chunk is read here. ReceiveMessage pulls
                                        // any remaining parts from the same socket.
                                        oResponseMessage = ReceiveMessage(aBytes, iByteRead, oSocketMessage);
                                    }
                                    catch (Exception ex)
                                    {
                                        throw new Exception("SocketHelper.SendMessageAndRetrieveResponse() : Decrypt received data error. Exception : " + ex.ToString());
                                    }
                                }
                                else
                                    throw new Exception("SocketHelper.SendMessageAndRetrieveResponse() : No bytes received. Socket Error code : " + oError.ToString());
                            }
                        }
                        else
                            throw new TimeoutException(String.Format("SocketHelper.SendMessageAndRetrieveResponse() : Socket cannot receive any data (wait for {0} secs)",  DefaultCommunicationTimeOut));
                    }
                    else // Pas d'envoi ?
                        throw new Exception("SocketHelper.SendMessageAndRetrieveResponse() : No bytes sent. Socket Error code : " + oError.ToString());
                }
            }
            catch
            {
                // Rethrows without wrapping, so callers get the original exception and stack.
                throw;
            }

            return oResponseMessage;
        }

        /// <summary>
        /// Deserialize the message whose first bytes are already read, reading the rest from the socket when it comes in several parts
        /// (waiting at most DefaultCommunicationTimeOut seconds for each part)
        /// </summary>
        /// <param name="aBytes">Buffer holding the bytes already read, used for the next reads</param>
        /// <param name="iByteRead">Number of bytes already read</param>
        /// <param name="oSocketMessage">Socket the message comes from</param>
        /// <returns>The message received</returns>
        public SyncMessage ReceiveMessage(byte[] aBytes, int iByteRead, Socket oSocketMessage)
        {
            // Accumulates every part received so far. Each attempt deserializes from the first
            // byte.
            using (MemoryStream msStream = new MemoryStream())
            {
                msStream.Write(aBytes, 0, iByteRead);
                // Ends either with a message, or by rethrowing the last deserialization error.
                // That happens when no data arrives within the timeout or the peer closes (Receive
                // returns 0). With a 5 s timeout, Poll waits 5,000,000 microseconds per part.
                while (true)
                {
                    try
                    {
                        // A failed attempt leaves the position mid-stream, so rewind before every
                        // try.
                        msStream.Position = 0;
                        // The SyncMessage binder limits the types that can be created to its
                        // allowlist in BindToType.
                        return (SyncMessage)(new BinaryFormatter() { Binder = new SyncMessage() }).Deserialize(msStream);
                    }
                    catch
                    {
                        // Message not complete : wait for its next part
                        if (!oSocketMessage.Poll(DefaultCommunicationTimeOut * 1000000, SelectMode.SelectRead) || (iByteRead = oSocketMessage.Receive(aBytes)) == 0)
                            throw;
                        // Append the new part after everything already buffered. aBytes is reused
                        // as the receive buffer.
                        msStream.Position = msStream.Length;
                        msStream.Write(aBytes, 0, iByteRead);
                    }
                }
            }
        }

        /// <summary>
        /// Sleeps first, then tests. The first test runs only after iWaitTime ms, and false is
        /// returned if the test never succeeds.
        /// </summary>
        private bool RetryUntilSuccessOrTimeout(Func<bool> oTestingMethod, TimeSpan oTimeOut, int iWaitTime)
        {
            bool bSuccess = false;
            // iCpt counts nominal sleep time, not elapsed time. With 5 s and 50 ms the test runs
            // at most 100 times.
            for (int iCpt = 0; !bSuccess && iCpt < oTimeOut.TotalMilliseconds; iCpt += iWaitTime, bSuccess = oTestingMethod())
                Thread.Sleep(iWaitTime);

            return bSuccess;
        }

    }
}
