// Stand-in for the outside library SynXML : orders as XML, <SyncCom> holding <Message> elements that hold <Item> elements.
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace SynXML
{
    public class SynXML
    {
        protected XDocument moDocument;

        public SynXML()
        {
            moDocument = NouveauDocument();
        }

        protected static XDocument NouveauDocument()
        {
            return new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement("SyncCom"));
        }

        /// <summary>
        /// Add a message and return the whole XML
        /// </summary>
        public string xml_addMessage(string sGuid, string sSender, string sVersion, string sReceiver, string sReference, string sCommand, int iType, bool bPrioritaire)
        {
            moDocument.Root.Add(new XElement("Message",
                new XAttribute("Guid", sGuid), new XAttribute("Sender", sSender), new XAttribute("Version", sVersion),
                new XAttribute("Receiver", sReceiver), new XAttribute("Reference", sReference), new XAttribute("Command", sCommand),
                new XAttribute("Type", iType), new XAttribute("Prio", bPrioritaire ? "1" : "0")));
            return xml_getXML();
        }

        /// <summary>
        /// Add an item (key, value) to a message and return the whole XML
        /// </summary>
        public string xml_addItem(string sGuid, string sCle, string sValeur, string sType)
        {
            Message(sGuid).Add(new XElement("Item", new XAttribute("Key", sCle), new XAttribute("Value", sValeur), new XAttribute("Type", sType)));
            return xml_getXML();
        }

        /// <summary>
        /// Load an XML text : false when the text is not such XML
        /// </summary>
        public bool xml_LoadMessages(string sXML)
        {
            try
            {
                XDocument oDocument = XDocument.Parse(sXML);
                if (oDocument.Root.Name != "SyncCom") return false;
                moDocument = oDocument;
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        /// <summary>
        /// Guids of the messages, joined by ^
        /// </summary>
        public string xml_getMessages()
        {
            return String.Join("^", moDocument.Root.Elements("Message").Select(m => (string)m.Attribute("Guid")));
        }

        public string xml_getSender(string sGuid) { return Attribut(sGuid, "Sender"); }
        public string xml_getReceiver(string sGuid) { return Attribut(sGuid, "Receiver"); }
        public string xml_getCommand(string sGuid) { return Attribut(sGuid, "Command"); }
        public string xml_getPrio(string sGuid) { return Attribut(sGuid, "Prio"); }

        public string xml_getXML()
        {
            return moDocument.Declaration + moDocument.Root.ToString(SaveOptions.DisableFormatting);
        }

        protected XElement Message(string sGuid)
        {
            return moDocument.Root.Elements("Message").FirstOrDefault(m => (string)m.Attribute("Guid") == sGuid);
        }

        private string Attribut(string sGuid, string sNom)
        {
            XElement oMessage = Message(sGuid);
            return oMessage == null ? String.Empty : (string)oMessage.Attribute(sNom) ?? String.Empty;
        }
    }
}
