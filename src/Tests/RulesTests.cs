/*
 * Tests, with no server running, of the message and client formats. They check the header
 * SyncMessage reads from an XML order and which messages count as high priority, that literal and
 * zipped messages read back the same text, that the deserialisation binder allows only some types,
 * the brace-delimited text form of ClientInfo, and the argument checks of SocketHelper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using SynSync.Common;
using SynSync.Server;
using Xunit;

namespace SynSync.Tests
{
    public class RulesTests
    {
        [Fact]
        public void SyncMessage_reads_its_header_from_the_xml_and_only_the_xml_makes_it_high_priority()
        {
            // The same XML is built once with each priority value; only the last xml_addMessage
            // argument changes, and HighPriority must follow it.
            foreach (bool bPrioritaire in new[] { true, false })
            {
                SynXML.SynXML oXML = new SynXML.SynXML();
                string sGuid = Guid.NewGuid().ToString();
                oXML.xml_addMessage(sGuid, "EXP^SOFT^LIC", "0.1", "DEST^SOFT^LIC", String.Empty, "Ordre", 1, bPrioritaire);

                // Guid, sender and receiver are read back from the XML alone.
                SyncMessage oMessage = new SyncMessage(oXML.xml_getXML());

                Assert.Equal(sGuid, oMessage.GuidMessage);
                Assert.Equal("EXP^SOFT^LIC", oMessage.InitialSender);
                Assert.Equal("DEST^SOFT^LIC", oMessage.Receiver);
                Assert.Equal(bPrioritaire, oMessage.HighPriority);
            }

            // A message built from command, sender and receiver is an XML document ending with
            // </SyncCom>, yet it is not high priority.
            SyncMessage oCommande = new SyncMessage("Ordre", "EXP", "DEST");
            Assert.False(oCommande.HighPriority);
            Assert.StartsWith("<?xml", oCommande.Message);
            Assert.EndsWith(Const.CONST_END_OF_SEND, oCommande.Message);
            // A plain text message has no header, so its guid stays null.
            SyncMessage oTexte = new SyncMessage("PING|SRV", false, false);
            Assert.Null(oTexte.GuidMessage);
            Assert.False(oTexte.HighPriority);
        }

        [Fact]
        public void SyncMessage_literal_and_zipped_read_back_the_same_text_once_serialised()
        {
            // Accented text, markup and 2000 repeated x: the repetition lets compression shrink
            // the bytes, and the accent checks that the text survives encoding both ways.
            string sTexte = "Message accentué <xml/> " + new string('x', 2000);
            SyncMessage oLitteral = new SyncMessage(sTexte, false, false);
            SyncMessage oZip = new SyncMessage(sTexte, true, false);

            Assert.Equal(MessageType.Binary, oZip.MessageType);
            // The zipped bytes are shorter, but both checksums are equal, so CheckSum does not
            // depend on the stored form.
            Assert.True(oZip.MessageBytes.Length < oLitteral.MessageBytes.Length);
            Assert.Equal(oLitteral.CheckSum, oZip.CheckSum);
            foreach (SyncMessage oMessage in new[] { oLitteral, oZip })
                using (MemoryStream oStream = new MemoryStream(oMessage.BinarySerialize()))
                    Assert.Equal(sTexte, ((SyncMessage)new BinaryFormatter { Binder = new SyncMessage() }.Deserialize(oStream)).Message);
        }

        [Fact]
        public void SyncMessage_binder_refuses_types_that_are_not_part_of_a_message()
        {
            // A List<string> from the core library binds to its own type, while FileInfo is
            // refused with SerializationException.
            Assert.Equal(typeof(List<string>), new SyncMessage().BindToType(typeof(List<string>).Assembly.FullName, typeof(List<string>).FullName));
            Assert.Throws<SerializationException>(() => new SyncMessage().BindToType(typeof(FileInfo).Assembly.FullName, typeof(FileInfo).FullName));
        }

        [Fact]
        public void ClientInfo_serialisation_reads_back_one_client_or_a_list()
        {
            ClientInfo oClient = new ClientInfo("G^SOFT^LIC", 9123, true, false);
            // Text form {guid|port|alive}, with alive written as 1 or 0.
            Assert.Equal("{G^SOFT^LIC|9123|1}", oClient.Serialize());

            // Two records follow each other with no separator and are split on their braces.
            List<ClientInfo> oListe = ClientInfo.DeserializeToCollection(oClient.Serialize() + "{H^SOFT^LIC|9124|0}", false).ToList();

            Assert.Equal(new[] { "G^SOFT^LIC", "H^SOFT^LIC" }, oListe.Select(c => c.ClientGUID));
            Assert.Equal(new[] { 9123, 9124 }, oListe.Select(c => c.CommunicationPort));
            Assert.Equal(new[] { true, false }, oListe.Select(c => c.IsAlive));
            // An empty string gives an empty collection rather than an error.
            Assert.Empty(ClientInfo.DeserializeToCollection(String.Empty, false));
        }

        [Fact]
        public void ClientInfo_deserialisation_refuses_bad_formats()
        {
            // Assert.Throws needs the exact type. Null gives ArgumentNullException and missing
            // braces give ArgumentException, while a port that is not a number or a port of 0
            // gives a plain Exception.
            Assert.Throws<ArgumentNullException>(() => ClientInfo.Deserialize(null));
            Assert.Throws<ArgumentException>(() => ClientInfo.Deserialize("G|9123|1"));
            Assert.Throws<Exception>(() => ClientInfo.Deserialize("{G|port|1}", false));
            Assert.Throws<Exception>(() => ClientInfo.Deserialize("{G|0|1}", false));
        }

        [Fact]
        public void SocketHelper_refuses_missing_messages_sockets_ports_and_addresses()
        {
            SocketHelper oHelper = new SocketHelper();
            SyncMessage oMessage = new SyncMessage("PING", false, false);

            // A null message or socket gives ArgumentNullException and port 0 gives
            // ArgumentException. An empty address gives ArgumentNullException, and text that is
            // not an IP address gives a plain Exception.
            Assert.Throws<ArgumentNullException>(() => oHelper.SendMessageToLocalPort(null, 9000));
            Assert.Throws<ArgumentException>(() => oHelper.SendMessageToLocalPort(oMessage, 0));
            Assert.Throws<ArgumentNullException>(() => oHelper.SendMessage(oMessage, null));
            Assert.Throws<ArgumentNullException>(() => oHelper.SendMessageAndRetrieveResponse(oMessage, null));
            Assert.Throws<ArgumentNullException>(() => oHelper.ConnectSendMessageAndRetrieveResponse(oMessage, String.Empty, 9000));
            Assert.Throws<Exception>(() => oHelper.ConnectSendMessageAndRetrieveResponse(oMessage, "pas-une-ip", 9000));
        }
    }
}
