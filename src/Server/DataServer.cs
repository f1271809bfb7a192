using System.Collections.Generic;
using System.Linq;
using SynSql;
using SynSync.Common;

namespace SynSync.Server
{
    /// <summary>
    /// Reads of the server in the database
    /// </summary>
    public static class DataServer
    {
        /// <summary>
        /// Known Montparnasses : rows [GUID, IP]
        /// </summary>
        public static List<object[]> GetListOfMontparnasses()
        {
            return ClassSQL.ExecuteAvecRetour("SELECT GUID, MONTPARNASSE FROM MONTPARNASSES");
        }

        /// <summary>
        /// Stored high priority messages that no Montparnasse received yet
        /// </summary>
        public static List<SyncMessage> GetHighPriorityMessages()
        {
            return ClassSQL.ExecuteAvecRetour("SELECT MESSAGE FROM MESSAGES WHERE PRIORITAIRE = 1 AND (RECU_PAR IS NULL OR RECU_PAR = '')")
                .Select(m => new SyncMessage(m[0].ToString())).ToList();
        }

        /// <summary>
        /// Applications of the group, sender left out : rows [application GUID]
        /// </summary>
        public static List<object[]> GetApplicationInGroup(string sGroup, string sSender)
        {
            return ClassSQL.ExecuteAvecRetour("SELECT GUID FROM APPLICATIONS WHERE GROUPE = @p0 AND GUID <> @p1", sGroup, sSender);
        }

        /// <summary>
        /// Applications of the same soft and licence, sender left out : rows [application GUID]
        /// </summary>
        public static List<object[]> GetApplicationWithSameSoftAndLicence(string sSoft, string sLicence, string sSender)
        {
            return ClassSQL.ExecuteAvecRetour("SELECT GUID FROM APPLICATIONS WHERE LOGICIEL = @p0 AND LICENCE = @p1 AND GUID <> @p2", sSoft, sLicence, sSender);
        }
    }
}
