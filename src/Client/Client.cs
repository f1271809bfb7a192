/*
 * Keeps a TCP link from this process to a sync server at the address returned by SynCom.GetMonIp,
 * and also listens on a local port so the server can push messages back. Outgoing text goes
 * through Send, which reconnects if needed and, for XML, drops messages whose sender is not
 * registered. It then goes to SendMessage, which sends a SyncMessage through SocketHelper and
 * waits for the reply. A background thread in ListenServer accepts server connections one at a
 * time; ReceiveData reads each one once and TreatResponse acknowledges and dispatches it to XML
 * processing, the known-client list or OnMessageReceived. Two 30-second timers write a heartbeat
 * file and re-ping the server, starting it through SynCom when no alive reply comes back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using syncom;
using SynSecure;
using SynSql;
using SynSync.Common;
using SynSync.Server;
using SynTools;
using SynXML;
using SynRegister;

namespace SynSync.Client
{
    public partial class Client : ISynClient
    {
        /// <summary>
        /// Signature of OnXmlWDCommand handlers: a name and a parameter string in, a bool out.
        /// </summary>
        public delegate bool WDDllCommand(string ch_V_Name, string ch_V_Params);

        #region _____Variables de classe______



        /// <summary>
        /// Returned by ServerDefaultSocketPort whenever the stored server port is 0 or negative.
        /// </summary>
        public const int CONST_DEFAUT_SOCKET_PORT_SERVER_SEND = 5959;
        public const int CONST_DEFAULT_SOCKET_QUEUE_LENGTH = 100;
        /// <summary>
        /// Size of the one buffer that AcceptSocket allocates per accepted connection; ReceiveData
        /// passes ReceiveMessage the byte count actually read, not this size.
        /// </summary>
        public const int CONST_DEFAULT_BUFFER_SIZE = 1024 * 128;

        /// <summary>
        /// Returned by DefaultTimeoutForCommunication while no positive value has been set.
        /// </summary>
        public const int CONST_DEFAULT_SECONDS_TIMEOUT_FOR_SERVERCOMMUNICATION = 30;
        /// <summary>
        /// Seconds CreateConnectSocketToServer waits for BeginConnect before it checks Connected.
        /// </summary>
        public const int CONST_DEFAULT_SECONDS_TIMEOUT_FOR_CONNECT = 10;

        public static object XML_LockObject = new object();

        private SynConfig o_SynConfig;

        /// <summary>
        /// 0 means "use the default port"; the ServerDefaultSocketPort getter maps it to 5959.
        /// </summary>
        private int _ServerDefaultSocketPort;
        /// <summary>
        /// 0 from the constructor starts the random free-port search; the value ends up in the ping
        /// sent by Connect so the server knows where to call back.
        /// </summary>
        private int _ListenDefaultSocketPort;

        // Threads
        private Thread ListeningThread;
        /// <summary>
        /// Loop condition of ListenServer; set true before the listener thread starts and false
        /// first thing in Dispose.
        /// </summary>
        public bool IsListening { get; set; }
        public string MyGUID { get; private set; }

        /// <summary>
        /// 0 means unset; the setter never stores 0 or a negative value.
        /// </summary>
        private int _DefaultTimeoutForCommunication;

        /// <summary>
        /// Hand-off between ListenServer and AcceptSocket: the loop waits on it after posting an
        /// accept, and AcceptSocket sets it, so at most one accept is pending at a time.
        /// </summary>
        private ManualResetEvent moWaiterReceive;
        private System.Timers.Timer timer_Client_AutoLog;
        private System.Timers.Timer timer_Server_Test;

        public event WDDllCommand OnXmlWDCommand;
        #endregion

        #region ________Constructeurs_____________

        /// <summary>
        /// Communication Client -> Server
        /// </summary>
        /// <param name="iServerSocketPort">Port used by server for communications</param>
        /// <param name="bAutoStart">Automatically launch socket listening ?</param>
        public Client(string sAppliClientGUID, int iServerSocketPort, int iLocalPortForSend, bool bAutoStart = true)
            : this(sAppliClientGUID, bAutoStart, iServerSocketPort, iLocalPortForSend)
        {
            // Runs after the whole low-level constructor; the setter throws ArgumentException for
            // 0 or less, so this overload needs an explicit positive port even though the
            // low-level constructor would accept 0.
            ListenDefaultSocketPort = iLocalPortForSend;
        }
        /// <summary>
        /// Communication Client -> Server
        /// </summary>
        /// <param name="iServerSocketPort">Port used by server for communications</param>
        /// <param name="bAutoStart">Automatically listen for socket</param>
        public Client(string sAppliClientGUID, int iServerSocketPort, bool bAutoStart = true)
            : this(sAppliClientGUID, bAutoStart, iServerSocketPort)
        {
            // The setter throws for 0 or less, so unlike the low-level constructor this overload
            // does not accept 0 as "default port".
            ServerDefaultSocketPort = iServerSocketPort;
        }

        public readonly string CONST_DEFAULT_CLIENT_PING = Const.CONST_DEFAULT_CLIENT_PING;
        /// <summary>
        /// Seconds between heartbeat-file writes; multiplied by 1000 because Timer takes
        /// milliseconds.
        /// </summary>
        private readonly int CONST_TIMER_CLIENT_AUTOLOG_SECONDS = 30;
        /// <summary>
        /// Seconds between server alive tests in TestActivity.
        /// </summary>
        private readonly int CONST_TIMER_CLIENT_SERVER_TEST_SECONDS = 30;

        /// <summary>
        /// LOW LEVEL constructor used by other constructors.
        /// </summary>
        /// <param name="iServerSocketPort">Port used by server for communications, 0 : default port</param>
        /// <param name="iLocalPortForSend">Local port listened for the server, 0 : a free port</param>
        public Client(string sAppliClientGUID, bool bAutoStart = true, int iServerSocketPort = 0, int iLocalPortForSend = 0)
        {
            // Checked before any socket, thread or timer is created, so a failed construction
            // leaves nothing running.
            if (string.IsNullOrEmpty(sAppliClientGUID)) 
            {
            	throw new ArgumentNullException("sAppliClientGUID", "Client.ctor() : ClientGUID Must be filled");
            }
            MyGUID = sAppliClientGUID;
            _ServerDefaultSocketPort = iServerSocketPort;
            _ListenDefaultSocketPort = iLocalPortForSend;

            this.moSocketHelper = new SocketHelper();
          moSocketHelper.DefaultCommunicationTimeOut = 2;
            o_SynConfig = new SynConfig();
            this.cl_KnownClients = new List<ClientInfo>();
            this.cl_FoundStatusMessages = new List<SyncMessage>();
            // 30 * 1000 = 30000 ms; both timers are only started at the end of the constructor.
            this.timer_Client_AutoLog = new System.Timers.Timer(this.CONST_TIMER_CLIENT_AUTOLOG_SECONDS * 1000);
            this.timer_Server_Test = new System.Timers.Timer(this.CONST_TIMER_CLIENT_SERVER_TEST_SECONDS * 1000);

            #region Get a port available locally for our ListenSocket
            // The search runs only when the caller gave no positive port.
            bool bo_l_PortOK = iLocalPortForSend > 0;
            var oRandomTemp = new Random();
            while (!bo_l_PortOK)
            {
                try
                {
                    // Next(9000, 10000) yields 9000 to 9999. If Start throws because the port is
                    // taken, the catch retries with a new number. The trial listener binds
                    // loopback and is stopped at once, whereas ListenServer later binds the
                    // GetMonIp address, so the port is only known to have been free at this
                    // moment.
                    int iPortTemp = oRandomTemp.Next(9000, 10000);
                    var oTcpListener = new TcpListener(IPAddress.Loopback, iPortTemp);
                    oTcpListener.Start();
                    bo_l_PortOK = true;
                    ListenDefaultSocketPort = iPortTemp;
                    oTcpListener.Stop();
                }
                catch
                {
                    bo_l_PortOK = false;
                } 
            }
            #endregion

            // Must be true before the thread starts, or the ListenServer loop would exit at once.
            this.IsListening = true;
            moWaiterReceive = new ManualResetEvent(false);

            // Without bAutoStart no listener runs, yet Connect still advertises
            // ListenDefaultSocketPort to the server.
            if (bAutoStart)
            {
                Log.EcrireSyncClient("Client Started", Log.NIVEAULOG.Normal, MyGUID);
                ListeningThread = new Thread(new ThreadStart(ListenServer));
                ListeningThread.Start();
            }
            // A failed connect is not an error here: it leaves SocketSendToServer null and Send or
            // Connect retries later.
            CreateConnectSocketToServer();

            this.ClearOldLogs();

            // Handlers are attached and timers started last, so a tick never sees uninitialised
            // fields.
            this.timer_Client_AutoLog.Elapsed += new ElapsedEventHandler(this.ActivityAutoLog);
            this.timer_Client_AutoLog.AutoReset = true;
            this.timer_Client_AutoLog.Start();
            this.timer_Server_Test.Elapsed += new ElapsedEventHandler(this.TestActivity);
            this.timer_Server_Test.AutoReset = true;
            this.timer_Server_Test.Start();
        }

        /// <summary>
        /// Asks the host at sIp, over HTTP on port 5555, for an identifier and keeps the
        /// MONTPARNASSES table in step. With no row for that GUID a row is inserted; with a row
        /// holding another address it is updated; with the same address nothing changes. An invalid
        /// address or an empty reply without ':' returns silently, and SQL errors are logged, not
        /// thrown.
        /// </summary>
        public void AddOrUpdateMontparnasse(string sIp)
        {
            IPAddress ipadr;

            if (string.IsNullOrEmpty(sIp) || !IPAddress.TryParse(sIp, out ipadr))
                return;

            var sc = new SynCom();
            string htmlRemote = sc.httprequete("http://" + sIp + ":5555/SERVEUR");

            if (string.IsNullOrEmpty(htmlRemote) || !htmlRemote.Contains(":"))
                return;

            // Keeps only the text between the first and second ':'; for example, "ID:abc:1" gives
            // "abc".
            htmlRemote = htmlRemote.Split(':')[1];
            // Single quotes are doubled because the GUID is pasted into SQL literals below.
            string sGuidSql = htmlRemote.Replace("'", "''");

            try
            {
                // First column of the first row, or null when no row matches.
                var currentIP = ClassSQL.ExecuteAvecRetour("SELECT MONTPARNASSE FROM MONTPARNASSES WHERE GUID='" + sGuidSql + "'").Select(m => m[0].ToString()).FirstOrDefault();
                if (!string.IsNullOrEmpty(currentIP) && currentIP != sIp)
                {
                    //update
                    ClassSQL.Execute(string.Format("UPDATE MONTPARNASSES SET MONTPARNASSE = '{0}' WHERE GUID = '{1}'", sIp, sGuidSql));
                }
                else if (string.IsNullOrEmpty(currentIP)) {
                    //add 
                    ClassSQL.Execute("INSERT INTO MONTPARNASSES (MONTPARNASSE, GUID) VALUES('" + sIp + "','" + sGuidSql + "');");
                }
            }
            catch (Exception ex)
            {
                Log.EcrireSyncClient("FormClient.AddMontparnasse() : Error during SQL processing. Exception " + ex.ToString(), Log.NIVEAULOG.Erreur, MyGUID);
            }
        }

        #endregion

        #region _________Proprietes_________

        public event MessageReceived OnMessageReceived;

        /// <summary>
        /// Frames, sends and reads SyncMessages; used both for requests on SocketSendToServer and
        /// for replies on accepted server connections.
        /// </summary>
        private SocketHelper moSocketHelper { get; set; }
        #region ___Etats d'écoute de Server___

        /// <summary>
        /// Port par défaut utilisé pour l'envoi au server
        /// </summary>
        public int ServerDefaultSocketPort {
            get
            {
                // Any non-positive stored value falls back to the constant, so this getter never
                // returns 0.
                if (_ServerDefaultSocketPort <= 0)
                    return CONST_DEFAUT_SOCKET_PORT_SERVER_SEND;
                return _ServerDefaultSocketPort;
            }
            set 
            { 
                if(value > 0)
                    _ServerDefaultSocketPort = value;
                else throw new ArgumentException(string.Format("ServerDefaultSocketPort.setter : Bad port value ! {0}", value));
            }
        }

        /// <summary>
        /// Port par défaut sur la machine locale pour le Listen du Server
        /// </summary>
        public int ListenDefaultSocketPort
        {
            get { return _ListenDefaultSocketPort; }
            set 
            {
                if (value > 0)
                    _ListenDefaultSocketPort = value;
                else throw new ArgumentException(string.Format("ListeDefaultSocketPort.setter : Bad port value ! {0}", value));
            }
        }

        /// <summary>
        /// Null means "not connected"; CreateConnectSocketToServer recreates it, and TestActivity
        /// nulls it after a failed test.
        /// </summary>
        private Socket SocketSendToServer { get; set; }
        private Socket SocketListenServer { get; set; }
        #endregion

        #region ___Configuration timeouts
        public int DefaultTimeoutForCommunication
        {
            get
            {
                // 0 means unset and is replaced by the 30-second default.
                if (_DefaultTimeoutForCommunication == 0)
                    return CONST_DEFAULT_SECONDS_TIMEOUT_FOR_SERVERCOMMUNICATION;
                return _DefaultTimeoutForCommunication;
            }
            set
            {
                if(value > 0)
                    _DefaultTimeoutForCommunication = value;
                else
                    _DefaultTimeoutForCommunication = CONST_DEFAULT_SECONDS_TIMEOUT_FOR_SERVERCOMMUNICATION;
            }
        }
        #endregion

        /// <summary>
        /// Replaced by a new list whenever TreatResponse gets a client-info response, so a
        /// reference kept by a caller does not see later updates.
        /// </summary>
        public List<ClientInfo> cl_KnownClients { get; private set; }
        /// <summary>
        /// One entry per message GUID; read and changed under a lock in UpdateMessageStatus.
        /// </summary>
        public List<SyncMessage> cl_FoundStatusMessages { get; private set; }
        #endregion

        /// <summary>
        /// Same ping, but failures return "" instead of throwing.
        /// </summary>
        public string Connect()
        {
            return Connect(false);
        }
        #region ___________Methodes__________

        /// <summary>
        /// Pings with "&lt;ping word&gt;|&lt;MyGUID&gt;|&lt;listen port&gt;", for example "&lt;ping
        /// word&gt;|A|9123" for GUID "A" and port 9123, and returns the alive reply or "".
        /// </summary>
        public string Connect(bool bThrowException)
        {
            // Send also reconnects when the socket is unusable; this only attempts the connection
            // earlier.
            if (SocketSendToServer == null)
            {
                CreateConnectSocketToServer();    
            }
            // returns "" or the PONG response.
            return Send(string.Format("{0}|{1}|{2}", CONST_DEFAULT_CLIENT_PING, MyGUID, ListenDefaultSocketPort), true, false, bThrowException);
        }


        /// <summary>
        /// Sends a message and wait for correct message receipt. 
        /// </summary>
        /// <param name="sMessage">Message to send to the Server</param>
        /// <returns>"" once the message is sent or if no response within timeout</returns>
        public string SendMessage(string sMessage)
        {
            // Plain text send: not a ping, not compressed, exceptions logged instead of thrown.
            return Send(sMessage, false, false, false);
        }

        /// <summary>
        /// Returns the reply text only for a ping whose reply contains the alive token. Every other
        /// outcome returns "": a normal send, a ping with a wrong or missing reply, or a caught
        /// exception. For normal sends any reply other than "OK" is only logged.
        /// </summary>
        public string SendMessage(SyncMessage message, bool bo_V_ForPing = false, bool bThrowException = false) 
        {
            try 
            {
                SyncMessage oSyncResponse = moSocketHelper.SendMessageAndRetrieveResponse(message, SocketSendToServer);
                if(oSyncResponse != null)
                {
                    if(bo_V_ForPing)
                    {
                        Log.EcrireSyncClient("Receive message : "+ oSyncResponse.Message, Log.NIVEAULOG.Normal, MyGUID);
                        // The reply is upper-cased before Contains, so the match ignores case only
                        // if the constant itself is upper-case.
                        if(oSyncResponse.Message.ToUpper().Contains(Const.CONST_DEFAULT_RESPONSEALIVEMESSAGE))
                        {
                            // A successful ping also raises OnMessageReceived with the reply text.
                            if(OnMessageReceived != null) OnMessageReceived(this, new MessageReceivedEventArgs(oSyncResponse.Message));
                            return oSyncResponse.Message;// 0K
                        }
                        else
                        {
                            Log.EcrireSyncClient(string.Format("Bad response received from server after ask if alive : {0}", oSyncResponse.Message),
                                Log.NIVEAULOG.Normal, MyGUID);
                        }
                        Log.EcrireSyncClient("OK - Connected to localhost server", Log.NIVEAULOG.Normal, MyGUID);
                    }
                    else
                    {
                        if (oSyncResponse.Message != "OK")
                        {
                            Log.EcrireSyncClient(string.Format("Bad response received from server after send message : {0}", oSyncResponse.Message),
                                Log.NIVEAULOG.Normal, MyGUID);
                        }
                        Log.EcrireSyncClient("OK - Message correctly sent", Log.NIVEAULOG.Normal, MyGUID);
                    }
                    
                }
                else
                    {
                        if (bo_V_ForPing) 
                        {
                            Log.EcrireSyncClient("No response received from server after test if server is alive", Log.NIVEAULOG.Normal, MyGUID);
                        }
                        else 
                        {
                            Log.EcrireSyncClient("No response received from server.", Log.NIVEAULOG.Normal, MyGUID);
                        }
                    }
                
            }
            catch (Exception ex)
            {
                Log.EcrireSyncClient("Cannot send or receive message to server. Exception " + ex.ToString(), Log.NIVEAULOG.Erreur, MyGUID);
                if (bThrowException) 
                {
                    // Rethrown only on request; otherwise the failure only shows as the "" return
                    // and the log line.
                    throw ex;
                }
            }
            return "";
        }

        /// <summary>
        /// Send a packet to server
        /// </summary>
        /// <param name="ch_V_Message">either XML or 'PING' or 'PING|Nom_Appli|Port_Local'</param>
        /// <param name="bo_V_ForPing">If true, the message is a ping and a PONG response is expected.</param>
        /// <param name="bZip">Zip message to send smaller size packet</param>
        /// <param name="bThrowException">Throw exception if an exception occurs</param>
        /// <returns>PONG response for a ping, "" otherwise</returns>
        public string Send(string ch_V_Message, bool bo_V_ForPing = false, bool bZip = false, bool bThrowException = false)
        {
            #region _Verif parameters_

            // An empty message throws even when bThrowException is false.
            if (string.IsNullOrEmpty(ch_V_Message))
                throw new ArgumentNullException("ch_V_Message", "Message must be filled to send it");

            // Prefix test decides both the registration check below and the XML flag of the
            // SyncMessage.
            bool bo_l_XmlMessage = ch_V_Message.StartsWith("<?xml");

            #endregion

            #region _____Verif Etat socket _____
            //Check socket to send/Receive
            bool bo_l_SendSockState = true;
            // Poll waits 1000*100 microseconds = 0.1 s for writability; a null or non-writable
            // socket triggers a reconnect.
            if (SocketSendToServer == null || !SocketSendToServer.Poll(1000*100, SelectMode.SelectWrite))
            {
                bo_l_SendSockState = CreateConnectSocketToServer();
            }
            #endregion

            // When reconnecting fails the method returns "" without throwing, whatever
            // bThrowException says.
            if (bo_l_SendSockState)
            {
                #region ____Send Message____

                Log.EcrireSyncClient("SEND : " + ch_V_Message, Log.NIVEAULOG.Normal, MyGUID);

                #region ___Check sender registration___

                // Only the first GUID of the '^'-separated message list is checked. An
                // unregistered sender makes the send a silent "". XML that fails to load skips the
                // check and is sent anyway.
                if (bo_l_XmlMessage)
                {
                    SynXML.SynXML oXML = new SynXML.SynXML();
                    if (oXML.xml_LoadMessages(ch_V_Message))
                    {
                        string ch_l_GuidMessage = oXML.xml_getMessages().Split('^')[0];
                        string ch_l_GuidSender = oXML.xml_getSender(ch_l_GuidMessage);
                        SynRegister.SynRegister oRegister = new SynRegister.SynRegister();
                        if (!oRegister.estEnregistre(ch_l_GuidSender, false))  // Programme non enregistré
                        {
                            return string.Empty;
                        }
                    }
                }
                #endregion

                // Throws ex only in case of a direct call to Send() or Connect(). Otherwise, any exception is catched and managed just after.
                // "" or PONG
                return SendMessage(
                    new SyncMessage(
                        ch_V_Message, 
                        bZip, 
                        bo_l_XmlMessage),
                    bo_V_ForPing,
                    bThrowException);
                #endregion
            }
            // Reached only when no connection could be made.
            return string.Empty;
        }
        #region __Commandes diverses__

        /// <summary>
        /// Send Command to Server to clear all the messages from Server
        /// </summary>
        public void ClearMessagesFromServer()
        {
            // Each command below is one XML message from CreateCommand. If CreateCommand fails it
            // returns "", and Send then throws ArgumentNullException.
            string ch_l_XmlMessage = CreateCommand("ClearMessages");
            SendMessage(ch_l_XmlMessage);
        }

        public string GetNbMessagesFromServer()
        {
            string ch_l_XmlMessage = CreateCommand("GetMessages");
            return SendMessage(ch_l_XmlMessage);
        }


        /// <summary>
        /// Send Command to Server to return the currently known client list
        /// </summary>
        public void GetClientListFromServer()
        {
            string ch_l_XmlMessage = CreateCommand("GetClientList");
            SendMessage(ch_l_XmlMessage);
        }

        /// <summary>
        /// Send Command to Server to clear all 
        /// </summary>
        public void ClearAll()
        {
            string ch_l_XmlMessage = CreateCommand("ClearServer");
            SendMessage(ch_l_XmlMessage);
        }
        /// <summary>
        /// Send Command to Server to return the currently known Montparnasses
        /// </summary>
        public void GetMontparnasseListFromServer()
        {
            string ch_l_XmlMessage = CreateCommand("GetMontparnasseList");
            SendMessage(ch_l_XmlMessage);
        }

        public void NewMessages()
        {
            string ch_l_XmlMessage = CreateCommand("BroadCastNewMessages");
            SendMessage(ch_l_XmlMessage);
        }

        public void AutoLogMessages()
        {
            string ch_l_XmlMessage = CreateCommand("AutoLogMessage");
            SendMessage(ch_l_XmlMessage);
        }

        /// <summary>
        /// Send Command to Server to return the content of messages in the Server's queue
        /// </summary>
        /// <returns>Response of the send</returns>
        public string GetMessagesContentFromServer()
        {
            string ch_l_XmlMessage = CreateCommand("GetMessagesContent");
            return SendMessage(ch_l_XmlMessage);
        }

        public void GetOtherClientsFromServer()
        {
            string ch_l_XmlMessage = CreateCommand("GetClients");
            SendMessage(ch_l_XmlMessage);
        }

        public void GetAllOtherClientsFromServer()
        {
            string ch_l_XmlMessage = CreateCommand("GetAllClients");
            SendMessage(ch_l_XmlMessage);
        }
        #endregion

        /// <summary>
        /// Order matters: the flag stops the listen loop, the disconnect notice goes out while the
        /// send socket is still open, then the socket is closed and the listener thread ended. The
        /// finally makes cleanup run even if the notice fails.
        /// </summary>
        public void Dispose()
        {
            Log.EcrireSyncClient("Client stopped", Log.NIVEAULOG.Normal, MyGUID);

            IsListening = false;
            try
            {
                // Message shape is "<disconnect word>:<MyGUID>".
                Send(string.Format("{0}:{1}", Const.CONST_DECONNECT_WORD, MyGUID));
            }
            finally
            {

                if (SocketSendToServer != null)
                {
                    SocketSendToServer.Close();
                }
                if (ListeningThread != null)
                {
                    // Abort is needed because ListenServer can be blocked in WaitOne until another
                    // connection arrives; Join then waits for its finally to stop the TcpListener.
                    ListeningThread.Abort();
                    ListeningThread.Join();
                }
            }

            // Timers are stopped only after the sockets, so a tick can still run during the steps
            // above.
            if (this.timer_Client_AutoLog != null) { this.timer_Client_AutoLog.Stop(); this.timer_Client_AutoLog.Dispose(); }
            if (this.timer_Server_Test != null) { this.timer_Server_Test.Stop(); this.timer_Server_Test.Dispose(); }
        }

        public void ForceRefreshClientsFromServer()
        {
            string ch_l_XmlMessage = CreateCommand("ForceRefresh");
            SendMessage(ch_l_XmlMessage);
        }

        /// <summary>
        /// Deletes files in the work folder whose names contain "syncClient", keeping those less
        /// than 15 whole days old.
        /// </summary>
        private void ClearOldLogs()
        {
            var files = System.IO.Directory.GetFiles(ClassConst.rep_travail, "*syncClient*");
            foreach (string file in files)
            {
                var fileInfo = new FileInfo(file);
                var creationTime = fileInfo.CreationTime;
                // Age is measured from today's midnight, and Days truncates. A file created 15
                // days ago at 10:00 gives 14 days 14 h, so Days = 14 and it is kept; one created
                // 16 days ago at 10:00 gives Days = 15 and is deleted.
                var diff = DateTime.Now.Date.Subtract(creationTime);
                if (diff.Days > 14)
                    System.IO.File.Delete(file);
            }
        }

        #region __Decodages & creation message

        /// <summary>
        /// Builds the XML for a single message carrying sCommand, with a new message GUID and
        /// MyGUID as sender; returns "" for an empty command or on any error.
        /// </summary>
        private string CreateCommand(string sCommand)
        {
            if (string.IsNullOrEmpty(sCommand))
                return string.Empty;
            try
            {
                syncom.SynCom l_SynXMLmessage = new syncom.SynCom();
                // Clears any previous message content before adding the one message.
                l_SynXMLmessage.xml_RAZMessage();
                l_SynXMLmessage.xml_addMessage(l_SynXMLmessage.GetGuid(), MyGUID, Const.CONST_CURRENT_VERSION, o_SynConfig.Identifiant, "", sCommand, 1, false);
                return l_SynXMLmessage.xml_getXML();
            }
            catch (Exception ex)
            {
                Log.EcrireSyncClient("Client.CreateCommand() : Error during the creation of the command : " + ex.ToString(), Log.NIVEAULOG.Erreur, MyGUID);
                return string.Empty;
            }
        }
        #endregion

        #endregion

        #region _______Méthodes privées_______
        #region  _____Sockets
        /// <summary>
        /// Create and connect (async) a socket to server.
        /// </summary>
        /// <returns><c>True or False</c>, depending on connection status</returns>
        private bool CreateConnectSocketToServer()
        {
            // The socket object is created only when null; an existing one is reused for the new
            // connect attempt.
            if (SocketSendToServer == null)
            {
                SocketSendToServer = new Socket(AddressFamily.InterNetwork,
                    SocketType.Stream, ProtocolType.Tcp);
                // 10000 ms for both blocking send and receive on this socket.
                SocketSendToServer.ReceiveTimeout = SocketSendToServer.SendTimeout = 10000;
            }
            IAsyncResult result = SocketSendToServer.BeginConnect(
                new IPEndPoint(IPAddress.Parse(new syncom.SynCom().GetMonIp()), ServerDefaultSocketPort), null, null);
            // The wait result is ignored; Connected is checked instead, which covers both a
            // timeout and a refused connection.
            result.AsyncWaitHandle.WaitOne(CONST_DEFAULT_SECONDS_TIMEOUT_FOR_CONNECT * 1000, true);

            if (!SocketSendToServer.Connected)
            {
                // Closed and nulled on failure so the next caller starts from a fresh socket.
                SocketSendToServer.Close();
                SocketSendToServer = null;
                return false;
            }
            return true;
        }

        private void ListenServer()
        {
            // Binds the GetMonIp address, not loopback, on the port chosen in the constructor and
            // advertised by Connect.
            var listener = new TcpListener(IPAddress.Parse(new syncom.SynCom().GetMonIp()), ListenDefaultSocketPort);
            try
            {
                listener.Start();
                while (IsListening == true)
                {
                     // Reset before each accept so WaitOne blocks until AcceptSocket signals that
                     // this accept completed.
                     moWaiterReceive.Reset();
                     listener.BeginAcceptSocket(new AsyncCallback(AcceptSocket), listener);
                     moWaiterReceive.WaitOne();
                }
            }
            catch (System.AccessViolationException  oREx)
            {
                // Access violations are rethrown; any other exception is logged and ends the
                // thread, after which the server can no longer push to this client.
                throw oREx;
            }
            catch (Exception ex)
            {
                Log.EcrireSyncClient("Client.ListenServer() : Exception during listening. " + ex.ToString(), Log.NIVEAULOG.Erreur, MyGUID);
            }
            finally
            {
                // Runs on loop exit, error or Abort, releasing the port.
                if (listener != null) listener.Stop();
            }
        }

        private void AcceptSocket(IAsyncResult oResult)
        {
            // Signalled first so the loop posts the next accept at once, even if EndAcceptSocket
            // throws below.
            moWaiterReceive.Set();
            try
            {
                TcpListener listener = (TcpListener)oResult.AsyncState;
                Socket workingSocket = listener.EndAcceptSocket(oResult);

                // A fresh buffer per connection, because several receives can be in progress at
                // once.
                byte[] abBuffer = new byte[CONST_DEFAULT_BUFFER_SIZE]; 

                SocketState receivedState = new SocketState();
                receivedState.abBuffer = abBuffer;
                receivedState.moWorkingSocket = workingSocket;

                // One receive per connection; ReceiveData handles the rest.
                workingSocket.BeginReceive(receivedState.abBuffer, 0, CONST_DEFAULT_BUFFER_SIZE, SocketFlags.None,
                    new AsyncCallback(ReceiveData), receivedState);
            }
            catch (System.AccessViolationException oREx)
            {
                throw oREx;
            }
            catch (Exception ex)
            {
                Log.EcrireSyncClient("Client.AcceptSocket() : Exception during accept socket. " + ex.ToString(), Log.NIVEAULOG.Erreur, MyGUID);
            }
        }

        private void ReceiveData(IAsyncResult oResult)
        {
            try
            {
                SocketState receivedState = (SocketState)oResult.AsyncState;
                Socket workingSocket = receivedState.moWorkingSocket;

                // 0 bytes means the server closed without data; the connection is then closed with
                // no reply.
                int iByteReceived = workingSocket.EndReceive(oResult);
            
                if (iByteReceived > 0)
                {
                    try
                    {
                        if (receivedState != null && receivedState.abBuffer != null && receivedState.abBuffer.Length > 0)
                        {
                            // SocketHelper turns the bytes into a SyncMessage and is handed the
                            // socket as well.
                            SyncMessage oMessage = this.moSocketHelper.ReceiveMessage(receivedState.abBuffer, iByteReceived, workingSocket);
                            if (oMessage != null)
                            {
                                Log.EcrireSyncClient("RECEIVED : " + oMessage.Message,
                                Log.NIVEAULOG.Normal, MyGUID);
                                // A high-priority message is neither acknowledged nor passed to
                                // TreatResponse; only SynCom.PostLireMessagesPrioCommand is
                                // called.
                                if(oMessage.HighPriority) // On recoit un message prioritaire ?
                                {
                                    syncom.SynCom.PostLireMessagesPrioCommand();
                                }
                                else
                                    TreatResponse(oMessage.Message, workingSocket);
                            
                            }
                            else 
                            {
                                Log.EcrireSyncClient("Received new null message ! ", Log.NIVEAULOG.Warning, MyGUID);
                            }
                        }
                        else {
                            this.moSocketHelper.SendMessage(new SyncMessage("OK"), receivedState.moWorkingSocket);
                        }
                    }
                    catch 
                    {
                        // Any failure while decoding or dispatching answers "NOK" on the same
                        // connection.
                        this.moSocketHelper.SendMessage(new SyncMessage("NOK"), receivedState.moWorkingSocket);
                    }
                }
                // Every accepted connection carries a single message and is closed here.
                workingSocket.Close();
            }
            catch (System.AccessViolationException oREx)
            {
                throw oREx;
            }
            catch (Exception ex)
            {
                Log.EcrireSyncClient("Client.ReceiveData() : Exception during data reception. " + ex.ToString(), Log.NIVEAULOG.Erreur, MyGUID);
            }
        }

        /// <summary>
        /// Acknowledges one pushed message and dispatches it. The branches are tested in order and
        /// the first match wins, so a text ending with the end marker is handled as XML even if it
        /// also contains a chat or client-info tag. An empty text only gets "OK".
        /// </summary>
        private void TreatResponse(string sReceivedPart, Socket oServerSocket)
        {
            if (string.IsNullOrEmpty(sReceivedPart))
            {
                moSocketHelper.SendMessage(new SyncMessage("OK"), oServerSocket);
                return;
            }
            try
            {
                // The "OK" goes out before XML processing so the server is not held while the
                // command runs.
                if (sReceivedPart.EndsWith(Const.CONST_END_OF_SEND))
                {
                    // Process message received
                    moSocketHelper.SendMessage(new SyncMessage("OK"), oServerSocket);
                    XMLProcess(sReceivedPart);
                    if(OnMessageReceived != null) OnMessageReceived(this, new MessageReceivedEventArgs(sReceivedPart));
                }
                else if (sReceivedPart.Contains(Server.Server.CONST_CHAT_MESSAGE))
                {
                    moSocketHelper.SendMessage(new SyncMessage("OK"), oServerSocket);
                    if(OnMessageReceived != null)
                        OnMessageReceived(this, new MessageReceivedEventArgs(sReceivedPart));
                }
                else if (sReceivedPart.Contains(Server.Server.CONST_CLIENTINFOS_RESPONSETAG))
                {
                    moSocketHelper.SendMessage(new SyncMessage("OK"), oServerSocket);
                    // Only the text between the first and second ':' is deserialised into the new
                    // client list.
                    string sClientInfos = sReceivedPart.Split(':')[1];
                    this.cl_KnownClients = ClientInfo.DeserializeToCollection(sClientInfos).ToList();

                    if(OnMessageReceived != null) OnMessageReceived(this, new MessageReceivedEventArgs(sReceivedPart));
                }
                else if (sReceivedPart.Contains(Const.CONST_DEFAULT_ASKALIVEMESSAGE))
                {
                    // An alive check is answered with the alive token instead of "OK", and raises
                    // no event.
                    moSocketHelper.SendMessage(new SyncMessage(Const.CONST_DEFAULT_RESPONSEALIVEMESSAGE), oServerSocket);
                }
                else
                {
                    moSocketHelper.SendMessage(new SyncMessage("OK"), oServerSocket);
                    if(OnMessageReceived != null) OnMessageReceived(this, new MessageReceivedEventArgs(sReceivedPart));
                }
            }
            catch (System.AccessViolationException  oREx)
            {
                throw oREx;
            }
            catch (Exception ex)
            {
                Log.EcrireSyncClient("Client.Server_pl_TreatResponse() : Error treating data. Exception " + ex.ToString(), Log.NIVEAULOG.Erreur, MyGUID);
            }
        }

        #endregion
        #region ___Traitement XML

        /// <summary>
        /// Process an XML message received from server
        /// </summary>
        /// <param name="sMessageXMLRecu">String XML as it was received. Cannot be null nor empty.</param>
        private void XMLProcess(string sMessageXMLRecu)
        {
            try
            {
                // Non-XML text is ignored without error.
                if (string.IsNullOrEmpty(sMessageXMLRecu) || !sMessageXMLRecu.StartsWith("<?xml"))
                    return;

                syncom.SynCom l_SynXMLmessage = new syncom.SynCom();
                l_SynXMLmessage.xml_RAZMessage();

                l_SynXMLmessage.xml_LoadMessage(sMessageXMLRecu);
                // Only the first message of the '^'-separated list is processed; a missing GUID or
                // command stops here.
                string ch_l_GuidMessage = l_SynXMLmessage.xml_getMessages().Split('^')[0];
                string ch_l_Commande = l_SynXMLmessage.xml_getCommand(ch_l_GuidMessage);
                if (ch_l_GuidMessage == "" || ch_l_Commande == "")
                    return;

                // Only UpdateMessageStatus is handled in this class; every other command goes to
                // XMLExecuteExternal.
                switch (ch_l_Commande)
                {
                    case "UpdateMessageStatus":
                        UpdateMessageStatus(l_SynXMLmessage);
                        break;
                    default :
                        XMLExecuteExternal(l_SynXMLmessage);
                        break;
                }
            }
            catch (System.AccessViolationException oREx)
            {
                throw oREx;
            }
            catch (Exception ex)
            {
                Log.EcrireSyncClient("Client.XML_pl_Process() : Error during XML processing. Exception " + ex.ToString(), Log.NIVEAULOG.Erreur, MyGUID);
            }
        }

        /// <summary>
        /// Records whether a sent message found its receiver. The first item names the message GUID
        /// and the second the status. For example, a first report of "not found" adds an entry and
        /// raises "NOT FOUND", a later "found" raises "FOUND", and any report after that raises
        /// nothing.
        /// </summary>
        private void UpdateMessageStatus(syncom.SynCom cl_V_oXmlMessage)
        {
            string sGuid = cl_V_oXmlMessage.xml_getMessages().Split('^')[0];
            string[] oParameters = cl_V_oXmlMessage.xml_getItems(sGuid).Split('^');

            SyncMessage oCurrent;
            // Lookup and insert share the lock, so two reports for the same GUID cannot create two
            // entries.
            lock (cl_FoundStatusMessages)
            {
                oCurrent = cl_FoundStatusMessages.FirstOrDefault(m => m.GuidMessage == cl_V_oXmlMessage.xml_getValue(sGuid, oParameters[0]));

                if(oCurrent == null)
                {
                    oCurrent = new SyncMessage();
                    oCurrent.GuidMessage = cl_V_oXmlMessage.xml_getValue(sGuid, oParameters[0]);
                    oCurrent.IsDelivered = false;
                    cl_FoundStatusMessages.Add(oCurrent);
                }

                // Already treated. We dont want to notify Client again.
                if (oCurrent.IsDelivered)
                    return;

                // Delivered only when the status equals CONST_FOUND_RECEIVER.
                oCurrent.IsDelivered = cl_V_oXmlMessage.xml_getValue(sGuid, oParameters[1]) == Const.CONST_FOUND_RECEIVER;
            }

            // New message notification to Client App.
            if (oCurrent.IsDelivered)
            {
                // Events are raised outside the lock so handlers cannot block other status
                // updates.
                if (OnMessageReceived != null)
                OnMessageReceived(this, new MessageReceivedEventArgs("FOUND"));
            }
            else if (OnMessageReceived != null)
                OnMessageReceived(this, new MessageReceivedEventArgs("NOT FOUND"));
        }

        #endregion

        #region _____Activity tests

        /// <summary>
        /// Write current time to a file
        /// </summary>
        private void ActivityAutoLog(object sender, EventArgs e)
        {
            try
            {
                string txt = DateTime.Now.ToString() + System.Environment.NewLine;
                // WriteAllText overwrites, so the file holds only the latest timestamp.
                System.IO.File.WriteAllText(ClassConst.rep_travail + "SyncClientActivity-" + MyGUID + ".txt", txt);
            }
            catch (Exception ex)
            {
                Log.EcrireSyncClient("Client.Activity_pl_AutoLog() : Cannot log activity into file ! Exception : " + ex.ToString(), Log.NIVEAULOG.Erreur, MyGUID);
            }
        }

        private void TestActivity(object sender, EventArgs e)
        {
            try
            {
                // Disabled during the test, which can take up to 10 s to connect, so ticks cannot
                // overlap; the finally always re-enables it.
                timer_Server_Test.Enabled = false;
                // Throws on send failure and returns "" when no alive reply comes back.
                string result = Connect(true);
                if (string.IsNullOrEmpty(result))
                {
                    // No alive reply: start the server through SynCom, give it 1 s, then ping once
                    // more without throwing.
                    syncom.SynCom oSynCom = new SynCom();
                    oSynCom.SynSyncServer_Start();
                    Thread.Sleep(1000);
                    Connect();
                }
            }
            catch (Exception ex)
            {
                Log.EcrireSyncClient("Client.Server_pl_TestActivity() : Cannot test server activity ! Exception : " + ex.ToString(), Log.NIVEAULOG.Erreur, MyGUID);
                // After an exception the send socket is dropped so the next Send builds a new one.
                if (this.SocketSendToServer != null)
                    this.SocketSendToServer.Close();
                this.SocketSendToServer = null;
            }
            finally
            {
                timer_Server_Test.Enabled = true;
            }
        }

        #endregion
        #endregion

    }
}
