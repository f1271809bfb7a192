// Stand-in for the outside library SynSql : SQL on SQLite (file SynSync.db in the working folder, made on first use from schema.sql) or on SQL Server (connection strings in config.ini, [SQL]).
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using Mono.Data.Sqlite;
using SynTools;

namespace SynSql
{
    public static class ClassSQL
    {
        public enum ChoixBDD { SQLSERVER, SQLSERVERTEST, SQLITE }

        private static readonly object moVerrou = new object();
        private static ChoixBDD meChoixBdd = ChoixBDD.SQLITE;

        public static void SetChoixBdd(ChoixBDD eChoix)
        {
            meChoixBdd = eChoix;
        }

        /// <summary>
        /// Rows of a query; values of @p0, @p1... in order
        /// </summary>
        public static List<object[]> ExecuteAvecRetour(string sSql, params object[] aoParametres)
        {
            List<object[]> oLignes = new List<object[]>();
            lock (moVerrou)
                using (DbConnection oConnexion = Connexion())
                using (DbCommand oCommande = Commande(oConnexion, sSql, aoParametres))
                using (DbDataReader oLecteur = oCommande.ExecuteReader())
                    while (oLecteur.Read())
                    {
                        object[] aoLigne = new object[oLecteur.FieldCount];
                        oLecteur.GetValues(aoLigne);
                        oLignes.Add(aoLigne);
                    }
            return oLignes;
        }

        /// <summary>
        /// Execute an order; values of @p0, @p1... in order. Returns the number of rows changed.
        /// </summary>
        public static int Execute(string sSql, params object[] aoParametres)
        {
            lock (moVerrou)
                using (DbConnection oConnexion = Connexion())
                using (DbCommand oCommande = Commande(oConnexion, sSql, aoParametres))
                    return oCommande.ExecuteNonQuery();
        }

        /// <summary>
        /// Store a message in MESSAGES
        /// </summary>
        public static bool ExecuteMessage(string sGuid, string sDestinataire, string sExpediteur, DateTime oDate, string sMessage, bool bPrioritaire, string sRecuPar)
        {
            try
            {
                return Execute("INSERT INTO MESSAGES (GUID, DESTINATAIRE, EXPEDITEUR, DATE_MESSAGE, MESSAGE, PRIORITAIRE, RECU_PAR) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                    sGuid, sDestinataire, sExpediteur, oDate, sMessage, bPrioritaire ? 1 : 0, sRecuPar) == 1;
            }
            catch (Exception ex)
            {
                Log.EcrireSyncServ("ClassSQL.ExecuteMessage() : " + ex.ToString(), Log.NIVEAULOG.Erreur);
                return false;
            }
        }

        public static DateTime Maintenant()
        {
            return DateTime.Now;
        }

        private static DbCommand Commande(DbConnection oConnexion, string sSql, object[] aoParametres)
        {
            DbCommand oCommande = oConnexion.CreateCommand();
            oCommande.CommandText = sSql;
            for (int i = 0; i < aoParametres.Length; i++)
            {
                DbParameter oParametre = oCommande.CreateParameter();
                oParametre.ParameterName = "@p" + i;
                oParametre.Value = aoParametres[i] ?? DBNull.Value;
                oCommande.Parameters.Add(oParametre);
            }
            return oCommande;
        }

        private static DbConnection Connexion()
        {
            DbConnection oConnexion;
            if (meChoixBdd == ChoixBDD.SQLITE)
            {
                string sFichier = ClassConst.rep_travail + "SynSync.db";
                bool bNouvelleBase = !File.Exists(sFichier);
                oConnexion = new SqliteConnection("Data Source=" + sFichier);
                oConnexion.Open();
                if (bNouvelleBase)
                    using (DbCommand oSchema = Commande(oConnexion, File.ReadAllText(ClassConst.rep_travail + "schema.sql"), new object[0]))
                        oSchema.ExecuteNonQuery();
            }
            else
            {
                oConnexion = new SqlConnection(SynConfig.Fichier.IniReadValue("SQL", meChoixBdd == ChoixBDD.SQLSERVER ? "SqlServer" : "SqlServerTest"));
                oConnexion.Open();
            }
            return oConnexion;
        }
    }
}
