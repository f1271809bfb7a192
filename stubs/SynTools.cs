// Stand-in for the outside library SynTools (logs, working folder, INI settings, installation id, compression).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace SynTools
{
    /// <summary>
    /// Constants of the installation
    /// </summary>
    public static class ClassConst
    {
        /// <summary>
        /// Working folder (the program's folder), ending with a separator
        /// </summary>
        public static readonly string rep_travail = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Dated log files of the server (syncServer_yyyyMMdd.log) and of the clients (syncClient_yyyyMMdd.log) in the working folder
    /// </summary>
    public static class Log
    {
        public enum NIVEAULOG { MINI, Normal, Warning, Erreur, MAXI, FULL }

        private static readonly object moVerrou = new object();

        /// <summary>
        /// FULL entries are only written in debug mode
        /// </summary>
        public static bool DebugMode { get; set; }

        public static void EcrireSyncServ(string sTexte, NIVEAULOG eNiveau)
        {
            Ecrire("syncServer", sTexte, eNiveau);
        }

        public static void EcrireSyncClient(string sTexte, NIVEAULOG eNiveau, string sGuidClient)
        {
            Ecrire("syncClient", String.Format("[{0}] {1}", sGuidClient, sTexte), eNiveau);
        }

        private static void Ecrire(string sPrefixe, string sTexte, NIVEAULOG eNiveau)
        {
            if (eNiveau == NIVEAULOG.FULL && !DebugMode) return;
            lock (moVerrou)
                File.AppendAllText(String.Format("{0}{1}_{2:yyyyMMdd}.log", ClassConst.rep_travail, sPrefixe, DateTime.Now),
                    String.Format("{0:dd/MM/yyyy HH:mm:ss} [{1}] {2}{3}", DateTime.Now, eNiveau, sTexte, Environment.NewLine));
        }
    }

    /// <summary>
    /// INI file : [section] then key=value lines
    /// </summary>
    public class IniFile
    {
        private static readonly object moVerrou = new object();
        private readonly string msChemin;

        public IniFile(string sChemin)
        {
            msChemin = sChemin;
        }

        public void IniWriteValue(string sSection, string sCle, string sValeur)
        {
            lock (moVerrou)
            {
                List<string> oLignes = File.Exists(msChemin) ? File.ReadAllLines(msChemin).ToList() : new List<string>();
                int iSection = oLignes.FindIndex(l => l.Trim().Equals("[" + sSection + "]", StringComparison.OrdinalIgnoreCase));
                if (iSection < 0)
                {
                    oLignes.Add("[" + sSection + "]");
                    iSection = oLignes.Count - 1;
                }
                int iFin = oLignes.FindIndex(iSection + 1, l => l.TrimStart().StartsWith("["));
                if (iFin < 0) iFin = oLignes.Count;
                int iCle = oLignes.FindIndex(iSection + 1, iFin - iSection - 1, l => EstCle(l, sCle));
                if (iCle < 0)
                    oLignes.Insert(iFin, sCle + "=" + sValeur);
                else
                    oLignes[iCle] = sCle + "=" + sValeur;
                File.WriteAllLines(msChemin, oLignes);
            }
        }

        /// <summary>
        /// Value of the key in the section, empty string when absent
        /// </summary>
        public string IniReadValue(string sSection, string sCle)
        {
            lock (moVerrou)
            {
                if (!File.Exists(msChemin)) return String.Empty;
                string sSectionCourante = null;
                foreach (string sLigne in File.ReadAllLines(msChemin))
                {
                    string sTrim = sLigne.Trim();
                    if (sTrim.StartsWith("["))
                        sSectionCourante = sTrim.Trim('[', ']');
                    else if (String.Equals(sSectionCourante, sSection, StringComparison.OrdinalIgnoreCase) && EstCle(sTrim, sCle))
                        return sTrim.Substring(sTrim.IndexOf('=') + 1).Trim();
                }
                return String.Empty;
            }
        }

        private static bool EstCle(string sLigne, string sCle)
        {
            return sLigne.Contains('=') && sLigne.Split('=')[0].Trim().Equals(sCle, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Settings of this installation, read from config.ini in the working folder
    /// </summary>
    public class SynConfig
    {
        public static readonly IniFile Fichier = new IniFile(ClassConst.rep_travail + "config.ini");

        /// <summary>
        /// This installation's id ([SYNCHRO] Identifiant)
        /// </summary>
        public string Identifiant
        {
            get { return Fichier.IniReadValue("SYNCHRO", "Identifiant"); }
        }
    }

    public enum EnumCompressionType { DEFLATE }

    public static class Compression
    {
        public static byte[] Compress(string sTexte, EnumCompressionType eType)
        {
            byte[] abTexte = Encoding.UTF8.GetBytes(sTexte);
            using (MemoryStream oSortie = new MemoryStream())
            {
                using (DeflateStream oDeflate = new DeflateStream(oSortie, CompressionMode.Compress))
                    oDeflate.Write(abTexte, 0, abTexte.Length);
                return oSortie.ToArray();
            }
        }

        public static string Decompress(byte[] abDonnees, EnumCompressionType eType)
        {
            using (DeflateStream oDeflate = new DeflateStream(new MemoryStream(abDonnees), CompressionMode.Decompress))
            using (StreamReader oLecteur = new StreamReader(oDeflate, Encoding.UTF8))
                return oLecteur.ReadToEnd();
        }
    }
}
