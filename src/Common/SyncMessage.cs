using SynSecure;
using SynTools;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;

namespace SynSync.Common
{
    /// <summary>
    /// Class used to define the message
    /// </summary>
    [Serializable()]
    public class SyncMessage : SerializationBinder
    {
        /// <summary>
        /// Agent that construct the message
        /// </summary>
        public string InitialSender { get; set; }
        /// <summary>
        /// Agent that needs to retrieve the message
        /// </summary>
        public string Receiver { get; set; }
        /// <summary>
        /// All the Montparnasse infos already in the message (used to avoid infinite loop)
        /// </summary>
        public List<string> ListForwardedMontparnasse { get; set; }

        /// <summary>
        /// Message to transfer
        /// </summary>
        public string Message
        {
            // Decrypts on every read. Litteral stores UTF-8 bytes of the encrypted text; otherwise
            // the bytes are DEFLATE-compressed.
            get
            {
                if (MessageType == MessageType.Litteral)
                    return Crypte.DeCrypteChaine(Encoding.UTF8.GetString(MessageBytes), Const.CONST_KEY_CRYPTE, Const.CONST_VECTOR_CRYPTE);
                else
                    return Crypte.DeCrypteChaine(Compression.Decompress(MessageBytes, EnumCompressionType.DEFLATE), Const.CONST_KEY_CRYPTE, Const.CONST_VECTOR_CRYPTE);
            }
            // The encoding depends on the current MessageType, so MessageType must be set before
            // Message is assigned.
            set
            {
                if (MessageType == MessageType.Binary)
                {
                    string sCrypteMessage = Crypte.CrypteChaine(value, Const.CONST_KEY_CRYPTE, Const.CONST_VECTOR_CRYPTE);
                    MessageBytes = Compression.Compress(sCrypteMessage, EnumCompressionType.DEFLATE);
                }
                else
                {
                    string sCrypteMessage = Crypte.CrypteChaine(value, Const.CONST_KEY_CRYPTE, Const.CONST_VECTOR_CRYPTE);
                    MessageBytes = Encoding.UTF8.GetBytes(sCrypteMessage);
                }
            }
        }

        /// <summary>
        /// Store the litteral or zipped byte[] version of the message (containing all the data)
        /// </summary>
        public byte[] MessageBytes { get; set; }


        /// <summary>
        /// Md5 checksum of the message
        /// </summary>
        public string CheckSum { get; private set; }
        /// <summary>
        /// Is it a high priority Sync ?
        /// </summary>
        public bool HighPriority { get; private set; }
        /// <summary>
        /// Send time
        /// </summary>
        public DateTime SendTime { get; set; }
        /// <summary>
        /// Global Unique Identifier of the message
        /// </summary>
        public string GuidMessage { get; set; }

        /// <summary>
        /// Is the message already delivered ?
        /// </summary>
        public bool IsDelivered { get; set; }

        /// <summary>
        /// Selects how MessageBytes is encoded; see Message.
        /// </summary>
        public MessageType MessageType { get; internal set; }

        /// <summary>
        /// Types that may appear in a serialized SyncMessage
        /// </summary>
        private static readonly HashSet<Type> AllowedMessageTypes = new HashSet<Type>
        {
            typeof(SyncMessage),
            typeof(List<string>),
            typeof(MessageType),
            typeof(string),
            typeof(string[]),
            typeof(byte[]),
            typeof(DateTime),
            typeof(bool)
        };

        /// <summary>
        /// Constructor of the SyncMessage
        /// </summary>
        public SyncMessage()
        {
            // The forwarded list is never null after construction through these constructors.
            this.ListForwardedMontparnasse = new List<string>();
        }

