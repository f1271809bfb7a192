using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SynSync.Common;
using SynTools;
using System.Net.Sockets;

namespace SynSync.Server
{
    /// <summary>
    /// Class used to describe a client : an application of this machine, or of a Montparnasse.
    /// </summary>
    public class ClientInfo
    {
        /// <summary>
        /// Index to follow the client
        /// </summary>
        public string ClientGUID { get; internal set; }

        /// <summary>
        /// Port used to communicate with client on localhost
        /// </summary>
        public Int32 CommunicationPort { get; internal set; }
               
        /// <summary>
        /// Could the last communication with the client be done ?
        /// </summary>
        public bool IsAlive { get; internal set; }
       
        /// <summary>
        /// Max date when could the client be joined
        /// </summary>
        public DateTime LastSeenUp { get; internal set; }

        /// <summary>
        /// Reference to communication protocol
        /// </summary>
        public SocketHelper ClientSocketHelper { get; set; }

        /// <summary>
        /// Constructor of ClientInfo
        /// </summary>
        /// <param name="_sClientGUID">Client index</param>
        /// <param name="_iCommunicationPort">Communication port on the loopback adapter</param>
        /// <param name="_bIsAlive">Are the last contact with client ? default value : FALSE</param>
        public ClientInfo(string _sClientGUID, Int32 _iCommunicationPort, bool _bIsAlive = false, bool _bCreateSocketHelper = true)
        {
            // Port must be strictly positive.
            if (_iCommunicationPort <= 0)
                throw new ArgumentException(String.Format("ClientInfo.ctor() : Communication port must be greater or equal to 0. Actually {0}", _iCommunicationPort), "_iCommunicationPort");
            if (String.IsNullOrEmpty(_sClientGUID))
                throw new ArgumentNullException("_sClientGUID", "ClientInfo.ctor() : Client GUID must be filled");

            this.ClientGUID = _sClientGUID;
            this.CommunicationPort = _iCommunicationPort;
            this.IsAlive = _bIsAlive;

            // When false, ClientSocketHelper stays null. SendMessage then fails inside its try and
            // returns false.
            if (_bCreateSocketHelper)
            {
                ClientSocketHelper = new SocketHelper();
                // 5 seconds per send, wait and read step.
                ClientSocketHelper.DefaultCommunicationTimeOut = 5;
            }

            // Creation counts as the first time the client was seen.
            this.LastSeenUp = DateTime.Now;
        }

        /// <summary>
        /// Sends the specified message to client.
        /// An exception will be thrown if error is encountered during send.
        /// </summary>
        /// <param name="oMessage">Message to send to client</param>
        /// <param name="bLogException">Default value : true. FALSE if no error needs to be logged</param>
        /// <param name="sDefaultResponse">Default response value : "OK". NULL to avoid checking response</param>
        /// <returns>TRUE if response is sDefaultResponse (if sDefaultResponse is filled). FALSE, else</returns>
        public bool SendMessage(SyncMessage oMessage, bool bLogException = true, string sDefaultResponse = "OK")
        {
            // Reading Message decrypts it. An empty message returns false without opening a
            // connection.
            if (oMessage == null || String.IsNullOrEmpty(oMessage.Message)) return false;

            try
            {
                // A null or empty sDefaultResponse makes any non-empty reply count as success.
                return ClientSocketHelper.SendMessageToLocalPort(oMessage, this.CommunicationPort, sDefaultResponse);
            }
            catch (SocketException)
            {
                this.IsAlive = false;
                return false;
            }
            catch (Exception ex)
            {
                // The log holds at most 200 characters of the message.
                string sLog = String.Format("ClientInfo.SendMessage() : Cannot send message ({2}) to client {0}. Exception : {1}", this.ClientGUID, ex.ToString(), oMessage.Message.Substring(0, oMessage.Message.Length > 200 ? 200 : oMessage.Message.Length -1));
                if (bLogException)
                    Log.EcrireSyncServ(sLog, Log.NIVEAULOG.Erreur);

                return false;
            }
        }

