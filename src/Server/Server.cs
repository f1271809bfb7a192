/*
 * Runs a TCP synchronisation hub. A listener thread accepts connections on DefaultSocketPort, each
 * read is parsed into a SyncMessage, and TreatReceivedData handles it on its own thread. Pings,
 * chat, client lists and disconnects are answered directly; the remaining messages go through
 * TreatMessageAsXML to local applications (ClientInfo), to peer servers (MontparnasseInfo) or to
 * the server's own command handler. TreatMessageAsXML rebuilds the shared
 * ListGUIDLocalApplicationsToBroadCast and SendMessageToLocalApplications reads it, so that list
 * must be filled before each local send. Delivery results return to the original sender as status
 * messages from CreateStatusMessage, routed like any other message. Timers started by StartServer
 * keep a heartbeat file, refresh peer connections and purge stored messages, chats and stale
 * clients, and StopServer stops them with the listener.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SynSync.Common;
using SynSql;
using SynTools;
using syncom;

#endregion

namespace SynSync.Server
{
    public class Server
    {

        #region Constantes

        /// <summary>
        /// Prefix of chat messages. IsIncomingDataAllowed accepts texts starting with it, and
        /// HandleChatMessage strips it to read "sender&gt;receiver" before the first '|'.
        /// </summary>
        internal static readonly string CONST_CHAT_MESSAGE = "CHAT:";
        /// <summary>
        /// Fallback port for DefaultSocketPort, and the port given to every MontparnasseInfo this
        /// class builds, whether loaded from the database or added on a ping.
        /// </summary>
        public const int CONST_DEFAUT_SOCKET_PORT = 5959;
        /// <summary>
        /// Backlog handed to Socket.Listen: how many pending connections the listening socket
        /// queues before accepting.
        /// </summary>
        public const int CONST_DEFAULT_SOCKET_QUEUE_LENGTH = 100;
        /// <summary>
        /// Period of ClearOldMessagesTimer in minutes, turned into milliseconds in StartServer: 5 *
        /// 60 * 1000 = 300000 ms.
        /// </summary>
        public const int CONST_DEFAULT_MINUTE_CLEANUP_SENT_MESSAGES = 5;
        /// <summary>
        /// Period of SocketRefreshTimer in minutes, giving 300000 ms in LoadListOfMontparnasse.
        /// </summary>
        public const int CONST_DEFAULT_MINUTE_REFRESH_SOCKET_TIME = 5;
        /// <summary>
        /// Fallback heartbeat period in seconds, used when DefaultIntervalToLogActivity is unset or
        /// set to a nonpositive value.
        /// </summary>
        public const int CONST_DEFAULT_SECONDS_TO_LOG_ACTIVITY = 30;
        /// <summary>
        /// Age limit for stored messages: each cleanup pass drops entries whose SendTime is 30
        /// minutes or more before the pass.
        /// </summary>
        public const int CONST_DEFAULT_MINUTE_TO_CLEAN_OLD_MESSAGES = 30;
        /// <summary>
        /// Fallback returned by DefaultCommunicationTimeoutInSeconds when no positive value was
        /// set.
        /// </summary>
        public const int CONST_DEFAULT_COMMUNICATION_TIMEOUT_IN_SECONDS = 30;

        /// <summary>
        /// Prefix of command answers built in DoTreatmentAccordingToMessage, followed by the
        /// command name and a value, e.g. "ANSWER_GetMessages_3".
        /// </summary>
        public const string CONST_COMMAND_ANSWER = "ANSWER_";

        /// <summary>
        /// Prefix of a serialized client list. GetAllClients and the GetClients command produce it,
        /// and incoming texts starting with it are read by UpdateClientInfo after the prefix is
        /// removed.
        /// </summary>
        public const string CONST_CLIENTINFOS_RESPONSETAG = "CLIENTINFOS:";

        /// <summary>
        /// Heartbeat file; LogActivity_Elapsed overwrites it with the current time on each tick, so
        /// its content shows when the server was last running.
        /// </summary>
        static readonly string CONST_DEFAULT_PATH_FOR_LOGS = Path.Combine(ClassConst.rep_travail,
                                                                          "SyncServerActivity.log");

        /// <summary>
        /// Statistics file to which LogTimeStat appends one duration line per timed call.
        /// </summary>
        static readonly string CONST_DEFAULT_PATH_FOR_STATS = Path.Combine(ClassConst.rep_travail,
                                                                          "SyncServerStats.log");

        /// <summary>
        /// Item names written into status messages by CreateStatusMessage: the GUID of the
        /// concerned message, then its found or not found status.
        /// </summary>
        public const string CONST_MESSAGE_STATUS_GUIDITEM = "MessageStatusGUID";
        public const string CONST_MESSAGE_STATUS_STATUSITEM = "MessageStatus";

        #endregion


        #region Thread

        /// <summary>
        /// Thread running Listen; StopServer aborts and joins it.
        /// </summary>
        Thread moThreadListening;

        #endregion

        #region PublicProperties

        /// <summary>
        /// When true, TreatReceivedData appends its own duration to the statistics file through
        /// LogTimeStat.
        /// </summary>
        public bool StatsMode { get; set; }

        #endregion

        #region PrivateProperties

        /// <summary>
        /// Loop condition of Listen, static so it is shared by every instance. StartServer sets it
        /// before starting the thread; Listen rereads it only after each accepted connection.
        /// </summary>
        private static bool mbServerInFunction;

        private bool mbDebugMode;

        /// <summary>
        /// Static and overwritten by every constructor, so all instances see the ID of the last
        /// server built. It is the sender of outgoing messages and lets TreatMessageAsXML recognise
        /// messages addressed to the server itself.
        /// </summary>
        public static string ServerUniqueID { get; private set; }

        /// <summary>
        /// Backing fields where 0 means "not set"; the properties below turn 0 into the defaults.
        /// </summary>
        private int _DefaultSocketPort;
        private int _DefaultIntervalToLogActivity;

        /// <summary>
        /// Known peer servers, filled from the database by LoadListOfMontparnasse and by pings in
        /// ManageMontparnassePing, and emptied by the ClearServer command.
        /// </summary>
        private List<MontparnasseInfo> ListMontparnasses { get; set; }

        /// <summary>
        /// Targets of the next local send. TreatMessageAsXML and SendMessageToAllLocalApplications
        /// replace it, and SendMessageToLocalApplications reads it.
        /// </summary>
        private List<string> ListGUIDLocalApplicationsToBroadCast { get; set; }

        /// <summary>
        /// Applications known through client pings. The cleanup timer keeps only alive ones seen in
        /// the last 30 minutes.
        /// </summary>
        public List<ClientInfo> ListLocalClients { get; set; }
        /// <summary>
        /// Signalled by SocketAsynAccept so that Listen posts the next BeginAccept only after the
        /// previous one completed.
        /// </summary>
        private readonly ManualResetEvent moWaiterEvent;
        private readonly ManualResetEvent moWaiterReceive;
        private System.Timers.Timer SocketRefreshTimer;
        private System.Timers.Timer LogActivity;
        private System.Timers.Timer ClearOldMessagesTimer;

        /// <summary>
        /// Setting 6000 stores and returns 6000; setting 0 or -1 stores 0, and the getter then
        /// returns 5959. Listen reads it once when binding, so it must be set before StartServer.
        /// </summary>
        public int DefaultSocketPort
        {
            get { return _DefaultSocketPort == 0 ? CONST_DEFAUT_SOCKET_PORT : _DefaultSocketPort; }
            set
            {
                if (value > 0)
                {
                    _DefaultSocketPort = value;
                }
                else
                {
                    _DefaultSocketPort = 0;
                }
            }
        }

        /// <summary>
        /// Read once by StartServer to size the heartbeat timer: the default 30 gives 30000 ms.
        /// Setting 0 or a negative value stores 30 directly.
        /// </summary>
        public int DefaultIntervalToLogActivity
        {
            get
            {
                return _DefaultIntervalToLogActivity == 0 ? CONST_DEFAULT_SECONDS_TO_LOG_ACTIVITY : _DefaultIntervalToLogActivity;
            }
            set
            {
                if (value > 0)
                {
                    _DefaultIntervalToLogActivity = value;
                }
                else
                {
                    _DefaultIntervalToLogActivity = CONST_DEFAULT_SECONDS_TO_LOG_ACTIVITY;
                }
            }
        }

        public int SocketRefreshDelay { get; set; }


        /// <summary>
        /// Static, so one timeout applies to every instance; 0 until a positive value is set.
        /// </summary>
        private static int _DefaultCommunicationTimeoutInSeconds;

        /// <summary>
        /// The getter returns 30 for any stored value of 0 or less, and the setter replaces
        /// nonpositive input with 30 as well.
        /// </summary>
        public static int DefaultCommunicationTimeoutInSeconds
        {
            get { return _DefaultCommunicationTimeoutInSeconds <= 0 ? CONST_DEFAULT_COMMUNICATION_TIMEOUT_IN_SECONDS : _DefaultCommunicationTimeoutInSeconds; }
            set
            {
                if (value > 0)
                {
                    _DefaultCommunicationTimeoutInSeconds = value;
                }
                else
                {
                    _DefaultCommunicationTimeoutInSeconds = CONST_DEFAULT_COMMUNICATION_TIMEOUT_IN_SECONDS;
                }
            }
        }

        /// <summary>
        /// Static lock shared by all instances. It guards ReceivedMessages,
        /// ReceivedHighPriorityMessages and the database load in LoadListOfMontparnasse.
        /// </summary>
        public static object LockObject = new object();

        /// <summary>
        /// Static reentrancy flag of UpdateAllClients: a call made while another one runs returns
        /// at once without sending anything.
        /// </summary>
        public static bool UpdateInProcess = false;
        /// <summary>
        /// This machine's address as given by SynCom.GetMonIp. GetMontparnasseGUIDFromIP uses it to
        /// skip lookups of itself, and TreatMessageAsXML compares it with the sender address.
        /// </summary>
        private string msMonIp;

        private SocketHelper moSocketHelper { get; set; }

        /// <summary>
        /// Non-priority messages received. They serve the duplicate check by GUID in
        /// IsIncomingDataAllowed, the GetMessages count and the undelivered-status pass of the
        /// cleanup timer.
        /// </summary>
        private List<SyncMessage> ReceivedMessages { get; set; }

        /// <summary>
        /// High-priority messages, seeded from DataServer in StartServer and extended by
        /// TreatReceivedData. ManageMontparnassePing resends them to newly seen peers.
        /// </summary>
        private List<SyncMessage> ReceivedHighPriorityMessages { get; set; }

        /// <summary>
        /// Chat texts already handled. HandleChatMessage ignores repeats until the cleanup timer
        /// clears the list, so flooded chats do not loop between peers.
        /// </summary>
        private List<string> ReceivedChat { get; set; }

        private IniFile moConfigIni { get; set; }

        /// <summary>
        /// Static toggle flipped by the AutoLogMessage command. When set, TreatReceivedData appends
        /// each received text to ServerMessages.txt.
        /// </summary>
        static bool mbAutoLogMessage = false;

        #endregion

        #region PublicMethods

        /// <summary>
        /// Listening socket, created and bound by Listen on the listener thread and closed by
        /// StopServer.
        /// </summary>
        public Socket ServerSocket { get; set; }
        /// <summary>
        /// Chooses the database in StartServer; any value other than the two SQL Server modes
        /// selects SQLite.
        /// </summary>
        public SQLMode SQLMode { get; set; }
        syncom.SynCom moSyncom;

        /// <summary>
        /// Constructor of the synchronisation server
        /// </summary>
        public Server(string sServerUniqueID, bool bDebugMode = false)
        {
            // Rejects a null or empty ID before any state is built, because the ID is the sender
            // of every message this server emits.
            if (String.IsNullOrEmpty(sServerUniqueID))
                throw new ArgumentNullException("sServerUniqueID",
                                                "SyncServer.ctor() : Server unique ID must be filled at construction");
            
            this.mbDebugMode = bDebugMode;

            ListMontparnasses = new List<MontparnasseInfo>();
            // Assigned to the static property, so building a second server changes the ID seen by
            // the first.
            ServerUniqueID = sServerUniqueID;
            moWaiterEvent = new ManualResetEvent(false);
            moWaiterReceive = new ManualResetEvent(false);
            ListLocalClients = new List<ClientInfo>();
            ListGUIDLocalApplicationsToBroadCast = new List<string>();

            moSocketHelper = new SocketHelper();
            ReceivedMessages = new List<SyncMessage>();
            ReceivedChat = new List<string>();

            // Settings file in the working directory; CheckIfMontparnasseInDB records peer
            // addresses in it.
            moConfigIni = new IniFile(ClassConst.rep_travail + "config.ini");

            moSyncom = new SynCom();
            // The local address is read once here and kept for the lifetime of the instance.
            msMonIp = moSyncom.GetMonIp();

            // Each construction deletes old server log files from the working directory, as
            // detailed in ClearOldLogs.
            ClearOldLogs();
        }

        /// <summary>
        /// Runs the main constructor first, then applies the port; a nonpositive port falls back to
        /// 5959 through the property.
        /// </summary>
        public Server(string sServerUniqueID, bool bDebugMode, int iSocketDefaultSocketPort)
            : this(sServerUniqueID, bDebugMode)
        {
            DefaultSocketPort = iSocketDefaultSocketPort;
        }

        /// <summary>
        /// Method which launchs the starting sequence of the server
        /// </summary>
        public void StartServer()
        {
            // Order matters: the database is chosen before LoadListOfMontparnasse queries it, and
            // the loop flag is set before the listener thread starts.
            if (mbDebugMode)
                 Log.EcrireSyncServ("Serveur start its activity", Log.NIVEAULOG.FULL);
            

                // Selects the SQL backend globally through ClassSQL before any DataServer call in
                // this method.
                switch (SQLMode)
                {
                    case SQLMode.SQLServerLive:
                        ClassSQL.SetChoixBdd(ClassSQL.ChoixBDD.SQLSERVER);
                        break;
                    case SQLMode.SQLServerTest:
                         ClassSQL.SetChoixBdd(ClassSQL.ChoixBDD.SQLSERVERTEST);
                        break;
                    default:
                        ClassSQL.SetChoixBdd(ClassSQL.ChoixBDD.SQLITE);
                        break;

                }

                // The static logger follows this instance's debug flag.
                Log.DebugMode = mbDebugMode;

                if (mbDebugMode)
                     Log.EcrireSyncServ("Server sql mode setted to " + SQLMode, Log.NIVEAULOG.FULL);
                

            // Loads peers from the database and, on the first call, creates and starts
            // SocketRefreshTimer, which StopServer later stops.
            LoadListOfMontparnasse();
            // Starts each run with an empty store, so duplicates are detected only against
            // messages received since this start.
            ReceivedMessages = new List<SyncMessage>();
            mbServerInFunction = true;
            moThreadListening = new Thread(Listen);
            moThreadListening.Start();
            // DefaultIntervalToLogActivity is in seconds, so 30 becomes 30000 ms; AutoReset makes
            // the timer fire repeatedly.
            LogActivity = new System.Timers.Timer(DefaultIntervalToLogActivity * 1000);
            LogActivity.Elapsed += LogActivity_Elapsed;
            LogActivity.AutoReset = true;
            LogActivity.Start();

            ClearOldMessagesTimer = new System.Timers.Timer(CONST_DEFAULT_MINUTE_CLEANUP_SENT_MESSAGES * 60 * 1000);
            ClearOldMessagesTimer.Elapsed += ClearOldMessagesTimer_Elapsed;
            ClearOldMessagesTimer.AutoReset = true;
            ClearOldMessagesTimer.Start();

            // High-priority messages kept in the database are loaded so that
            // ManageMontparnassePing can resend them to peers that appear later.
            ReceivedHighPriorityMessages = new List<SyncMessage>();
            ReceivedHighPriorityMessages.AddRange(DataServer.GetHighPriorityMessages());
        }

        /// <summary>
        /// Method which stop the server activity, waiting for other commands
        /// </summary>
        public void StopServer()
        {
            // Clearing the flag alone does not end Listen, which waits for the next accepted
            // connection before rereading it; the thread is therefore aborted and joined below.
            if (mbDebugMode)
                 Log.EcrireSyncServ("Serveur stop its activity", Log.NIVEAULOG.FULL);
            
            mbServerInFunction = false;

            // Each timer is stopped, unhooked and disposed only while it is enabled.
            if (LogActivity.Enabled)
            {
                LogActivity.Stop();
                LogActivity.Elapsed -= LogActivity_Elapsed;
                LogActivity.Dispose();
            }

            if (SocketRefreshTimer.Enabled)
            {
                SocketRefreshTimer.Stop();
                SocketRefreshTimer.Elapsed -= SocketTimerCallback;
                SocketRefreshTimer.Dispose();
            }

            if (ClearOldMessagesTimer.Enabled)
            {
                ClearOldMessagesTimer.Stop();
                ClearOldMessagesTimer.Elapsed -= ClearOldMessagesTimer_Elapsed;
                ClearOldMessagesTimer.Dispose();
            }

            if (moThreadListening != null)
            {
                moThreadListening.Abort();
                moThreadListening.Join();
            }

            if (ServerSocket != null)
                ServerSocket.Close();
        }

        /// <summary>
        /// Sends the same text to each alive local client, one at a time. The result is true only
        /// if every send succeeded, and it is also true when no client is alive.
        /// </summary>
        public bool SendMessageToAllLocalApplications(string sMessage)
        {
            bool bResult = true;

            IEnumerable<ClientInfo> oAllClientsAlive = from m in ListLocalClients where m.IsAlive select m;

            foreach (ClientInfo oClient in oAllClientsAlive)
            {
                // the status of the previous message resets the list : each application gets its own message
                this.ListGUIDLocalApplicationsToBroadCast = new List<string> { oClient.ClientGUID };
                // The &= keeps the loop going after a failure but makes the overall result false.
                bResult &=
                    this.SendMessageToLocalApplications(new SyncMessage(sMessage, ServerUniqueID, oClient.ClientGUID, null));
            }

            return bResult;
        }

        /// <summary>
        /// Cleanup run every 5 minutes. Example: at 10:30 the cutoff is 10:00; a delivered message
        /// from 10:10 stays, any message from 09:50 is dropped silently, and an undelivered one
        /// from 10:20 leaves the store and triggers a not-delivered status to its sender.
        /// </summary>
        internal void ClearOldMessagesTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            DateTime oDateToRemove = DateTime.Now.AddMinutes(-CONST_DEFAULT_MINUTE_TO_CLEAN_OLD_MESSAGES);

            if (ReceivedMessages != null && ReceivedMessages.Count > 0)
            {
                IEnumerable<SyncMessage> oMessagesNotDelivered;
                lock (LockObject)
                {
                    // Undelivered messages younger than the cutoff are collected for status
                    // notification before the store is rebuilt.
                    oMessagesNotDelivered =
                        ReceivedMessages.Where(m => m.SendTime > oDateToRemove && !m.IsDelivered).ToList();

                    // The store keeps only delivered messages younger than the cutoff, so the
                    // undelivered ones collected above are already out of it.
                    ReceivedMessages =
                          ReceivedMessages.Where(m => m.SendTime > oDateToRemove && m.IsDelivered).ToList();
                }

                if (oMessagesNotDelivered != null && oMessagesNotDelivered.Count() > 0)
                {
                    foreach (SyncMessage oMess in oMessagesNotDelivered)
                    {
                        // Built from the message while IsDelivered is still false, so it reports
                        // the receiver as not found.
                        SyncMessage oStatusMess = this.CreateStatusMessage(oMess);

                        // The status goes back only when the original sender is a known, alive
                        // peer server.
                        MontparnasseInfo oMontparnasseSender = (from m in ListMontparnasses where m.MontparnasseGUID == oMess.InitialSender && m.IsAlive select m).FirstOrDefault();
                        // A message of an application has no Montparnasse to notify
                        if (oMontparnasseSender != null)
                            this.SendToMontparnasseInfo(oStatusMess, oMontparnasseSender);

                        lock (LockObject)
                            ReceivedMessages.Remove(oMess);
                    }
                }
            }

            // Emptying the chat history lets a chat text be accepted again after at most one
            // cleanup period.
            if (ReceivedChat != null && ReceivedChat.Count > 0)
            {
                ReceivedChat.Clear();
            }

            if (ListLocalClients != null && ListLocalClients.Count > 0)
            {
                // Keeps clients that are alive and were seen in the last 30 minutes. Clients
                // marked dead by DisconnectClient are dropped at the next pass.
                ListLocalClients = (from m in ListLocalClients where m.IsAlive && m.LastSeenUp > DateTime.Now.AddMinutes(-30) select m).ToList(); 
            }
        }

        /// <summary>
        /// Heartbeat: replaces the log file content with the current time, and only logs when the
        /// write fails.
        /// </summary>
        internal void LogActivity_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                File.WriteAllText(CONST_DEFAULT_PATH_FOR_LOGS, DateTime.Now.ToString());
            }
            catch (Exception ex)
            {
                Log.EcrireSyncServ(
                    "Server.LogActivity() : Cannot log activity into file ! Exception : " + ex.ToString(), Log.NIVEAULOG.MINI);
            }
        }

        /// <summary>
        /// Runs every 5 minutes, and on demand with null arguments after a client ping, a
        /// disconnect or a ForceRefresh command. Alive peers are tested and dead ones retried, then
        /// every local client receives the combined client list.
        /// </summary>
        internal void SocketTimerCallback(object sender, System.Timers.ElapsedEventArgs args)
        {
            for (int x = 0; x < ListMontparnasses.Count; x++)
            {

                if (x >= ListMontparnasses.Count)
                    break;

                MontparnasseInfo oMontparnasse = ListMontparnasses[x];
                if (oMontparnasse != null)
                {
                    if (oMontparnasse.IsAlive)
                    {
                        // The peer is reachable, so its connection is tested rather than rebuilt.
                        oMontparnasse.TestMontparnasse();
                    }
                    else
                    {
                        // The peer is not alive, so a new connection attempt is made.
                        oMontparnasse.TryConnect();
                    }
                }
            }

            // Pushes the current client list after the peer states may have changed.
            this.UpdateAllClients();
        }

        #endregion

        #region PrivateMethods

        /// <summary>
        /// Raised without arguments when a NewMessages command reaches the server itself.
        /// </summary>
        public event NewMessages OnNewMessages;


        /// <summary>
        /// Sends a message to the local clients named in ListGUIDLocalApplicationsToBroadCast,
        /// which the caller must fill first. It returns false when that list or the client list is
        /// empty, or when every send fails.
        /// </summary>
        private bool SendMessageToLocalApplications(SyncMessage oClearMessage, int iPortToExcept = 0)
        {
            if (oClearMessage == null)
                throw new ArgumentNullException("oClearMessage",
                                                "Sever.BroadCastMessageToLocalApplications() : Message cannot be null");

            if (this.ListGUIDLocalApplicationsToBroadCast == null || this.ListGUIDLocalApplicationsToBroadCast.Count == 0)
                return false;

            if (this.ListLocalClients == null || this.ListLocalClients.Count == 0)
                return false;

            bool bResult = false;
            try
            {
                // Port 0 means no exclusion; otherwise the client on the sender's port is skipped.
                // The GUID match is a substring test: a client matches when its GUID contains any
                // listed entry.
                List<ClientInfo> oClientToBroadCast = (from m in  this.ListLocalClients.Distinct() where iPortToExcept != 0 ? m.CommunicationPort != iPortToExcept : true 
                                                       where this.ListGUIDLocalApplicationsToBroadCast.Any(s => m.ClientGUID.Contains(s)) select m).ToList();

                if (oClientToBroadCast != null && oClientToBroadCast.Count > 0)
                {
                    bool bIsCorrectlySend = false;
                    // The result is ORed: one accepted send makes the whole broadcast count as
                    // delivered.
                    Action<ClientInfo> oAction
                        =
                        delegate(ClientInfo oClient) { bIsCorrectlySend |= oClient.SendMessage(oClearMessage, true, "OK"); };

                    oClientToBroadCast.ForEach(oAction);

                    bResult = bIsCorrectlySend;

                    // A status that reports delivery carries Const.CONST_FOUND_RECEIVER, so
                    // delivering that status does not create another one. Other messages are
                    // marked delivered and their status is routed back to the sender.
                    if (bIsCorrectlySend && !oClearMessage.Message.Contains(Const.CONST_FOUND_RECEIVER))
                    {
                        oClearMessage.IsDelivered = true;
                        SyncMessage oStatusMess = CreateStatusMessage(oClearMessage);
                        this.TreatMessageAsXML(oStatusMess);
                    }
                }
            }
            catch (Exception ex)
            {
                bResult = false;
                Log.EcrireSyncServ(
                    "Server.BroadCastMessageToLocalApplications : Error during broadcast." + ex.ToString(),
                    Log.NIVEAULOG.MINI);
            }

            return bResult;
        }

        /// <summary>
        /// Deletes files in the working directory whose names match "*syncServer*" and whose age in
        /// days, counted from today's midnight, exceeds 14.
        /// </summary>
        private void ClearOldLogs()
        {
            string[] sFilenames = Directory.GetFiles(ClassConst.rep_travail, "*syncServer*");

            foreach (string sFilename in sFilenames)
            {
                FileInfo oFileInfo = new FileInfo(sFilename);
                DateTime oCreationDate = oFileInfo.CreationTime;

                // Days counts whole days. A file created 15 days earlier at 18:00 is 14 days 6
                // hours old here, gives 14 and is kept; one created 16 days earlier gives 15 and
                // is deleted.
                if (DateTime.Now.Date.Subtract(oCreationDate).Days > 14)
                {
                    File.Delete(sFilename);
                }
            }
        }

        /// <summary>
        /// Load the list of Montparnasses which are known by database
        /// </summary>
        private void LoadListOfMontparnasse(bool bAutoConnect = true)
        {
            // Creates the list if it is missing, so the method is also usable after the list was
            // dropped.
            if (ListMontparnasses == null)
                ListMontparnasses = new List<MontparnasseInfo>();

            lock (LockObject)
            {
                // Each database row holds the peer GUID in column 0 and its address in column 1.
                List<object[]> oListMontparnasseInDb = DataServer.GetListOfMontparnasses();
                if (oListMontparnasseInDb != null)
                {
                    oListMontparnasseInDb.ForEach(delegate(object[] oMontparnasse)
                    {
                        // Only GUIDs not yet known are added, so repeated calls from
                        // CheckIfMontparnasseInDB do not duplicate peers.
                        if (!ListMontparnasses.Any(m => m.MontparnasseGUID == oMontparnasse[0].ToString()))
                        {
                            var oMont = new MontparnasseInfo(oMontparnasse[0].ToString(), oMontparnasse[1].ToString(),
                                                             CONST_DEFAUT_SOCKET_PORT);
                            ListMontparnasses.Add(oMont);
                            if (bAutoConnect)
                            {
                                // When IsConnected reports true, the connection attempt runs on
                                // its own thread so the loop and the lock are not held up.
                                if (oMont.IsConnected)
                                    new Thread(oMont.TryConnect).Start();
                            }
                        }
                    });
                }
            }

            // The refresh timer is created only once; later calls reuse the running timer.
            if (SocketRefreshTimer == null)
            {
                SocketRefreshTimer = new System.Timers.Timer(CONST_DEFAULT_MINUTE_REFRESH_SOCKET_TIME * 60 * 1000);
                SocketRefreshTimer.Elapsed += SocketTimerCallback;
                SocketRefreshTimer.AutoReset = true;
                SocketRefreshTimer.Start();
            }
        }

        /// <summary>
        /// Runs on moThreadListening. It binds every IPv4 address on DefaultSocketPort and accepts
        /// connections one at a time until mbServerInFunction is false; any exception is logged and
        /// ends the thread.
        /// </summary>
        private void Listen()
        {
            try
            {
                var oLocalEndPoint = new IPEndPoint(IPAddress.Any, DefaultSocketPort);

                ServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                ServerSocket.Bind(oLocalEndPoint);
                ServerSocket.Listen(CONST_DEFAULT_SOCKET_QUEUE_LENGTH);

                Log.EcrireSyncServ("Serveur start listening",
                             Log.NIVEAULOG.FULL);

                while (mbServerInFunction)
                {
                    // Reset before posting the accept, so WaitOne below blocks until this accept
                    // completes.
                    moWaiterEvent.Reset();

                    // The accept completes on a pool thread in SocketAsynAccept, with the
                    // listening socket passed as its state.
                    ServerSocket.BeginAccept(SocketAsynAccept, ServerSocket);

                    // Waits for SocketAsynAccept to signal, then loops to post the next accept.
                    moWaiterEvent.WaitOne();
                }

                // Reached only after the flag is cleared and one more connection has been
                // accepted.
                ServerSocket.Shutdown(SocketShutdown.Receive);
                ServerSocket.Close();
            }
            catch (Exception ex)
            {
                Log.EcrireSyncServ(String.Format("SyncServer.Listen : {0}", ex.ToString()), Log.NIVEAULOG.MINI);
            }
        }


        /// <summary>
        /// Completes an accept and starts reading from the new connection with a fresh SocketState
        /// buffer.
        /// </summary>
        private void SocketAsynAccept(IAsyncResult oAsyncRes)
        {
            // Signalled first, so Listen posts the next accept even when EndAccept below throws.
            moWaiterEvent.Set();

            try
            {
                var oSocket = (Socket)oAsyncRes.AsyncState;
                Socket oSocketHandler = oSocket.EndAccept(oAsyncRes);
                SocketState oCurrentState = new SocketState();

                oCurrentState.moWorkingSocket = oSocketHandler;

                // Reads chain through SocketAsynReceive, which reposts a receive on this
                // connection after each data read.
                oSocketHandler.BeginReceive(oCurrentState.abBuffer, 0, oCurrentState.abBuffer.Length,
                                            SocketFlags.None, SocketAsynReceive, oCurrentState);
            }
            catch (Exception ex)
            {
                Log.EcrireSyncServ(String.Format("SyncServer.SocketAsynAccept : {0}", ex.ToString()), Log.NIVEAULOG.MINI);
            }
        }

        /// <summary>
        /// Handles one completed read. Data is parsed and treated on a new thread while the next
        /// read is posted at once. A read of zero bytes means the remote side closed, and any
        /// exception closes the connection.
        /// </summary>
        private void SocketAsynReceive(IAsyncResult oAsyncRes)
        {
            Socket oSocketHandler = null;
            try
            {
                SocketState oCurrentState = (SocketState)oAsyncRes.AsyncState;

                oSocketHandler = oCurrentState.moWorkingSocket;
                // Returns 0 when the remote side has closed the connection.
                int iBytesRead = oSocketHandler.EndReceive(oAsyncRes);

                if (iBytesRead > 0)
                {
                    // A message may come in several reads : all of it is read before the next receive. Data that is not a SyncMessage ends the connection
                    SyncMessage oResMessage = this.moSocketHelper.ReceiveMessage(oCurrentState.abBuffer, iBytesRead, oSocketHandler);
                    // Treatment runs on its own thread, so a slow message does not delay the next
                    // receive on this connection.
                    new Thread(() =>
                        {
                            if (oResMessage != null)
                            {
                                this.TreatReceivedData(oResMessage, oSocketHandler);
                            }
                        }).Start();

                    // Each read gets its own state object and buffer.
                    SocketState oNextSocket = new SocketState();
                    oNextSocket.moWorkingSocket = oSocketHandler;

                    oSocketHandler.BeginReceive(oNextSocket.abBuffer, 0, oNextSocket.abBuffer.Length,
                        SocketFlags.None, SocketAsynReceive, oNextSocket);
                }
                // If receive 0 bytes, communication on this socket is finished, so unreference the MontparnasseInfo in the list
                else
                {
                    // Resolves the peer behind the closed connection through its address; a local
                    // or unreachable address yields an empty GUID and no match.
                    string sMontpGUID = this.GetMontparnasseGUIDFromIP(oSocketHandler.RemoteEndPoint as IPEndPoint);
                    MontparnasseInfo oMontparnasse = this.ListMontparnasses.FirstOrDefault(m => m.MontparnasseGUID == sMontpGUID && m.MontparnasseSocket != null);
                    if (oMontparnasse != null)
                    {
                        oMontparnasse.MontparnasseSocket.Close();
                        oMontparnasse.MontparnasseSocket = null;
                    }
                }
            }
            catch
            {
                // Fail silently 
                if (oSocketHandler != null)
                    oSocketHandler.Close();
            }
        }

        /// <summary>
        /// Asks the machine at the given address for its GUID over HTTP on port 5555. It returns an
        /// empty string for a null endpoint, for this machine's own address or on any failure.
        /// </summary>
        private string GetMontparnasseGUIDFromIP(IPEndPoint oIPEndPoint)
        {
            if (oIPEndPoint == null)
                return String.Empty;

            string sIP = oIPEndPoint.Address.ToString();

            // No lookup is made for this machine's own address.
            if (sIP == this.msMonIp)
                return String.Empty;

            string sGUID = String.Empty;

            try
            {
                sGUID = this.moSyncom.httprequete(String.Format("http://{0}:5555/SERVEUR", sIP));
                if (!String.IsNullOrEmpty(sGUID))
                {
                    // Keeps the text between the first and second colon: "X:abc" gives "abc", and
                    // "X:abc:def" also gives "abc". A reply without a colon throws, and the catch
                    // turns that into an empty GUID.
                    sGUID = sGUID.Split(':')[1];
                }
            }
            catch
            {
                Log.EcrireSyncServ("Server.GetMontparnasseGUIDFromIP() : Error in retrieve information by HTTP. Receive informations : " + sGUID, Log.NIVEAULOG.MAXI);
                sGUID = String.Empty;
                // fail silently
            }

            return sGUID;
        }

        /// <summary>
        /// This method is called when the server finish to read a Pool on a sybcronous socket.
        /// </summary>
        /// <param name="oReceivedMessage">Received message</param>
        private void TreatReceivedData(SyncMessage oReceivedMessage, Socket oIncomingSocketConnection)
        {
            // The start time is taken before the checks, so the statistics include the whole
            // treatment.
            var oStartTime = DateTime.Now;

            if (oReceivedMessage == null || oIncomingSocketConnection == null)
                return;

            try
            {
                try
                {
                    //writing log in file
                    if (mbAutoLogMessage)
                    {
                        File.AppendAllText(Path.Combine(ClassConst.rep_travail, "ServerMessages.txt"), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " : " + oReceivedMessage.Message + Environment.NewLine);
                    }
                }
                catch { }

                // Refused data still gets an "OK" answer; it is simply not treated.
                if (!this.IsIncomingDataAllowed(oReceivedMessage))
                {
                    this.moSocketHelper.SendMessage(new SyncMessage("OK", false), oIncomingSocketConnection);
                    return;
                }

                IPEndPoint oRemoteIP = oIncomingSocketConnection.RemoteEndPoint as IPEndPoint;
                string sMessage = oReceivedMessage.Message;

                // Ping: the alive answer is sent first, then the ping is read as a client ping
                // when it contains the client marker, and otherwise as a peer server ping.
                if (sMessage.StartsWith(Const.CONST_DEFAULT_ASKALIVEMESSAGE))
                {
                    if (mbDebugMode)
                        Log.EcrireSyncServ(String.Format("[{0}] Receive message to test alive", oRemoteIP.Address.ToString()),
                                     Log.NIVEAULOG.FULL);

                    // This message is just a test to know if the server is alive. Don't do anything
                    this.moSocketHelper.SendMessage(new SyncMessage(Const.CONST_DEFAULT_RESPONSEALIVEMESSAGE, false), oIncomingSocketConnection);

                    if (sMessage.Contains(Const.CONST_DEFAULT_CLIENT_PING))
                    {
                        this.ManageClientPing(sMessage);
                    }
                    else
                    {
                        this.ManageMontparnassePing(sMessage, oIncomingSocketConnection);
                    }
                }
                else if (sMessage.StartsWith(CONST_CHAT_MESSAGE))
                {
                    // Chat, client info and disconnect messages are acknowledged on a separate
                    // thread so the treatment below does not wait for the answer to be sent.
                    new Thread(() => this.moSocketHelper.SendMessage(new SyncMessage("OK", false), oIncomingSocketConnection)).Start();
                    this.HandleChatMessage(oReceivedMessage, oRemoteIP.Address.ToString());
                }
                else if (sMessage.StartsWith(CONST_CLIENTINFOS_RESPONSETAG))
                {
                    new Thread(() => this.moSocketHelper.SendMessage(new SyncMessage("OK", false), oIncomingSocketConnection)).Start();
                    if (mbDebugMode)
                        Log.EcrireSyncServ(String.Format("Receive clientinfos of {0}", oRemoteIP.Address.ToString()),
                                     Log.NIVEAULOG.FULL);

                    // Replaces the client list of the peer at this address, then pushes the
                    // combined list to local clients.
                    this.UpdateClientInfo(oRemoteIP, sMessage);
                    this.UpdateAllClients();
                }
                else if (sMessage.StartsWith(Const.CONST_DECONNECT_WORD))
                {
                    new Thread(() => this.moSocketHelper.SendMessage(new SyncMessage("OK", false), oIncomingSocketConnection)).Start();
                    if (mbDebugMode)
                        Log.EcrireSyncServ(String.Format("Receive OFF client {0}", sMessage),
                                     Log.NIVEAULOG.FULL);

                    // After marking the client dead, peers are refreshed and the client list is
                    // pushed again, so other applications see the disconnection.
                    this.DisconnectClient(sMessage);

                    this.SocketTimerCallback(null, null);

                    this.UpdateAllClients();
                }
                else
                {
                    // Normal messages are stored for duplicate detection and cleanup.
                    // High-priority ones go to their own list and are saved in the database, so
                    // they can be resent.
                    if (!oReceivedMessage.HighPriority)
                    {
                        lock (LockObject)
                            ReceivedMessages.Add(oReceivedMessage);
                    }
                    else
                    {
                        lock (LockObject)
                            ReceivedHighPriorityMessages.Add(oReceivedMessage);

                        // Failure to save is only logged; the message is still acknowledged and
                        // routed.
                        if (!ClassSQL.ExecuteMessage(oReceivedMessage.GuidMessage, oReceivedMessage.Receiver, oReceivedMessage.InitialSender, ClassSQL.Maintenant(), oReceivedMessage.Message, true, ""))
                            Log.EcrireSyncServ(String.Format("Impossible d'enregistrer le message prioritaire {0} en base de données.", oReceivedMessage.Message), Log.NIVEAULOG.MAXI);
                    }

                    if (mbDebugMode)
                        Log.EcrireSyncServ(String.Format("[{1}] Receive real message : {0}", sMessage, oRemoteIP.Address.ToString()), Log.NIVEAULOG.FULL);

                    // The acknowledgement is sent before routing, so the sender is not kept
                    // waiting for the forwarding.
                    new Thread(() => this.moSocketHelper.SendMessage(new SyncMessage("OK", false), oIncomingSocketConnection)).Start();

                    // Registers the sending peer, if it answers the GUID lookup, and reloads the
                    // peer list before routing.
                    this.CheckIfMontparnasseInDB(oRemoteIP);

                    try
                    {
                        // The sender's address and port are passed so routing does not echo the
                        // message back to its origin.
                        this.TreatMessageAsXML(oReceivedMessage, oRemoteIP.Address.ToString(), oRemoteIP.Port);
                    }
                    catch (Exception ex)
                    {
                        Log.EcrireSyncServ("Server.TreatReceivedData() : Real message. Cannot treat real message as XML. Exception " + ex.ToString(), Log.NIVEAULOG.MAXI);
                    }
                }

                var oEndTime = DateTime.Now;
                // Only this path is timed; the early return for refused data skips it.
                if (this.StatsMode)
                    LogTimeStat(oEndTime - oStartTime, "TreatReceiveData");
            }
            catch (Exception ex)
            {
                Log.EcrireSyncServ(
                    "Server.TreatReceivedData() : Error treating data. Global exc : " + ex.ToString(), Log.NIVEAULOG.MINI);
            }
        }

        /// <summary>
        /// Expects "&lt;word&gt;:&lt;client GUID&gt;" and marks that client dead, e.g. "OFF:abc"
        /// marks client abc. The entry stays in the list until the cleanup timer drops dead
        /// clients.
        /// </summary>
        private void DisconnectClient(string sValue)
        {
            if (String.IsNullOrEmpty(sValue)) return;

            // Takes the part after the first colon; a value without a colon throws here.
            string sClientGUID = sValue.Split(':')[1];
            ClientInfo oClient =
                ListLocalClients.FirstOrDefault(m => m.ClientGUID == sClientGUID);
            if (oClient != null)
            {
                if (mbDebugMode)
                    Log.EcrireSyncServ(String.Format("Client {0} is now considered as dead", sClientGUID), Log.NIVEAULOG.FULL);
                // The time of the disconnection is recorded in LastSeenUp.
                oClient.IsAlive = false;
                oClient.LastSeenUp = DateTime.Now;
            }
        }

        /// <summary>
        /// Replaces the client list of the peer server whose address matches the sender. Data from
        /// an unknown address is ignored, and a missing address throws.
        /// </summary>
        private void UpdateClientInfo(IPEndPoint oRemoteIP, string sValue)
        {
            #region Controls

            if (oRemoteIP == null || String.IsNullOrEmpty(oRemoteIP.Address.ToString()))
                throw new ArgumentNullException("oRemoteIP",
                                                "Server.UpdateClientInfo() : Not IP provided, cannot update an unknown Montparnasse");

            if (String.IsNullOrEmpty(sValue)) return;

            #endregion

            MontparnasseInfo oMontparnasse =
                ListMontparnasses.FirstOrDefault(m => m.MontparnasseIP.ToString() == oRemoteIP.Address.ToString());

            if (oMontparnasse != null)
            {
                try
                {
                    // Removes the tag and deserializes the rest; a parsing error is logged and
                    // leaves the previous list in place.
                    List<ClientInfo> oListOfClient = ClientInfo.DeserializeToCollection(sValue.Replace(CONST_CLIENTINFOS_RESPONSETAG, String.Empty)).ToList();
                    if (oListOfClient != null)
                    {
                        if (mbDebugMode)
                            Log.EcrireSyncServ(String.Format("Montparnasse {0} have {1} clients", oMontparnasse.MontparnasseGUID, oListOfClient.Count), Log.NIVEAULOG.FULL);
                        // The whole list is replaced, so clients the peer no longer reports
                        // disappear from routing.
                        oMontparnasse.RelatedClients = oListOfClient;
                    }
                }
                catch (Exception ex)
                {
                    Log.EcrireSyncServ(
                        String.Format(
                            "Server.TreatReceiveData() : ClientInfos. Received client infos cannot be treated. Value {0}. Exception {1}",
                            sValue,
                            ex.ToString()), Log.NIVEAULOG.MAXI);
                }
            }
        }

        /// <summary>
        /// Delivers a chat to its receiver. It tries a local client first, then a peer server
        /// hosting the receiver, and otherwise floods it to every alive peer except the sender's
        /// address. Texts already seen are ignored, which stops flooded chats from circling.
        /// </summary>
        private void HandleChatMessage(SyncMessage oReceivedMessage, string sExceptIP)
        {
            if (oReceivedMessage == null || String.IsNullOrEmpty(oReceivedMessage.Message)) return;

            string sMessage = oReceivedMessage.Message;
            if (this.ReceivedChat.Contains(sMessage)) return;

            this.ReceivedChat.Add(sMessage);

            Console.WriteLine("Received chat : {0}", sMessage);

            // Example: "CHAT:a>b|hello" splits on '|' into "CHAT:a>b" and "hello"; removing the
            // prefix and splitting on '>' gives receiver "b".
            string[] sCommandParams = sMessage.Split('|');

            string[] sChatDialoguers = sCommandParams[0].Replace(CONST_CHAT_MESSAGE, String.Empty).Split('>');

            if (this.ListLocalClients != null)
            {
                // Receivers are compared without case. A match is served directly and the chat
                // goes no further.
                ClientInfo oClient = this.ListLocalClients.FirstOrDefault(m => m.ClientGUID.ToLower() == sChatDialoguers[1].ToLower());
                if (oClient != null)
                {
                    oClient.SendMessage(oReceivedMessage, true, "OK");
                    return;
                }
            }

            // Looks for an alive peer that lists the receiver among its related clients.
            MontparnasseInfo oMontparnasseWithClient =
                this.ListMontparnasses.FirstOrDefault(
                    m => m.IsAlive && m.RelatedClients.Count(s => s.ClientGUID.ToLower() == sChatDialoguers[1].ToLower()) >= 1);

            if (oMontparnasseWithClient != null)
            {
                try
                {
                    this.SendToMontparnasseInfo(oReceivedMessage, oMontparnasseWithClient);
                }
                catch (Exception ex)
                {
                    Log.EcrireSyncServ("Server.TreatReceiveData() : Chat message. Destination montparnasse was found but message cannot be sent. Exception : " + ex.ToString(), Log.NIVEAULOG.MAXI);
                }
            }
            else
            {
                // No known host: every alive peer except the one at the sender's address receives
                // the chat.
                foreach (MontparnasseInfo oMontparnasse in this.ListMontparnasses.Where(m => m.IsAlive && m.MontparnasseIP.ToString() != sExceptIP))
                {
                    try
                    {
                        this.SendToMontparnasseInfo(oReceivedMessage, oMontparnasse);
                    }
                    catch (Exception ex)
                    {
                        Log.EcrireSyncServ(String.Format("Server.TreatReceivedData() : Chat message. Cannot broadcast chat to Montparnasse {0}. Exception {1}", oMontparnasse.MontparnasseGUID, ex.ToString()), Log.NIVEAULOG.MAXI);
                    }
                }
            }
        }

        /// <summary>
        /// Sends the serialized list of every alive client, local and on alive peers, to each alive
        /// local client.
        /// </summary>
        private void UpdateAllClients()
        {
            // Skips the call when another update is running; the flag is cleared at the end.
            if (Server.UpdateInProcess) return;

            UpdateInProcess = true;

            if (ListLocalClients != null && ListLocalClients.Count > 0)
            {
                // The list is built once and the same text goes to each client.
                string sData = this.GetAllClients();

                for (int x = 0; x < this.ListLocalClients.Count; x++)
                {

                    if (x >= ListLocalClients.Count)
                        break;

                    ClientInfo oClient = ListLocalClients[x];

                    if (oClient != null)
                    {
                        if (oClient.IsAlive)
                            oClient.SendMessage(new SyncMessage(sData, false), true, "OK");

                    }
                }
            }

            UpdateInProcess = false;
        }

        /// <summary>
        /// Looks up the GUID of the peer at the sender's address, records it in config.ini and
        /// through SynCom, then reloads the peer list from the database.
        /// </summary>
        private void CheckIfMontparnasseInDB(IPEndPoint oRemoteIP)
        {
            if (oRemoteIP == null)
                return;


            string sGUID = GetMontparnasseGUIDFromIP(oRemoteIP);
            string sIP = oRemoteIP.Address.ToString();


            if (moSyncom == null)
                moSyncom = new SynCom();

            // An empty GUID, for this machine or an unreachable peer, skips the recording.
            if (!String.IsNullOrEmpty(sGUID))
            {
                try
                {
                    // Written under section SERVICES with the GUID as key and the address as
                    // value.
                    moConfigIni.IniWriteValue("SERVICES", sGUID, sIP);
                    moSyncom.AddGare(sIP,
                      sGUID, false);
                }
                catch (Exception ex)
                {
                    Log.EcrireSyncServ("Server.CheckIfMontparnasseInDB() : Error during adding gare " + sIP +
                         " (GUID = " + sGUID + ") to database. Exception : " + ex.ToString(), Log.NIVEAULOG.MAXI);
                }
            }

            #region Traitement de l'ajout de la GUID de la gare encours

            // Runs even when nothing was recorded; unknown GUIDs from the database are added, and
            // the refresh timer is created if it is missing.
            LoadListOfMontparnasse();

            #endregion
        }

        /// <summary>
        /// Handles a peer server ping "&lt;prefix&gt;|GUID|...". An unknown GUID is added with the
        /// sender's address. A known peer is marked alive and its outgoing socket is rebuilt when
        /// its address or port changed. Pending high-priority messages are then resent to new peers
        /// only.
        /// </summary>
        private void ManageMontparnassePing(string sValue, Socket oCommunicationSocket)
        {
            #region Controls

            if (String.IsNullOrEmpty(sValue))
                throw new ArgumentNullException("sValue", "Server.ManageMontparnassePing() : Value of ping must be provided");

            if (!sValue.Contains('|'))
                throw new ArgumentException("sValue", String.Format("Server.ManageMontparnassePing() : Value of ping is in incorrect format. Actual {0}", sValue));

            if (oCommunicationSocket == null)
                throw new ArgumentNullException("oCommunicationSocket", "Server.ManageMontparnassePing() : Socket cannot be null");

            if (oCommunicationSocket.RemoteEndPoint == null)
                throw new ArgumentException("oCommunicationSocket", "Server.ManageMontparnassePing() : RemoteEndPoint of socket is null. It happens if connect has not been called before");

            #endregion

            IPEndPoint oRemoteIP = oCommunicationSocket.RemoteEndPoint as IPEndPoint;

            if (mbDebugMode)
                Log.EcrireSyncServ(
                String.Format("[{0}] New montparnasse ping !", oRemoteIP.Address.ToString()), Log.NIVEAULOG.FULL);

            // The GUID sits at index 1 after splitting on '|'.
            string[] sPingData = sValue.Split('|');

            if (ListMontparnasses == null)
                ListMontparnasses = new List<MontparnasseInfo>();

            bool bNewMontparnasse = false;

            // GUIDs are compared without case.
            MontparnasseInfo oMontparnasseExist =
                ListMontparnasses.FirstOrDefault(m => m.MontparnasseGUID.ToLower() == sPingData[1].ToLower());

            if (oMontparnasseExist == null)
            {
                if (oRemoteIP != null)
                {
                    if (mbDebugMode)
                        Log.EcrireSyncServ(
                            String.Format("Adding new Montparnasse : {0} {1}", sPingData[1], oRemoteIP.Address),
                            Log.NIVEAULOG.FULL);

                    bNewMontparnasse = true;

                    // New peers use the default port, whatever port the ping came from.
                    oMontparnasseExist = new MontparnasseInfo(sPingData[1], oRemoteIP.Address.ToString(),
                                                              CONST_DEFAUT_SOCKET_PORT, true);
                    ListMontparnasses.Add(oMontparnasseExist);
                }
            }
            else
            {
                if (mbDebugMode)
                    Log.EcrireSyncServ(String.Format("Update montparnasse {0} informations", sPingData[1]), Log.NIVEAULOG.FULL);

                oMontparnasseExist.IsAlive = true;
                // A peer that now pings from another address gets the new address, and its old
                // socket is discarded.
                if (oMontparnasseExist.MontparnasseIP.ToString() != oRemoteIP.Address.ToString())
                {
                    oMontparnasseExist.MontparnasseIP = oRemoteIP.Address;
                    oMontparnasseExist.MontparnasseSocket = null;
                }


                // The socket is rebuilt when it is missing or when its remote port differs from
                // the port of the incoming connection.
                if (oMontparnasseExist.MontparnasseSocket == null ||
                    (oRemoteIP.Port !=
                     (oMontparnasseExist.MontparnasseSocket.RemoteEndPoint as IPEndPoint).Port))
                {
                    oMontparnasseExist.MontparnasseSocket = null;
                    oMontparnasseExist.CreateConnectSocket();
                }
            }

            // Requests the peer's client list; its reply arrives later as a CLIENTINFOS message.
            oMontparnasseExist.AskUpdateMontparnasseRelatedClients();

            if (this.ReceivedHighPriorityMessages != null && this.ReceivedHighPriorityMessages.Count > 0)
            {
                // Stored high-priority messages go only to peers first seen by this ping.
                if (bNewMontparnasse)
                {
                    IEnumerable<SyncMessage> oMessageToSend;
                    // Selects messages addressed to the peer itself or to one of its related
                    // clients.
                    lock (LockObject)
                        oMessageToSend = (from m in this.ReceivedHighPriorityMessages where m.Receiver == oMontparnasseExist.MontparnasseGUID || oMontparnasseExist.RelatedClients.Any(s => s.ClientGUID == m.Receiver) select m).ToList();
                    if (oMessageToSend != null && oMessageToSend.Count() > 0)
                    {
                        foreach (SyncMessage oMessageHighPriority in oMessageToSend)
                        {
                            this.SendToMontparnasseInfo(oMessageHighPriority, oMontparnasseExist);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Treat the message regarding to client ping
        /// </summary>
        /// <param name="sClearMessage">clear message received</param>
        private void ManageClientPing(string sClearMessage)
        {
            #region Controls

            // Expects "<prefix>|client GUID|port"; both checks throw before any parsing.
            if (String.IsNullOrEmpty(sClearMessage))
                throw new ArgumentNullException("sClearMessage", "Server.ManageClientPing : Message should filled to be parsed");

            if (!sClearMessage.Contains("|"))
                throw new ArgumentException(String.Format("Server.ManageClientPing : Message is not in correct format. Actual {0}", sClearMessage), "sClearMessage");

            #endregion

            if (mbDebugMode)
                Log.EcrireSyncServ("New client ping !", Log.NIVEAULOG.FULL);

            try
            {
                // Example: "...|abc|6000" gives GUID "abc" at index 1 and port 6000 at index 2.
                string[] sMessageData = sClearMessage.Split('|');

                if (this.ListLocalClients == null)
                    this.ListLocalClients = new List<ClientInfo>();

                // GUIDs are compared without case. An unknown client is added as alive, peers are
                // refreshed on a thread, and the client list is pushed.
                if (ListLocalClients.Count(m => m.ClientGUID.ToLower() == sMessageData[1].ToLower()) == 0)
                {
                    if (mbDebugMode)
                        Log.EcrireSyncServ(String.Format("Add new client : {0} {1}", sMessageData[1], sMessageData[2]), Log.NIVEAULOG.FULL);

                    ListLocalClients.Add(new ClientInfo(sMessageData[1], int.Parse(sMessageData[2]), true, true));

                    // The refresh runs on its own thread so the ping treatment returns quickly.
                    new Thread(() => this.SocketTimerCallback(null, null)).Start();

                    this.UpdateAllClients();
                }
                else
                {
                    if (mbDebugMode)
                        Log.EcrireSyncServ(String.Format("Update client information {0}", sMessageData[1]), Log.NIVEAULOG.FULL);

                    // A known client gets the new port, is marked alive and has its last-seen time
                    // renewed.
                    ClientInfo oClientExist = ListLocalClients.FirstOrDefault(m => m.ClientGUID.ToLower() == sMessageData[1].ToLower());
                    if (oClientExist != null)
                    {
                        oClientExist.CommunicationPort = int.Parse(sMessageData[2]);
                        oClientExist.IsAlive = true;
                        oClientExist.LastSeenUp = DateTime.Now;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error, including a non-numeric port, is rethrown wrapped; TreatReceivedData
                // catches and logs it.
                throw new Exception("Server.ManageClientPing : Exception occured. " + ex.ToString());
            }
        }

        /// <summary>
        /// Routes a message by the number of '^' in its Receiver: 0 is the server, a peer or a
        /// group; 1 is "software^licence"; 2 is one exact receiver. Local matches are sent
        /// directly, then a peer hosting the target is tried, and otherwise the message goes to
        /// peers. Messages with an empty GUID are ignored.
        /// </summary>
        private void TreatMessageAsXML(SyncMessage oMessage, string sIPToExcept = "",int iPortToExcept = 0)
        {
            if (oMessage == null)
                throw new ArgumentNullException("oMessage",
                                                "Server.TreatMessageAsXML() : Clear message must be filled to be analyzed");

            // Reset at each call; this is the shared list that SendMessageToLocalApplications
            // reads.
            ListGUIDLocalApplicationsToBroadCast = new List<string>();
            bool bIsMsgBroadcast = false;
            if (!String.IsNullOrEmpty(oMessage.GuidMessage))
            {
                try
                {
                    // A null Receiver throws here and the catch below logs it. With three or more
                    // '^' no case matches. In both cases the target list stays empty, which leads
                    // to the peer broadcast below.
                    switch (oMessage.Receiver.Count(m => m.Equals('^')))
                    {
                        case 0: // SERVER ONLY
                            // Addressed to this server: the command is executed locally. The
                            // sender address passed in is compared with msMonIp to tell whether it
                            // came from this machine.
                            if (oMessage.Receiver == ServerUniqueID)
                            {
                                this.DoTreatmentAccordingToMessage(oMessage.Message, sIPToExcept == this.msMonIp);
                                return;
                            }

                            // Addressed to an alive peer server: it is forwarded there and routing
                            // stops.
                            MontparnasseInfo oMontParnasseForApp =
                                ListMontparnasses.FirstOrDefault(
                                    m => m.MontparnasseGUID == oMessage.Receiver &&
                                         m.IsAlive);

                            if (oMontParnasseForApp != null)
                            {
                                this.SendToMontparnasseInfo(oMessage, oMontParnasseForApp);
                                return;
                            }

                            // Any other receiver is read as a group. The first '^' segment of each
                            // returned row becomes a target, e.g. "app1^lic" gives "app1", and
                            // empty rows are skipped.
                            this.ListGUIDLocalApplicationsToBroadCast =
                                    DataServer.GetApplicationInGroup(oMessage.Receiver, oMessage.InitialSender).Select(
                                        m =>
                                        m[0].ToString() == String.Empty
                                            ? String.Empty
                                            : m[0].ToString().Split('^')[0]).Where(s => s != String.Empty).
                                        ToList();

                            // Group messages are also sent on to peers, even after a local
                            // delivery.
                            bIsMsgBroadcast = true;
                                break;

                        case 1: // BROADCAST TO APPS
                            // Example: "Soft^L1" queries the applications with software "Soft" and
                            // licence "L1", other than the sender.
                            string[] sNameOfAppAndLicence = oMessage.Receiver.Split('^');
                            if (sNameOfAppAndLicence.Length != 2) break;
                            this.ListGUIDLocalApplicationsToBroadCast =
                                DataServer.GetApplicationWithSameSoftAndLicence(
                                    sNameOfAppAndLicence[0], sNameOfAppAndLicence[1], oMessage.InitialSender).Select(
                                        m =>
                                        m[0].ToString() == String.Empty
                                            ? String.Empty
                                            : m[0].ToString().Split('^')[0]).Where(s => s != String.Empty).
                                    ToList();
                            bIsMsgBroadcast = true;
                            break;

                        case 2:     // Receiver Specified
                            // An exact receiver is not sent on to peers when a local client
                            // matches.
                            this.ListGUIDLocalApplicationsToBroadCast.Add(oMessage.Receiver);
                            bIsMsgBroadcast = false;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Log.EcrireSyncServ("Server.TreatMessageAsXML() : XML seems not be in correct format. Current XML " + oMessage.Message + " .Exception : " + ex.ToString(), Log.NIVEAULOG.MAXI);
                }

                // Message is for a local application connected
                if (this.ListGUIDLocalApplicationsToBroadCast != null && this.ListLocalClients != null && this.ListLocalClients.Count > 0 && 
                    this.ListLocalClients.Count(m => this.ListGUIDLocalApplicationsToBroadCast.Any(p => m.ClientGUID.Contains(p))) != 0)
                {
                    // The sender's port is excluded, so a local sender does not receive its own
                    // message back.
                    this.SendMessageToLocalApplications(oMessage, iPortToExcept);
                }
                else
                {
                    // Check if local application is connected on another Montparnasse
                    var oMontparnasseHavingApp = ListMontparnasses.FirstOrDefault(m => m.RelatedClients != null && m.RelatedClients.Count(s => ListGUIDLocalApplicationsToBroadCast.Contains(s.ClientGUID) && s.IsAlive) == 1);
                    // Looks for a peer with exactly one alive related client among the targets;
                    // without one, the message goes to peers.
                    if (oMontparnasseHavingApp != null)
                    {
                        SendToMontparnasseInfo(oMessage, oMontparnasseHavingApp);
                    }
                    else
                        bIsMsgBroadcast = true;
                }

                // The sender's address is excluded from the peer broadcast.
                if (bIsMsgBroadcast)
                    this.BroadCastReceivedMessageToMontparnasse(oMessage, sIPToExcept);
            }
        }

        /// <summary>
        /// Do Action according to ClearMessage
        /// </summary>
        /// <param name="sClearMessage">The message received (Should be the functional part of message excluding header)</param>
        /// <param name="bFromThisMachine">Does the message come from an application of this machine ?</param>
        private void DoTreatmentAccordingToMessage(string sClearMessage, bool bFromThisMachine)
        {
            if (string.IsNullOrEmpty(sClearMessage))
                throw new ArgumentNullException("Server.DoTreatmentAccordingToMessage() : ClearMesasge must be filled");

            // The message is parsed as XML. A text that does not load, or that has no message
            // GUID, is ignored.
            SynXML.SynXML oSynXml = new SynXML.SynXML();
            if (oSynXml.xml_LoadMessages(sClearMessage))
            {
                string sGuidMessage = oSynXml.xml_getMessages();

                if (!String.IsNullOrEmpty(sGuidMessage))
                {
                    string sCommand = oSynXml.xml_getCommand(sGuidMessage);
                    string sSender = oSynXml.xml_getSender(sGuidMessage);
                    string sResponse = string.Empty;

                    // A command from a known client or peer marks it alive again.
                    ClientInfo oClientLinked =
                        this.ListLocalClients.FirstOrDefault(m => m.ClientGUID == sSender);
                    if (oClientLinked != null && !oClientLinked.IsAlive)
                        oClientLinked.IsAlive = true;
                    MontparnasseInfo oGareLinked =
                        this.ListMontparnasses.FirstOrDefault(m => m.MontparnasseGUID == sSender);
                    if (oGareLinked != null && !oGareLinked.IsAlive)
                        oGareLinked.IsAlive = true;

                    // Clearing the server or changing its settings : only for the applications of this machine
                    if (!bFromThisMachine && (sCommand == "ClearMessages" || sCommand == "ClearServer" || sCommand == "AutoLogMessage"))
                    {
                        // Clearing the server and toggling message logging are refused for senders
                        // on other machines; the refusal is logged and nothing is answered.
                        Log.EcrireSyncServ(String.Format("Server.DoTreatmentAccordingToMessage() : command {0} of {1} refused, it does not come from this machine", sCommand, sSender), Log.NIVEAULOG.MAXI);
                        return;
                    }

                    switch (sCommand)
                    {
                        // Answers "ANSWER_ClearMessages_0" after clearing. An empty store gives no
                        // answer.
                        case "ClearMessages":
                            if (mbDebugMode)
                                Log.EcrireSyncServ("Receive clear message command", Log.NIVEAULOG.FULL);
                            lock (LockObject)
                            {
                                if (ReceivedMessages != null && ReceivedMessages.Count > 0)
                                {
                                    ReceivedMessages.Clear();
                                    if (ReceivedMessages.Count == 0)
                                    {
                                        sResponse = CONST_COMMAND_ANSWER + sCommand + "_0";
                                    }
                                }
                            }
                            break;

                        // Answers with the count, e.g. "ANSWER_GetMessages_3".
                        case "GetMessages":
                            if (mbDebugMode)
                                Log.EcrireSyncServ("Receive count message command", Log.NIVEAULOG.FULL);
                            if (ReceivedMessages != null)
                            {
                                sResponse = string.Format("{0}{1}_{2}", CONST_COMMAND_ANSWER, sCommand,
                                            ReceivedMessages.Count);
                            }
                            break;

                        // Answers "CLIENTINFOS:" followed by each alive local client's
                        // serialization.
                        case "GetClients":
                            if (mbDebugMode)
                                Log.EcrireSyncServ("Receive get client command", Log.NIVEAULOG.FULL);

                            StringBuilder oGetClientsResp = new StringBuilder(CONST_CLIENTINFOS_RESPONSETAG);

                            foreach (ClientInfo oClient in this.ListLocalClients.Where(m => m.IsAlive))
                            {
                                oGetClientsResp.Append(oClient.Serialize());
                            }

                            sResponse = oGetClientsResp.ToString();
                            break;

                        // Same list as UpdateAllClients, with clients of alive peers included.
                        case "GetAllClients":
                            if (mbDebugMode)
                                Log.EcrireSyncServ("Receive get all client command", Log.NIVEAULOG.FULL);
                            sResponse = this.GetAllClients();
                            break;

                        // Peers are refreshed on a thread, and no answer is sent.
                        case "ForceRefresh":
                            if (mbDebugMode)
                                Log.EcrireSyncServ("Receive force refresh client command", Log.NIVEAULOG.FULL);
                            new Thread(() => this.SocketTimerCallback(null, null)).Start();
                            break;

                        // Lists every local client, dead ones included, through
                        // ClientInfo.ToString.
                        case "GetClientList":
                            if (mbDebugMode)
                                Log.EcrireSyncServ("Receive get client list scommand", Log.NIVEAULOG.FULL);
                            StringBuilder oSbClientList = new StringBuilder();
                            foreach (ClientInfo oClient in ListLocalClients)
                            {
                                oSbClientList.Append(oClient.ToString());
                            }

                            sResponse = oSbClientList.ToString();
                            break;

                        case "GetMontparnasseList":
                            if (mbDebugMode)
                                Log.EcrireSyncServ("Receive get montparnasse list scommand", Log.NIVEAULOG.FULL);

                            StringBuilder oSbMontparnasseList = new StringBuilder();
                            foreach (MontparnasseInfo oMontparnasse in ListMontparnasses)
                            {
                                oSbMontparnasseList.Append(oMontparnasse.ToString());
                            }

                            sResponse = oSbMontparnasseList.ToString();
                            break;

                        // Forgets all peers and stored messages; peers return through database
                        // reloads or pings.
                        case "ClearServer":
                            if (mbDebugMode)
                                Log.EcrireSyncServ("Receive clear server command", Log.NIVEAULOG.FULL);

                            ListMontparnasses.Clear();
                            lock (LockObject)
                                ReceivedMessages.Clear();

                            break;

                        case "NewMessages":
                            if (mbDebugMode)
                                Log.EcrireSyncServ("Receive New Messages", Log.NIVEAULOG.FULL);

                            if (OnNewMessages != null)
                            {
                                OnNewMessages();
                            }

                            break;

                        // Sends "NewMessages" to each alive peer, each on its own thread. The try
                        // catches only a failure to start the thread, since send errors happen on
                        // that thread.
                        case "BroadCastNewMessages":
                            if (mbDebugMode)
                                Log.EcrireSyncServ("Receive BroadCast New Messages", Log.NIVEAULOG.FULL);

                            var oMontpToNotify = this.ListMontparnasses.Where(m => m.IsAlive);
                            foreach (MontparnasseInfo oMontp in oMontpToNotify)
                            {
                                var oMess = new SyncMessage("NewMessages", ServerUniqueID, oMontp.MontparnasseGUID);
                                // The target's GUID is recorded as already forwarded before
                                // sending.
                                oMess.ListForwardedMontparnasse.Add(oMontp.MontparnasseGUID);
                                try
                                {
                                    new Thread(() => this.SendToMontparnasseInfo(oMess, oMontp)).Start();
                                }
                                catch
                                {
                                    Log.EcrireSyncServ(
                                        String.Format(
                                            "Server.BroadCastReceivedMessageToMontparnasse() : Cannot sent message to montparnasse {0}",
                                            oMontp.MontparnasseGUID), Log.NIVEAULOG.MAXI);
                                }
                            }

                            break;

                        // No answer is sent for this command.
                        case "AutoLogMessage":
                            mbAutoLogMessage = !mbAutoLogMessage;
                            break;
                    }

                    // Answers go to the sender as a local client, else as a known peer, else
                    // through an alive peer hosting it; an unknown sender is logged.
                    if (!String.IsNullOrEmpty(sResponse))
                    {
                        bool bRes = false;
                        if (oClientLinked != null)
                        {
                            if (mbDebugMode)
                                Log.EcrireSyncServ(String.Format("Reponse to client {0} = {1}", oClientLinked.ClientGUID, sResponse), Log.NIVEAULOG.FULL);
                            bRes = oClientLinked.SendMessage(new SyncMessage(sResponse, false), true, "OK");
                            if (!bRes)
                            {
                                Log.EcrireSyncServ(
                                    "Server.DoTreatmentAccordingToMessage() : Error occurred when server try to send response to client "
                                    + oClientLinked.ClientGUID + "  for " + sCommand + " command.", Log.NIVEAULOG.MAXI);
                            }
                        }
                        else if (oGareLinked != null)
                        {
                            if (mbDebugMode)
                                Log.EcrireSyncServ(String.Format("Reponse to known montparnasse {0} = {1}", oGareLinked.MontparnasseGUID, sResponse), Log.NIVEAULOG.FULL);
                            bRes = SendToMontparnasseInfo(new SyncMessage(sResponse, false), oGareLinked);
                            if (!bRes)
                            {
                                Log.EcrireSyncServ(
                                    "Server.DoTreatmentAccordingToMessage() : Error occurred when server try to send response to montparnasse "
                                    + oGareLinked.MontparnasseGUID + "  for " + sCommand + " command.", Log.NIVEAULOG.MAXI);
                            }
                        }
                        else
                        {
                            MontparnasseInfo oMontparnasseLinked = ListMontparnasses.FirstOrDefault(m => m.IsAlive && m.RelatedClients != null && m.RelatedClients.Any(s => s.ClientGUID == sSender));
                            if (oMontparnasseLinked != null)
                            {
                                if (mbDebugMode)
                                    Log.EcrireSyncServ(String.Format("Reponse to known montparnasse client {0} = {1}", oMontparnasseLinked.MontparnasseGUID, sResponse), Log.NIVEAULOG.FULL);
                                bRes = SendToMontparnasseInfo(new SyncMessage(sResponse, false), oMontparnasseLinked);
                                if (!bRes)
                                {
                                    Log.EcrireSyncServ(
                                        "Server.DoTreatmentAccordingToMessage() : Error occurred when server try to send response to montparnasse "
                                        + oMontparnasseLinked.MontparnasseGUID + "  for " + sCommand + " command.", Log.NIVEAULOG.MAXI);
                                }
                            }
                            else
                            {
                                Log.EcrireSyncServ("Server.DoTreatmentAccordingToMessage() : command sender " + sSender + " not found for response !", Log.NIVEAULOG.MAXI);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds "CLIENTINFOS:" followed by the serializations of alive local clients and of alive
        /// clients of alive peers. With none, only the tag is returned.
        /// </summary>
        private string GetAllClients()
        {
            StringBuilder oSbClientList = new StringBuilder(CONST_CLIENTINFOS_RESPONSETAG);
            // Union removes duplicates according to ClientInfo equality.
            IEnumerable<ClientInfo> oClientAlive = 
                ListLocalClients.Where(m => m.IsAlive)
                        .Union(
                                from oMont in ListMontparnasses
                                where oMont.IsAlive
                                from oClient in oMont.RelatedClients
                                where oClient.IsAlive
                                select oClient
                               );
                                                            

            if (oClientAlive != null && oClientAlive.Count() > 0)
            {
                foreach (ClientInfo oClient in oClientAlive)
                {
                    oSbClientList.Append(oClient.Serialize());
                }
            }

            return oSbClientList.ToString();
        }

        /// <summary>
        /// Builds an "UpdateMessageStatus" command from this server to the original sender,
        /// carrying the concerned message GUID and a found or not found status taken from
        /// IsDelivered. Null input gives null.
        /// </summary>
        private SyncMessage CreateStatusMessage(SyncMessage oConcernedMessage)
        {
            if (oConcernedMessage == null) return null;

            SynXML.SynXML oSynXml = new SynXML.SynXML();
            string sGuidMessage = Guid.NewGuid().ToString();
            SyncMessage oStatusMessage = null;

            string sMessage = String.Empty;

            if (oConcernedMessage != null)
            {
                sMessage = oSynXml.xml_addMessage(sGuidMessage, ServerUniqueID,
                                                           Const.CONST_CURRENT_VERSION,
                                                           oConcernedMessage.InitialSender, String.Empty,
                                                           "UpdateMessageStatus", 1, false);
                // Each call adds an item to the message under sGuidMessage, and sMessage keeps the
                // text returned by the last call.
                sMessage = oSynXml.xml_addItem(sGuidMessage, CONST_MESSAGE_STATUS_GUIDITEM, oConcernedMessage.GuidMessage, String.Empty);
                sMessage = oSynXml.xml_addItem(sGuidMessage, CONST_MESSAGE_STATUS_STATUSITEM, oConcernedMessage.IsDelivered ? Const.CONST_FOUND_RECEIVER : Const.CONST_NOTFOUND_RECEIVER, String.Empty);
            }

            if (!String.IsNullOrEmpty(sMessage))
            {
                oStatusMessage = new SyncMessage(sMessage, false, true);
                oStatusMessage.GuidMessage = sGuidMessage;
                oStatusMessage.InitialSender = ServerUniqueID;
                // Addressed to the original sender, so routing it through TreatMessageAsXML brings
                // it back to where the message came from.
                oStatusMessage.Receiver = oConcernedMessage.InitialSender;
            }

            return oStatusMessage;
        }

        /// <summary>
        /// Sends a message to peers. A peer with exactly one alive client equal to the Receiver
        /// gets it alone; otherwise every alive peer except the sender's address gets it on its own
        /// thread. When no peer qualifies, a not-found status goes back to the sender.
        /// </summary>
        private void BroadCastReceivedMessageToMontparnasse(SyncMessage oMessage, string sIPToExcept = "")
        {
            if (oMessage != null && ListMontparnasses.Count > 0)
            {
                bool bAtLeastOneSent = false;

                if (!string.IsNullOrEmpty(oMessage.Receiver))
                {
                    // The direct target is sent synchronously, and the broadcast is skipped.
                    MontparnasseInfo oMontparnasse =
                        ListMontparnasses.FirstOrDefault(
                            m => m.IsAlive && m.RelatedClients != null && m.RelatedClients.Count(s => s.ClientGUID == oMessage.Receiver && s.IsAlive) == 1);
                    if (oMontparnasse != null)
                    {
                        oMessage.ListForwardedMontparnasse.Add(oMontparnasse.MontparnasseGUID);
                        this.SendToMontparnasseInfo(oMessage, oMontparnasse);

                        return;
                    }
                }
                
                foreach (
                    MontparnasseInfo m in
                        ListMontparnasses.Where(m => m.IsAlive && (!string.IsNullOrEmpty(sIPToExcept) ? m.MontparnasseIP.ToString() != sIPToExcept : true)))
                {
                    // Each target GUID is recorded in the message before it is sent.
                    oMessage.ListForwardedMontparnasse.Add(m.MontparnasseGUID);
                    MontparnasseInfo oMontparnasse = m;
                    bAtLeastOneSent = true;
                    try
                    {

                        // The loop variable is copied into oMontparnasse for the thread; sends run
                        // in parallel, and their failures are logged by SendToMontparnasseInfo.
                        new Thread(() => this.SendToMontparnasseInfo(oMessage, oMontparnasse)).Start();
                    }
                    catch
                    {
                        Log.EcrireSyncServ(
                            String.Format(
                                "Server.BroadCastReceivedMessageToMontparnasse() : Cannot sent message to montparnasse {0}",
                                m.MontparnasseGUID), Log.NIVEAULOG.MAXI);
                    }
                }

                // No peer received it: the status, built while IsDelivered is false, is routed
                // back to the sender.
                if (!bAtLeastOneSent)
                {
                    this.TreatMessageAsXML(this.CreateStatusMessage(oMessage));
                }
            }
        }

        /// <summary>
        /// Sends one message to one peer and reconnects first when needed. It throws on null input
        /// or a dead peer, so callers select alive peers or catch. Returns the peer's send result.
        /// </summary>
        private bool SendToMontparnasseInfo(SyncMessage oMessage, MontparnasseInfo oMontparnasse)
        {
            if (oMessage == null)
                throw new ArgumentNullException("oMessage",
                                                "Server.SendToMontparnasseInfo() : Cannot send empty message");
            if (oMontparnasse == null)
                throw new ArgumentNullException("oMontparnasse",
                                                "Server.SendToMontparnasseInfo() : MontparnasseInfo must be filled");

            if (!oMontparnasse.IsAlive)
                throw new ArgumentException(
                    String.Format(
                        "Server.SendToMontparnasseInfo() : MontparnasseInfo (GUID {0}, IP {1}) must be alive to send message",
                        oMontparnasse.MontparnasseGUID, oMontparnasse.MontparnasseIP), "oMontparnasse");

            bool bResult = false;

            // A missing or disconnected socket is rebuilt before sending.
            if (oMontparnasse.MontparnasseSocket == null || !oMontparnasse.MontparnasseSocket.Connected)
            {
                oMontparnasse.CreateConnectSocket();
            }

            bResult = oMontparnasse.SendMessage(oMessage);

            if (!bResult)
            {
                Log.EcrireSyncServ(
                    String.Format("SynServer.SendToMontparnasseInfo : Cannot send Message to montparnasse {0} !",
                                  oMontparnasse.MontparnasseGUID), Log.NIVEAULOG.MAXI);
            }
            else
            {
                // A high-priority message that was received is recorded as delivered to that peer
                // through SynCom.
                if (oMessage.HighPriority)
                {
                    moSyncom.MessagePrioritaireBienRecuParGare(oMessage.GuidMessage, oMontparnasse.MontparnasseGUID);
                }
            }

            return bResult;
        }

        /// <summary>
        /// Accepts a message only when it contains "SyncCom" or starts with one of the ping, chat,
        /// client-info or disconnect prefixes, and its GUID is not already in ReceivedMessages. A
        /// resent message is thus refused until the cleanup drops the first copy.
        /// </summary>
        private bool IsIncomingDataAllowed(SyncMessage oIncomingMessage)
        {
            if (oIncomingMessage == null || String.IsNullOrEmpty(oIncomingMessage.Message)) return false;

            if (!oIncomingMessage.Message.Contains("SyncCom") &&
                !oIncomingMessage.Message.StartsWith(Const.CONST_DEFAULT_ASKALIVEMESSAGE) &&
                !oIncomingMessage.Message.StartsWith(CONST_CHAT_MESSAGE) &&
                !oIncomingMessage.Message.StartsWith(CONST_CLIENTINFOS_RESPONSETAG) &&
                !oIncomingMessage.Message.StartsWith(Const.CONST_DECONNECT_WORD)
                ) return false;

            // The duplicate check holds LockObject, since the cleanup timer and other treatment
            // threads replace or change the list.
            lock (LockObject)
                if (this.ReceivedMessages.Count(m => m.GuidMessage == oIncomingMessage.GuidMessage) >= 1) return false;

            return true;
        }

        /// <summary>
        /// Appends "name took duration", e.g. "TreatReceiveData took 00:00:00.0123456". Write
        /// errors are ignored.
        /// </summary>
        private void LogTimeStat(TimeSpan elapsedTime, string methodName)
        {
            try
            { 
                File.AppendAllText(CONST_DEFAULT_PATH_FOR_STATS, String.Format("{0} took {1}{2}", methodName, elapsedTime.ToString(), Environment.NewLine));
            }
            catch { }
        } 

        #endregion
    }
}