        /// <summary>
        /// Constructor of SyncMessage
        /// </summary>
        /// <param name="sMessage">XML Message</param>
        /// <param name="bToZip">Does the message needs to be compressed ?</param>
        /// <param name="bIsXML">Does the SyncMessage is an XML message (true) or a simple communcation command (false) ?</param>
        public SyncMessage(string sMessage, bool bToZip = false, bool bIsXML = true)
            : this()
        {
            if (String.IsNullOrEmpty(sMessage)) throw new ArgumentNullException("SyncMessage.ctor() : Message must be filled");

            if (bIsXML)
            {
                SynXML.SynXML oXML = new SynXML.SynXML();
                // If the XML does not load, sender, receiver, GUID and priority stay unset, but
                // the message is still stored.
                if (oXML.xml_LoadMessages(sMessage))
                {
                    // Header fields are read from the first GUID of the '^'-separated list.
                    string sGUIDMessage = oXML.xml_getMessages().Split('^')[0];
                    this.InitialSender = oXML.xml_getSender(sGUIDMessage);
                    this.GuidMessage = sGUIDMessage;
                    this.Receiver = oXML.xml_getReceiver(sGUIDMessage);
                    this.HighPriority = oXML.xml_getPrio(sGUIDMessage) == "1";
                }
            }

            // Must come before the Message assignment below, because the setter picks the encoding
            // from MessageType.
            if (!bToZip)
                MessageType = MessageType.Litteral;
            else
                MessageType = MessageType.Binary;

            this.Message = sMessage;
            // The checksum is computed on the text read back through the decrypting getter.
            this.CheckSum = Tools.GetMD5(this.Message);

        }

        /// <summary>
        /// Construct a SyncMessage with the sync task that needs to be transmitted
        /// </summary>
        /// <param name="command">General order to execute on Montparnasse</param>
        /// <param name="sender">Source that launch the order</param>
        /// <param name="receiver">Who will execute the order</param>
        /// <param name="optionalParameters">Order's parameters</param>
        public SyncMessage(string command, string sender, string receiver, Dictionary<string, string> optionalParameters = null)
            : this()
        {
            if (String.IsNullOrEmpty(command)) throw new ArgumentNullException("SyncMessage.ctor() : command must be filled");
            if (String.IsNullOrEmpty(sender)) throw new ArgumentNullException("SyncMessage.ctor() : sender must be filled");
            if (String.IsNullOrEmpty(receiver)) throw new ArgumentNullException("SyncMessage.ctor() : receiver must be filled");

            SynXML.SynXML oXML = new SynXML.SynXML();
            string sGUIDMessage = Guid.NewGuid().ToString();
            // A fresh GUID identifies this message and is reused as its id below.
            oXML.xml_addMessage(sGUIDMessage, sender, Const.CONST_CURRENT_VERSION, receiver, String.Empty, command, 1, false);

            if (optionalParameters != null && optionalParameters.Count > 0)
            {
                foreach (var oParam in optionalParameters)
                    oXML.xml_addItem(sGUIDMessage, oParam.Key, oParam.Value, String.Empty);
            }

            this.GuidMessage = sGUIDMessage;
            this.Receiver = receiver;
            this.InitialSender = sender;
            this.Message = oXML.xml_getXML();
            // The checksum is taken on the plain XML, before encryption.
            this.CheckSum = Tools.GetMD5(oXML.xml_getXML());
            this.MessageType = MessageType.Litteral;
        }

        /// <summary>
        /// Used as the BinaryFormatter binder. Only types in AllowedMessageTypes can be created.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            Type tVal = null;
            string savedAssemblyName = assemblyName.Split(',')[0];

            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (savedAssemblyName == a.FullName.Split(',')[0])
                {
                    // The first loaded assembly with that simple name wins.
                    tVal = a.GetType(typeName);
                    break;
                }
            }

            // Unknown or unlisted types abort deserialization. In ReceiveMessage this error is
            // caught like a truncated stream, so it surfaces only once no more data comes.
            if (tVal == null || !AllowedMessageTypes.Contains(tVal))
                throw new SerializationException(String.Format("SyncMessage.BindToType() : Type {0} from assembly {1} is not allowed in a SyncMessage", typeName, assemblyName));

            return tVal;
        }
    }
}
