/*
 * Tests of the client against a running Banc server. They check that an XML order passed to Send
 * is not delivered, that the client gets NOT FOUND when neither a local application nor a listed
 * Montparnasse holds the receiver, and that the server-side ClientInfo can ping a client. They
 * also check that a Montparnasse found over HTTP is stored only once, and that a client with no
 * server to answer it starts the configured server program. Tests that add MONTPARNASSES rows or
 * change the ini file undo this in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using SynSql;
using SynSync.Common;
using SynSync.Server;
using SynTools;
using Xunit;

namespace SynSync.Tests
{
    public class ClientTests
    {
        [Fact]
        public void Send_of_xml_stops_at_the_registration_check()
        {
            using (Banc oBanc = new Banc())
            {
                Appli oA = oBanc.Appli("A");
                Appli oB = oBanc.Appli("B");

                // Send returns an empty string, and within ARecu's 2 s B never gets XML:Ordre.
                Assert.Equal(String.Empty, oA.Client.Send(new SyncMessage("Ordre", oA.Client.MyGUID, oB.Client.MyGUID).Message));

                Assert.False(oB.ARecu("XML:Ordre"));
            }
        }

        [Fact]
        public void Client_gets_NOT_FOUND_when_no_one_has_the_receiver()
        {
            string sGuidGare = "GARE-" + Guid.NewGuid().ToString("N");
            // A listed Montparnasse at an address where nothing listens, so searching it cannot
            // find the receiver either.
            ClassSQL.Execute("INSERT INTO MONTPARNASSES (MONTPARNASSE, GUID) VALUES ('127.0.0.9', @p0)", sGuidGare);
            try
            {
                using (Banc oBanc = new Banc())
                {
                    Appli oA = oBanc.Appli("A");

                    // personne^SOFT^LIC belongs to no connected application.
                    oA.Client.SendMessage(new SyncMessage("Ordre", oA.Client.MyGUID, "personne^SOFT^LIC"));

                    oA.Attend("NOT FOUND");
                }
            }
            finally
            {
                ClassSQL.Execute("DELETE FROM MONTPARNASSES WHERE GUID = @p0", sGuidGare);
            }
        }

        [Fact]
        public void Client_answers_the_server_ping()
        {
            using (Banc oBanc = new Banc())
            {
                Appli oA = oBanc.Appli("A");
                // Server-side description of A, built from its guid and the port it listens on, so
                // the test can ping A directly.
                ClientInfo oInfo = new ClientInfo(oA.Client.MyGUID, oA.Client.ListenDefaultSocketPort);

                oInfo.TestIfAlive();

                Assert.True(oInfo.IsAlive);
                // NULL : any answer will do
                Assert.True(oInfo.SendMessage(new SyncMessage("PING", false, false), true, null));
            }
        }

        [Fact]
        public void AddOrUpdateMontparnasse_stores_the_Montparnasse_once()
        {
            string sGuid = "GARE-" + Guid.NewGuid().ToString("N");
            TcpListener oHttp = Gare.ServeurHttp("127.0.0.4", "SERVEUR:" + sGuid);
            try
            {
                using (Banc oBanc = new Banc())
                {
                    Appli oA = oBanc.Appli("A");

                    // The same address is given twice. Single then fails if either call added a
                    // second row for the guid that the HTTP answer returned.
                    oA.Client.AddOrUpdateMontparnasse("127.0.0.4");
                    oA.Client.AddOrUpdateMontparnasse("127.0.0.4");

                    Assert.Equal("127.0.0.4", ClassSQL.ExecuteAvecRetour("SELECT MONTPARNASSE FROM MONTPARNASSES WHERE GUID = @p0", sGuid).Single()[0]);
                }
            }
            finally
            {
                oHttp.Stop();
                ClassSQL.Execute("DELETE FROM MONTPARNASSES WHERE GUID = @p0", sGuid);
            }
        }

        [Fact]
        public void Silent_server_is_started_again_by_the_client()
        {
            string sMarque = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // Current value, saved so the finally block can put it back.
            string sChemin = SynConfig.Fichier.IniReadValue("SYNCHRO", "CheminServeur");
            TcpListener oLibre = new TcpListener(IPAddress.Loopback, 0);
            oLibre.Start();
            // Port 0 lets the system pick a free port, and the listener is stopped at once, so no
            // server listens there.
            int iPortSansServeur = ((IPEndPoint)oLibre.LocalEndpoint).Port;
            oLibre.Stop();
            // touch stands in for the server program and the marker path for its arguments, so the
            // file exists only once the client has started the configured program.
            SynConfig.Fichier.IniWriteValue("SYNCHRO", "CheminServeur", "/usr/bin/touch");
            SynConfig.Fichier.IniWriteValue("SYNCHRO", "ArgumentsServeur", sMarque);
            Appli oA = new Appli("A^SOFT^LIC", iPortSansServeur);
            try
            {
                // Up to 45 s for the client to give up on the silent server and start the program.
                Assert.True(Banc.Attendre(() => File.Exists(sMarque), 45000));
            }
            finally
            {
                oA.Client.Dispose();
                SynConfig.Fichier.IniWriteValue("SYNCHRO", "CheminServeur", sChemin);
                SynConfig.Fichier.IniWriteValue("SYNCHRO", "ArgumentsServeur", String.Empty);
                File.Delete(sMarque);
            }
        }
    }
}