        /// <summary>
        /// Serialize the current instance to a serialized string
        /// </summary>
        /// <returns></returns>
        public string Serialize()
        {
            // Format is "{guid|port|alive}", for example "{abc|5000|1}". GUIDs must not contain
            // '{', '}' or '|'.
            return String.Format("{{{0}|{1}|{2}}}", this.ClientGUID, this.CommunicationPort, this.IsAlive ? 1 : 0);
        }
        /// <summary>
        /// Deserialize the string provided in parameter in a ClientInfo instance
        /// </summary>
        /// <param name="sSerializeString">Serialized string to deserialize in ClientInfo</param>
        /// <returns></returns>
        public static ClientInfo Deserialize(string sSerializeString, bool bCreateSocketHelper = true)
        {
            if (String.IsNullOrEmpty(sSerializeString)) throw new ArgumentNullException("sSerializeString", "ClientInfo.Deserialize() : Serialized string must be filled");
            // Requires surrounding braces and at least one '|'.
            if (!sSerializeString.StartsWith("{") || !sSerializeString.EndsWith("}") || !sSerializeString.Contains('|')) throw new ArgumentException(String.Format("ClientInfo.Deserialize() : Serialized string is not in a correct format. Actual : {0}", sSerializeString), "sSerializeString");

            try
            {
                // All braces are removed. Fewer than three fields, or a non-numeric port, ends in
                // the wrapped exception below.
                string[] sDatas = sSerializeString.Replace("{", String.Empty).Replace("}", String.Empty).Split('|');
                // IsAlive is set by the initializer after the constructor runs.
                return new ClientInfo(sDatas[0], int.Parse(sDatas[1]), false, bCreateSocketHelper) { IsAlive = sDatas[2] == "1" };
            }
            catch (Exception ex)
            {
                throw new Exception("ClientInfo.Deserialize() : Error occured during deserialization. Exception : " + ex.ToString());
            }
        }

        /// <summary>
        /// Static method to use to determine all the ClientInfo instance to test
        /// </summary>
        /// <param name="sSerializeString">String that contains the ClientInfo serialized specifications</param>
        /// <param name="bCreateSocketHelper">Does a SocketHelper need to be created ? Default value : true</param>
        /// <returns>enumerable ClientInfo that can be followed</returns>
        public static IEnumerable<ClientInfo> DeserializeToCollection(string sSerializeString, bool bCreateSocketHelper = true)
        {
            // Splits on '}' and restores it, so "{a|1|0}{b|2|1}" gives "{a|1|0}" and "{b|2|1}".
            // Parsing is deferred, so errors appear during enumeration, and each enumeration
            // builds new instances.
            IEnumerable<string> listClientsSerializeString = sSerializeString.Split(new string[] { "}" }, StringSplitOptions.RemoveEmptyEntries).Select(m => m + "}");
            foreach (string sSerializeClient in listClientsSerializeString)
                yield return Deserialize(sSerializeClient, bCreateSocketHelper);
        }

        /// <summary>
        /// Test if the client is alive
        /// </summary>
        public void TestIfAlive()
        {
            string sDefaultResponseExpected = Const.CONST_DEFAULT_RESPONSEALIVEMESSAGE;
            try
            {
                if (this.CommunicationPort >= 0)
                {
                    // Sent as a plain Litteral command, with no XML parsing.
                    SyncMessage oMessage = new SyncMessage(Const.CONST_DEFAULT_ASKALIVEMESSAGE, false, false);
                    // Any failure or unexpected reply marks the client as down. LastSeenUp moves
                    // only on success.
                    this.IsAlive = this.SendMessage(oMessage, false, sDefaultResponseExpected);
                    if (IsAlive)
                        this.LastSeenUp = DateTime.Now;
                }
            }
            catch
            {
                this.IsAlive = false;
            }
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            // Exact type match, so derived types never compare equal.
            if (obj.GetType() != typeof(ClientInfo)) return false;

            ClientInfo compared = obj as ClientInfo;
            // Identity is the GUID, compared case-insensitively.
            return compared.ClientGUID.ToLower() == this.ClientGUID.ToLower();
        }

        public override int GetHashCode()
        {
            // Hashes the lowered GUID to stay consistent with Equals.
            return this.ClientGUID.ToLower().GetHashCode();
        }

        public override string ToString()
        {
            StringBuilder oBuilder = new StringBuilder();
            oBuilder.Append("Client Infos : " + Environment.NewLine);
            oBuilder.Append("\t GUID : " + this.ClientGUID + Environment.NewLine);
            oBuilder.Append("\t Communication Port : " + this.CommunicationPort + Environment.NewLine);
            oBuilder.Append("\t IsAlive ? " + this.IsAlive + Environment.NewLine);
            oBuilder.Append("\t Last seen up : " + this.LastSeenUp.ToString("dd MMM yyyy HH:mm:ss") + Environment.NewLine);
            oBuilder.Append("--------------END--------------" + Environment.NewLine);

            return oBuilder.ToString();
        }
    }
}
