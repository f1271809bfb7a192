/*
 * End-to-end tests of the server through real sockets. Each test starts a Banc, connects client
 * applications and, where needed, a Gare acting as a remote Montparnasse, then checks what each
 * side received. They cover registration and client list pushes, OFF, chat relay, routing of XML
 * orders by receiver, by soft and licence and by group, command answers, message counting and
 * clearing, logging to file, NewMessages fan-out, Montparnasse discovery and forwarding, stored
 * high-priority messages, the cleanup timer, and malformed or repeated input. GetMessages serves
 * as a probe of how many messages the server holds, and the count includes that GetMessages order
 * itself, so a fresh server answers ANSWER_GetMessages_1.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SynSql;
using SynSync.Common;
using SynTools;
using Xunit;

namespace SynSync.Tests
{
    public class ServerTests
    {
        [Fact]
        public void StartServer_answers_pings_and_StopServer_stops_answering()
        {
            using (Banc oBanc = new Banc())
            {
                oBanc.Appli("A");
                // Once StopServer has run, the client ping of a new application gets an empty
                // answer instead of PONG.
                oBanc.Serveur.StopServer();

                Appli oAutre = new Appli("B^SOFT^LIC", oBanc.Port);
                try
                {
                    Assert.Equal(String.Empty, oAutre.Client.Connect());
                }
                finally
                {
                    oAutre.Client.Dispose();
                }
            }
        }

        [Fact]
        public void Client_ping_registers_the_client_and_pushes_the_list_to_every_client()
        {
            using (Banc oBanc = new Banc())
            {
                // Asks the system for a free port and frees it at once, so B can listen there.
                TcpListener oLibre = new TcpListener(IPAddress.Loopback, 0);
                oLibre.Start();
                int iPortEcoute = ((IPEndPoint)oLibre.LocalEndpoint).Port;
                oLibre.Stop();
                Appli oA = oBanc.Appli("A");
                Appli oB = oBanc.Appli("B", iPortEcoute: iPortEcoute);

                // A learns of B from the server's push, the server lists B with the listen port it
                // gave, and B learns of A in turn.
                Assert.True(Banc.Attendre(() => oA.Client.cl_KnownClients.Any(c => c.ClientGUID == oB.Client.MyGUID)));
                Assert.Contains(oBanc.Serveur.ListLocalClients, c => c.ClientGUID == oB.Client.MyGUID && c.CommunicationPort == iPortEcoute);
                Assert.True(Banc.Attendre(() => oB.Client.cl_KnownClients.Any(c => c.ClientGUID == oA.Client.MyGUID)));
            }
        }

        [Fact]
        public void Off_marks_the_client_dead_and_leaves_it_out_of_the_lists()
        {
            using (Banc oBanc = new Banc())
            {
                Appli oA = oBanc.Appli("A");
                Appli oB = oBanc.Appli("B");
                Assert.True(Banc.Attendre(() => oA.Client.cl_KnownClients.Any(c => c.ClientGUID == oB.Client.MyGUID)));

                // Disposing B's client ends B's session. The server then keeps B listed once, with
                // IsAlive false, and A's pushed list drops it.
                oBanc.Quitter(oB);

                Assert.False(oBanc.Serveur.ListLocalClients.Single(c => c.ClientGUID == oB.Client.MyGUID).IsAlive);
                Assert.True(Banc.Attendre(() => !oA.Client.cl_KnownClients.Any(c => c.ClientGUID == oB.Client.MyGUID)));
                // A still listens once B is gone
                oBanc.Commande(oA, "GetMessages");
                oA.Attend("ANSWER_GetMessages_");
            }
        }

        [Fact]
        public void Chat_is_relayed_to_its_receiver_only()
        {
            using (Banc oBanc = new Banc())
            {
                Appli oA = oBanc.Appli("A");
                Appli oB = oBanc.Appli("B");
                Appli oC = oBanc.Appli("C");
                string sTexte = "Bonjour " + Guid.NewGuid();

                // Chat form CHAT:sender>receiver|text. B's copy must end with |text, and C, not
                // named in it, gets nothing within 500 ms.
                oA.Client.Send(String.Format("CHAT:{0}>{1}|{2}", oA.Client.MyGUID, oB.Client.MyGUID, sTexte));

                Assert.EndsWith("|" + sTexte, oB.Attend(sTexte));
                Assert.False(oC.ARecu(sTexte, 500));

                // More than 300000 characters, checked by the ending to arrive whole.
                string sLong = sTexte + new string('x', 300000);
                oA.Client.Send(String.Format("CHAT:{0}>{1}|{2}", oA.Client.MyGUID, oB.Client.MyGUID, sLong));
                Assert.EndsWith("|" + sLong, oB.Attend(sLong));
            }
        }

        [Fact]
        public void Xml_order_reaches_its_application_and_the_sender_gets_FOUND()
        {
            using (Banc oBanc = new Banc())
            {
                Appli oA = oBanc.Appli("A");
                Appli oB = oBanc.Appli("B");

                oA.Client.SendMessage(new SyncMessage("Ordre", oA.Client.MyGUID, oB.Client.MyGUID));

                oB.Attend("XML:Ordre");
                oA.Attend("FOUND");
                // The order goes only to B; A gets FOUND but never its own order back.
                Assert.False(oA.ARecu("XML:Ordre", 500));

                oBanc.Quitter(oB);
                // Vider clears the earlier FOUND. After B has left, no text containing FOUND, NOT
                // FOUND included, arrives within 1 s.
                Banc.Vider(oA);
                oA.Client.SendMessage(new SyncMessage("Ordre", oA.Client.MyGUID, oB.Client.MyGUID));
                Assert.False(oA.ARecu("FOUND", 1000));
            }
        }

        [Fact]
        public void Xml_order_to_a_soft_and_licence_or_to_a_group_reaches_their_applications()
        {
            using (Banc oBanc = new Banc())
            {
                // A soft name and a group unique to this test, so only the two rows inserted below
                // match. A, the sender, has no row.
                string sLogiciel = "SOFT" + Guid.NewGuid().ToString("N"), sGroupe = "GROUPE-" + Guid.NewGuid();
                Appli oA = oBanc.Appli("A", sLogiciel);
                Appli oB = oBanc.Appli("B", sLogiciel);
                Appli oC = oBanc.Appli("C");
                ClassSQL.Execute("INSERT INTO APPLICATIONS (GUID, LOGICIEL, LICENCE, GROUPE) VALUES (@p0, @p1, 'LIC', NULL)", oB.Client.MyGUID, sLogiciel);
                ClassSQL.Execute("INSERT INTO APPLICATIONS (GUID, LOGICIEL, LICENCE, GROUPE) VALUES (@p0, 'SOFT', 'LIC', @p1)", oC.Client.MyGUID, sGroupe);

                // The receiver is soft^licence for one order and the bare group name for the
                // other; each reaches only the application whose row matches.
                oA.Client.SendMessage(new SyncMessage("OrdreLogiciel", oA.Client.MyGUID, sLogiciel + "^LIC"));
                oA.Client.SendMessage(new SyncMessage("OrdreGroupe", oA.Client.MyGUID, sGroupe));

                oB.Attend("XML:OrdreLogiciel");
                oC.Attend("XML:OrdreGroupe");
                Assert.False(oC.ARecu("XML:OrdreLogiciel", 500));
                Assert.False(oB.ARecu("XML:OrdreGroupe", 500));
            }
        }

        /// <summary>
        /// Each command is sent by A right after connecting, paired with the start of its expected
        /// answer. CLIENTINFOS:{A- is A's own record in the {guid|port|alive} form, and Client
        /// Infos is the start of the text list.
        /// </summary>
        [Theory]
        [InlineData("GetMessages", "ANSWER_GetMessages_1")]
        [InlineData("ClearMessages", "ANSWER_ClearMessages_0")]
        [InlineData("GetClients", "CLIENTINFOS:{A-")]
        [InlineData("GetAllClients", "CLIENTINFOS:{A-")]
        [InlineData("GetClientList", "Client Infos")]
        [InlineData("ForceRefresh", "CLIENTINFOS:{A-")]
        public void Command_is_answered_to_its_sender(string sCommande, string sReponse)
        {
            using (Banc oBanc = new Banc())
            {
                Appli oA = oBanc.Appli("A");
                // Drains whatever arrived during registration, so only an answer to this command
                // can match.
                Banc.Vider(oA);

                oBanc.Commande(oA, sCommande);

                Assert.StartsWith(sReponse, oA.Attend(sReponse));
            }
        }

        [Fact]
        public void ClearServer_forgets_the_received_messages()
        {
            using (Banc oBanc = new Banc())
            {
                Appli oA = oBanc.Appli("A");
                oBanc.Commande(oA, "GetMessages");
                oA.Attend("ANSWER_GetMessages_1");
                // the server asks an unknown address its id by HTTP first : the first request of a process takes about a second
                new syncom.SynCom().httprequete("http://127.0.0.2:5555/SERVEUR");
                // The Gare has not been announced. Its ClearServer is answered OK, but the count
                // that follows is 3: the two GetMessages orders and that ClearServer.
                using (Gare oGare = new Gare())
                    Assert.Equal("OK", oGare.Envoyer(oBanc.Port, new SyncMessage("ClearServer", oGare.Guid, oBanc.ServeurId)));
                Thread.Sleep(500);
                Banc.Vider(oA);
                oBanc.Commande(oA, "GetMessages");
                Assert.Equal("ANSWER_GetMessages_3", oA.Attend("ANSWER_GetMessages_"));
                Banc.Vider(oA);

                // The same command from A brings the count back to 1, the GetMessages that
                // follows.
                oBanc.Commande(oA, "ClearServer");
                Thread.Sleep(500);
                oBanc.Commande(oA, "GetMessages");

                Assert.Equal("ANSWER_GetMessages_1", oA.Attend("ANSWER_GetMessages_"));
            }
        }

        [Fact]
        public void AutoLogMessage_writes_the_received_messages_to_a_file()
        {
            // File in the working folder that the logged messages go to.
            string sFichier = ClassConst.rep_travail + "ServerMessages.txt";
            using (Banc oBanc = new Banc())
            {
                Appli oA = oBanc.Appli("A");
                // The second AutoLogMessage, in the finally block, is sent before the file is
                // deleted.
                oBanc.Commande(oA, "AutoLogMessage");
                Thread.Sleep(500);
                try
                {
                    oBanc.Commande(oA, "GetMessages");
                    oA.Attend("ANSWER_GetMessages_");
                    // The log holds the raw XML, so the GetMessages order shows up as its
                    // attribute.
                    Assert.Contains("Command=\"GetMessages\"", File.ReadAllText(sFichier));
                }
                finally
                {
                    oBanc.Commande(oA, "AutoLogMessage");
                    Thread.Sleep(500);
                    File.Delete(sFichier);
                }
            }
        }

        [Fact]
        public void NewMessages_is_handed_on_to_every_local_application()
        {
            using (Banc oBanc = new Banc())
            {
                // as FormulairePrincipal joins them
                oBanc.Serveur.OnNewMessages += () => oBanc.Serveur.SendMessageToAllLocalApplications("NewMessages");
                Appli oA = oBanc.Appli("A");
                Appli oB = oBanc.Appli("B");

                // A's NewMessages raises OnNewMessages, and the handler above sends NewMessages to
                // each local application, so both A and B get it as an XML command.
                oBanc.Commande(oA, "NewMessages");

                oA.Attend("XML:NewMessages");
                oB.Attend("XML:NewMessages");
                // The direct call returns true with A and B both connected.
                Assert.True(oBanc.Serveur.SendMessageToAllLocalApplications("NewMessages"));
            }
        }

        [Fact]
        public void BroadCastNewMessages_notifies_the_Montparnasses()
        {
            using (Banc oBanc = new Banc())
            using (Gare oGare = new Gare())
            {
                Appli oA = oBanc.Appli("A");
                oGare.Annoncer(oBanc);

                oBanc.Commande(oA, "BroadCastNewMessages");

                // After the Gare is announced, BroadCastNewMessages sends it a NewMessages order
                // whose receiver is the Gare's guid.
                Assert.Contains("Receiver=\"" + oGare.Guid + "\"", oGare.Attend("Command=\"NewMessages\""));
            }
        }

        [Fact]
        public void Montparnasse_ping_is_answered_and_the_Montparnasse_is_listed()
        {
            using (Banc oBanc = new Banc())
            using (Gare oGare = new Gare())
            {
                Appli oA = oBanc.Appli("A");

                oGare.Annoncer(oBanc);
                oBanc.Commande(oA, "GetMontparnasseList");

                // The Montparnasse list holds the Gare's guid together with its address,
                // 127.0.0.2.
                Assert.Contains("127.0.0.2", oA.Attend(oGare.Guid));
            }
        }

        /// <summary>
        /// The Gare is known and tells the server its client, a guid^soft^licence
        /// </summary>
        private static string GareAvecClient(Banc oBanc, Gare oGare)
        {
            string sDistant = "DISTANT-" + Guid.NewGuid().ToString("N") + "^SOFT^LIC";
            oGare.Annoncer(oBanc);
            // Braces are doubled for String.Format, giving e.g. {DISTANT-…^SOFT^LIC|9999|1}: one
            // live client on port 9999, which the server must answer with OK.
            Assert.Equal("OK", oGare.Envoyer(oBanc.Port, new SyncMessage(String.Format("CLIENTINFOS:{{{0}|9999|1}}", sDistant), false, false)));
            return sDistant;
        }

        [Fact]
        public void Client_list_of_a_Montparnasse_reaches_the_local_clients()
        {
            using (Banc oBanc = new Banc())
            using (Gare oGare = new Gare())
            {
                Appli oA = oBanc.Appli("A");

                string sDistant = GareAvecClient(oBanc, oGare);

                // The remote client reaches A through the server's push of the client list.
                Assert.True(Banc.Attendre(() => oA.Client.cl_KnownClients.Any(c => c.ClientGUID == sDistant)));
            }
        }

        [Fact]
        public void Xml_order_for_a_client_of_a_Montparnasse_is_forwarded_to_it()
        {
            using (Banc oBanc = new Banc())
            using (Gare oGare = new Gare())
            {
                Appli oA = oBanc.Appli("A");
                string sDistant = GareAvecClient(oBanc, oGare);
                Thread.Sleep(500);

                oA.Client.SendMessage(new SyncMessage("OrdreDistant", oA.Client.MyGUID, sDistant));

                // The order is forwarded to the Gare with its receiver, the remote client's guid,
                // in the XML.
                Assert.Contains(sDistant, oGare.Attend("OrdreDistant"));
            }
        }

        [Fact]
        public void High_priority_message_is_stored_and_resent_to_its_Montparnasse_after_a_restart()
        {
            string sGuidMessage = Guid.NewGuid().ToString();
            // The Gare outlives both servers and keeps port 5959. The database is shared, so what
            // the first server stores, the second one reads.
            using (Gare oGare = new Gare())
            {
                using (Banc oBanc = new Banc())
                {
                    Appli oA = oBanc.Appli("A");
                    SynXML.SynXML oXML = new SynXML.SynXML();
                    // The last argument set to true makes the order high priority, and its
                    // receiver is the Gare's guid.
                    oXML.xml_addMessage(sGuidMessage, oA.Client.MyGUID, "0.1", oGare.Guid, String.Empty, "Urgent", 1, true);

                    oA.Client.SendMessage(new SyncMessage(oXML.xml_getXML()));

                    // The first server stores exactly one row for the guid, marked PRIORITAIRE =
                    // 1.
                    Assert.True(Banc.Attendre(() => ClassSQL.ExecuteAvecRetour("SELECT RECU_PAR FROM MESSAGES WHERE GUID = @p0 AND PRIORITAIRE = 1", sGuidMessage).Count == 1));
                }
                using (Banc oBanc = new Banc())
                {
                    // The new server resends the stored order to the Gare once it is announced,
                    // then writes the Gare's guid into RECU_PAR, which takes the row out of
                    // GetHighPriorityMessages.
                    oGare.Annoncer(oBanc);

                    Assert.Contains(sGuidMessage, oGare.Attend("Urgent"));
                    Assert.True(Banc.Attendre(() => oGare.Guid.Equals(ClassSQL.ExecuteAvecRetour("SELECT RECU_PAR FROM MESSAGES WHERE GUID = @p0", sGuidMessage)[0][0])));
                }
            }
        }

        [Fact]
        public void Message_from_an_unknown_address_makes_its_Montparnasse_known()
        {
            string sGuid = "GARE-" + Guid.NewGuid().ToString("N");
            // The HTTP answer names a guid different from the Gare's own, so the stored row can
            // only come from this lookup.
            TcpListener oHttp = Gare.ServeurHttp("127.0.0.3", "SERVEUR:" + sGuid);
            try
            {
                using (Banc oBanc = new Banc())
                using (Gare oGare = new Gare("127.0.0.3"))
                {
                    Assert.Equal("OK", oGare.Envoyer(oBanc.Port, new SyncMessage("Bonjour", oGare.Guid, "personne^SOFT^LIC")));

                    // The server stores the address under the looked-up guid and also writes it to
                    // the SERVICES section of the ini file.
                    Assert.True(Banc.Attendre(() => ClassSQL.ExecuteAvecRetour("SELECT MONTPARNASSE FROM MONTPARNASSES WHERE GUID = @p0", sGuid).Count == 1));
                    Assert.Equal("127.0.0.3", SynConfig.Fichier.IniReadValue("SERVICES", sGuid));
                }
            }
            finally
            {
                oHttp.Stop();
                ClassSQL.Execute("DELETE FROM MONTPARNASSES WHERE GUID = @p0", sGuid);
            }
        }

        [Fact]
        public void Cleanup_timer_sends_NOT_FOUND_for_an_undelivered_message_to_its_Montparnasse()
        {
            using (Banc oBanc = new Banc())
            using (Gare oGare = new Gare())
            {
                Appli oA = oBanc.Appli("A");
                oBanc.Commande(oA, "GetMessages");
                oA.Attend("ANSWER_GetMessages_");
                oGare.Annoncer(oBanc);
                // The Gare's message to a receiver no one holds brings one NOT_FOUND back to the
                // Gare.
                oGare.Envoyer(oBanc.Port, new SyncMessage("Perdu", oGare.Guid, "personne^SOFT^LIC"));
                oGare.Attend(Const.CONST_NOTFOUND_RECEIVER);

                // The timer handler is called directly, with null sender and arguments, instead of
                // waiting for the timer to fire.
                oBanc.Serveur.ClearOldMessagesTimer_Elapsed(null, null);

                // A second NOT_FOUND for the same undelivered message shows that the cleanup pass
                // sent it again.
                oGare.Attend(Const.CONST_NOTFOUND_RECEIVER, 2);
            }
        }

        [Fact]
        public void Server_refuses_text_without_SyncCom_and_a_message_it_already_holds()
        {
            using (Banc oBanc = new Banc())
            {
                Appli oA = oBanc.Appli("A");
                SyncMessage oMessage = new SyncMessage("Doublon", oA.Client.MyGUID, "personne^SOFT^LIC");

                // Text with no </SyncCom> is not kept, and the second copy of the same message is
                // refused.
                oA.Client.Send("Bonjour sans balise");
                oA.Client.SendMessage(oMessage);
                oA.Client.SendMessage(oMessage);
                Thread.Sleep(500);
                oBanc.Commande(oA, "GetMessages");

                // 2 counts the one kept Doublon and this GetMessages.
                Assert.Equal("ANSWER_GetMessages_2", oA.Attend("ANSWER_GetMessages_"));
            }
        }

        [Fact]
        public void Raw_bytes_leave_the_server_alive_for_the_next_ping()
        {
            // the test host survives an exception that ends the server's program
            Exception oNonGeree = null;
            // Records an exception that goes unhandled on any thread, so the test can fail on it
            // while the host goes on.
            UnhandledExceptionEventHandler oHandler = (s, e) => oNonGeree = (Exception)e.ExceptionObject;
            AppDomain.CurrentDomain.UnhandledException += oHandler;
            try
            {
                using (Banc oBanc = new Banc())
                {
                    TestClient oTest = new TestClient(oBanc.Port);
                    // Raw text that is not a serialised SyncMessage, after which the connection is
                    // closed.
                    oTest.Send("Pas un SyncMessage");
                    Thread.Sleep(500);
                    oTest.moTcpClient.Close();

                    // A new application must still get PONG, and no unhandled exception may have
                    // been recorded.
                    oBanc.Appli("A");
                    Assert.Null(oNonGeree);
                }
            }
            finally
            {
                // Unsubscribed so the handler does not outlive this test.
                AppDomain.CurrentDomain.UnhandledException -= oHandler;
            }
        }
    }
}
