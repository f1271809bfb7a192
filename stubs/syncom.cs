// Stand-in for the outside library syncom : XML orders (from SynXML), this machine's address, HTTP, the stations (gares) in the database, the start of the server program.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using SynSql;
using SynTools;

namespace syncom
{
    public class SynCom : SynXML.SynXML
    {
        public void xml_RAZMessage()
        {
            moDocument = NouveauDocument();
        }

        public bool xml_LoadMessage(string sXML)
        {
            return xml_LoadMessages(sXML);
        }

        public string GetGuid()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Keys of the message's items in order, joined by ^
        /// </summary>
        public string xml_getItems(string sGuid)
        {
            XElement oMessage = Message(sGuid);
            return oMessage == null ? String.Empty : String.Join("^", oMessage.Elements("Item").Select(i => (string)i.Attribute("Key")));
        }

        public string xml_getValue(string sGuid, string sCle)
        {
            XElement oMessage = Message(sGuid);
            XElement oItem = oMessage == null ? null : oMessage.Elements("Item").FirstOrDefault(i => (string)i.Attribute("Key") == sCle);
            return oItem == null ? String.Empty : (string)oItem.Attribute("Value");
        }

        /// <summary>
        /// This machine's address ([SYNCHRO] Ip), 127.0.0.1 by default
        /// </summary>
        public string GetMonIp()
        {
            string sIp = SynConfig.Fichier.IniReadValue("SYNCHRO", "Ip");
            return String.IsNullOrEmpty(sIp) ? "127.0.0.1" : sIp;
        }

        /// <summary>
        /// HTTP GET : the body, or an empty string when the request fails
        /// </summary>
        public string httprequete(string sUrl)
        {
            try
            {
                HttpWebRequest oRequete = (HttpWebRequest)WebRequest.Create(sUrl);
                oRequete.Timeout = 5000;
                using (WebResponse oReponse = oRequete.GetResponse())
                using (StreamReader oLecteur = new StreamReader(oReponse.GetResponseStream()))
                    return oLecteur.ReadToEnd();
            }
            catch (Exception ex)
            {
                Log.EcrireSyncServ(String.Format("SynCom.httprequete() : {0} : {1}", sUrl, ex.Message), Log.NIVEAULOG.MAXI);
                return String.Empty;
            }
        }

        /// <summary>
        /// Add the station (gare) to MONTPARNASSES, or update its address
        /// </summary>
        public void AddGare(string sIp, string sGuid, bool bPrincipale)
        {
            if (ClassSQL.Execute("UPDATE MONTPARNASSES SET MONTPARNASSE = @p0 WHERE GUID = @p1", sIp, sGuid) == 0)
                ClassSQL.Execute("INSERT INTO MONTPARNASSES (MONTPARNASSE, GUID) VALUES (@p0, @p1)", sIp, sGuid);
        }

        /// <summary>
        /// The high priority message was received by the station (gare)
        /// </summary>
        public void MessagePrioritaireBienRecuParGare(string sGuidMessage, string sGuidGare)
        {
            ClassSQL.Execute("UPDATE MESSAGES SET RECU_PAR = @p0 WHERE GUID = @p1", sGuidGare, sGuidMessage);
        }

        /// <summary>
        /// Start the server program ([SYNCHRO] CheminServeur, relative to the working folder, with ArgumentsServeur)
        /// </summary>
        public void SynSyncServer_Start()
        {
            string sChemin = Path.Combine(ClassConst.rep_travail, SynConfig.Fichier.IniReadValue("SYNCHRO", "CheminServeur"));
            Process.Start(new ProcessStartInfo(sChemin, SynConfig.Fichier.IniReadValue("SYNCHRO", "ArgumentsServeur")) { UseShellExecute = false, WorkingDirectory = ClassConst.rep_travail });
        }

        /// <summary>
        /// Signal to the host application that high priority messages wait : logged here
        /// </summary>
        public static void PostLireMessagesPrioCommand()
        {
            Log.EcrireSyncClient("SynCom.PostLireMessagesPrioCommand() : high priority messages to read", Log.NIVEAULOG.Normal, String.Empty);
        }
    }
}
