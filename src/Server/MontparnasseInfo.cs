using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SynSync.Common;
using SynTools;

namespace SynSync.Server
{
    /// <summary>
    /// Class used to describe a Montparnasse : the synchronisation server of another machine.
    /// </summary>
    public class MontparnasseInfo
    {
        /// <summary>
        /// Server unique ID of the Montparnasse
        /// </summary>
        public string MontparnasseGUID { get; internal set; }

        public IPAddress MontparnasseIP { get; set; }

        /// <summary>
        /// Port of the Montparnasse server
        /// </summary>
        public Int32 MontparnassePort { get; internal set; }

        /// <summary>
        /// Did the Montparnasse answer the last ping ?
        /// </summary>
        public bool IsAlive { get; set; }

        public bool IsConnected
        {
            get { return MontparnasseSocket != null && MontparnasseSocket.Connected; }
        }

        /// <summary>
        /// Socket connected to the Montparnasse server
        /// </summary>
        public Socket MontparnasseSocket { get; set; }

        private List<ClientInfo> _RelatedClients = new List<ClientInfo>();

        /// <summary>
        /// Clients connected to the Montparnasse
        /// </summary>
        public List<ClientInfo> RelatedClients
        {
            get { return _RelatedClients; }
            set { _RelatedClients = value ?? new List<ClientInfo>(); }
        }

        /// <summary>
        /// Reference to communication protocol
        /// </summary>
        public SocketHelper MontparnasseSocketHelper { get; set; }

        /// <summary>
        /// Constructor of MontparnasseInfo
        /// </summary>
        /// <param name="_sMontparnasseGUID">Server unique ID of the Montparnasse</param>
        /// <param name="_sMontparnasseIP">IP of the Montparnasse</param>
        /// <param name="_iPort">Port of the Montparnasse server</param>
        /// <param name="_bIsAlive">Are the last contact with the Montparnasse ? default value : FALSE</param>
        public MontparnasseInfo(string _sMontparnasseGUID, string _sMontparnasseIP, Int32 _iPort, bool _bIsAlive = false)
        {
            if (String.IsNullOrEmpty(_sMontparnasseGUID))
                throw new ArgumentNullException("_sMontparnasseGUID", "MontparnasseInfo.ctor() : Montparnasse GUID must be filled");

            this.MontparnasseGUID = _sMontparnasseGUID;
            this.MontparnasseIP = IPAddress.Parse(_sMontparnasseIP);
            this.MontparnassePort = _iPort;
            this.IsAlive = _bIsAlive;
            this.MontparnasseSocketHelper = new SocketHelper();
            this.MontparnasseSocketHelper.DefaultCommunicationTimeOut = 5;
        }

        /// <summary>
        /// Create the socket and connect it to the Montparnasse server
        /// </summary>
        /// <returns>TRUE if connected</returns>
        public bool CreateConnectSocket()
        {
            if (MontparnasseSocket != null)
                MontparnasseSocket.Close();

            Socket oSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                oSocket.BeginConnect(new IPEndPoint(MontparnasseIP, MontparnassePort), null, null)
                    .AsyncWaitHandle.WaitOne(MontparnasseSocketHelper.DefaultCommunicationTimeOut * 1000);
            }
            catch (SocketException) { }

            if (!oSocket.Connected)
            {
                Log.EcrireSyncServ(String.Format("MontparnasseInfo.CreateConnectSocket() : Cannot connect to montparnasse {0} ({1})", MontparnasseGUID, MontparnasseIP), Log.NIVEAULOG.MAXI);
                oSocket.Close();
                MontparnasseSocket = null;
                return false;
            }
            MontparnasseSocket = oSocket;
            return true;
        }

        /// <summary>
        /// Send the message to the Montparnasse
        /// </summary>
        /// <returns>TRUE if the Montparnasse answered</returns>
        public bool SendMessage(SyncMessage oMessage)
        {
            return SendMessageAndRetrieveResponse(oMessage) != null;
        }

        /// <summary>
        /// Ping the Montparnasse : alive when it answers PONG
        /// </summary>
        public void TestMontparnasse()
        {
            SyncMessage oResponse = SendMessageAndRetrieveResponse(new SyncMessage(String.Format("{0}|{1}", Const.CONST_DEFAULT_ASKALIVEMESSAGE, Server.ServerUniqueID), false, false));
            this.IsAlive = oResponse != null && oResponse.Message.Contains(Const.CONST_DEFAULT_RESPONSEALIVEMESSAGE);
        }

        /// <summary>
        /// Connect again to the Montparnasse and ping it
        /// </summary>
        public void TryConnect()
        {
            CreateConnectSocket();
            TestMontparnasse();
        }

        /// <summary>
        /// Ask the Montparnasse its clients : it answers with CLIENTINFOS
        /// </summary>
        public void AskUpdateMontparnasseRelatedClients()
        {
            SendMessage(new SyncMessage("GetClients", Server.ServerUniqueID, MontparnasseGUID));
        }

        private SyncMessage SendMessageAndRetrieveResponse(SyncMessage oMessage)
        {
            lock (this)
            {
                if (!IsConnected && !CreateConnectSocket())
                    return null;
                Socket oSocket = MontparnasseSocket;
                try
                {
                    return MontparnasseSocketHelper.SendMessageAndRetrieveResponse(oMessage, oSocket);
                }
                catch (Exception ex)
                {
                    Log.EcrireSyncServ(String.Format("MontparnasseInfo.SendMessage() : Cannot send message to montparnasse {0}. Exception : {1}", MontparnasseGUID, ex.ToString()), Log.NIVEAULOG.MAXI);
                    oSocket.Close();
                    MontparnasseSocket = null;
                    return null;
                }
            }
        }

        public override string ToString()
        {
            StringBuilder oBuilder = new StringBuilder();
            oBuilder.Append("Montparnasse Infos : " + Environment.NewLine);
            oBuilder.Append("\t GUID : " + this.MontparnasseGUID + Environment.NewLine);
            oBuilder.Append("\t IP : " + this.MontparnasseIP + Environment.NewLine);
            oBuilder.Append("\t Port : " + this.MontparnassePort + Environment.NewLine);
            oBuilder.Append("\t IsAlive ? " + this.IsAlive + Environment.NewLine);
            oBuilder.Append("\t Related clients : " + this.RelatedClients.Count + Environment.NewLine);
            oBuilder.Append("--------------END--------------" + Environment.NewLine);

            return oBuilder.ToString();
        }
    }
}
