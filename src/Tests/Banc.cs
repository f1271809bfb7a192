using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using SynSync.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SynSync.Tests
{
    /// <summary>
    /// A real server on a port of the test's own, with its applications (clients); Dispose stops them all
    /// </summary>
    public sealed class Banc : IDisposable
    {
        /// <summary>
        /// Start port, drawn once per test run: 17000 plus a random multiple of 10 from 0 to 4990.
        /// For example, Next returning 12 gives 17120.
        /// </summary>
        private static int siPort = 17000 + new Random().Next(0, 500) * 10;

        /// <summary>
        /// Interlocked.Increment returns the new value, so with siPort at 17120 the first Banc gets
        /// 17121 and the next gets 17122. No two benches of one run share a port.
        /// </summary>
        public readonly int Port = Interlocked.Increment(ref siPort);
        public readonly string ServeurId = "SRV-" + Guid.NewGuid().ToString("N");
        public readonly Server.Server Serveur;
        private readonly List<Appli> moApplis = new List<Appli>();

        public Banc()
        {
            // UpdateInProcess is static : the pushes of the previous test's server must be over
            Assert.True(Attendre(() => !Server.Server.UpdateInProcess, 30000));
            Serveur = new Server.Server(ServeurId, false, Port);
            Serveur.StartServer();
            // Polls every 50 ms, for up to the 10 s default, until a plain TCP connect to the port
            // succeeds, so no test talks to the server before it listens. A refused connect throws
            // SocketException and counts as not yet.
            Assert.True(Attendre(() => { try { new TcpClient("127.0.0.1", Port).Close(); return true; } catch (SocketException) { return false; } }));
        }

        /// <summary>
        /// Returns as soon as the condition holds, otherwise sleeps 50 ms and tries again. After
        /// the deadline it checks once more, so a condition that turns true right at the end still
        /// passes: with 2000 ms, a message queued at 1990 ms gives true.
        /// </summary>
        public static bool Attendre(Func<bool> oCondition, int iMillisecondes = 10000)
        {
            for (DateTime oFin = DateTime.Now.AddMilliseconds(iMillisecondes); DateTime.Now < oFin; Thread.Sleep(50))
                if (oCondition()) return true;
            return oCondition();
        }

        /// <summary>
        /// A connected application whose guid is name-xxxx^soft^licence
        /// </summary>
        public Appli Appli(string sNom, string sLogiciel = "SOFT", string sLicence = "LIC", int iPortEcoute = 0)
        {
            // Guid of the form name-8 hex digits^soft^licence, e.g. A-1a2b3c4d^SOFT^LIC. The hex
            // part keeps two applications of the same name apart.
            Appli oAppli = new Appli(String.Format("{0}-{1}^{2}^{3}", sNom, Guid.NewGuid().ToString("N").Substring(0, 8), sLogiciel, sLicence), Port, iPortEcoute);
            // Listed before Connect, so Dispose still releases this client if the assertion below
            // fails.
            moApplis.Add(oAppli);
            // Any answer to the client ping other than PONG fails the test at once.
            Assert.Equal("PONG", oAppli.Client.Connect());
            // Fixed pause before the caller goes on. Tests that need the pushed client list still
            // wait for it with Attendre.
            Thread.Sleep(500);
            return oAppli;
        }

        /// <summary>
        /// Send an XML command to the server through the application, behind the registration check
        /// </summary>
        public void Commande(Appli oAppli, string sCommande)
        {
            // The command text is wrapped in an XML order from this application, addressed to the
            // server's own id.
            oAppli.Client.SendMessage(new SyncMessage(sCommande, oAppli.Client.MyGUID, ServeurId));
        }

        /// <summary>
        /// Dispose of the application before the end of the test
        /// </summary>
        public void Quitter(Appli oAppli)
        {
            // Removed from the list before disposal, so Dispose does not release the same client a
            // second time.
            moApplis.Remove(oAppli);
            oAppli.Client.Dispose();
        }

        public static void Vider(Appli oAppli)
        {
            string sIgnore;
            // Attend and ARecu match by Contains over the whole queue, so any answer left here
            // would satisfy a later wait for the same text.
            while (oAppli.Recus.TryDequeue(out sIgnore)) { }
        }

        public void Dispose()
        {
            // Clients are released while the server still listens; the server is stopped only
            // afterwards.
            moApplis.ForEach(a => a.Client.Dispose());
            Serveur.StopServer();
        }
    }

    /// <summary>
    /// A client and what it received (OnMessageReceived, and "XML:command" for OnXmlWDCommand)
    /// </summary>
    public sealed class Appli
    {
        public readonly Client.Client Client;
        public readonly ConcurrentQueue<string> Recus = new ConcurrentQueue<string>();

        public Appli(string sGuid, int iPort, int iPortEcoute = 0)
        {
            // The three-argument constructor is used only for a positive listen port; 0 keeps the
            // two-argument one.
            Client = iPortEcoute > 0 ? new Client.Client(sGuid, iPort, iPortEcoute) : new Client.Client(sGuid, iPort);
            Client.OnMessageReceived += (s, e) => Recus.Enqueue(e.Message);
            // Only the command name is kept, e.g. XML:Ordre; the XML body is dropped and the
            // handler returns true.
            Client.OnXmlWDCommand += (sCommande, sXml) => { Recus.Enqueue("XML:" + sCommande); return true; };
        }

        public string Attend(string sTexte)
        {
            // Waits up to 10 s and returns the first queued text containing sTexte. Without a
            // prior Vider, that can be an older entry than the one awaited.
            Assert.True(Banc.Attendre(() => Recus.Any(m => m.Contains(sTexte))), "Not received : " + sTexte);
            return Recus.First(m => m.Contains(sTexte));
        }

        public bool ARecu(string sTexte, int iMillisecondes = 2000)
        {
            // Returns false instead of failing, which suits checks that something did not arrive;
            // a short wait such as 500 ms keeps those checks quick.
            return Banc.Attendre(() => Recus.Any(m => m.Contains(sTexte)), iMillisecondes);
        }
    }

    /// <summary>
    /// A Montparnasse of the test's own on another loopback address, port 5959 : keeps what it receives, answers PONG or OK in two parts
    /// </summary>
    public sealed class Gare : IDisposable
    {
        public readonly string Guid = "GARE-" + System.Guid.NewGuid().ToString("N");
        public readonly IPAddress Ip;
        public readonly ConcurrentQueue<string> Recus = new ConcurrentQueue<string>();
        private readonly TcpListener moEcoute;
        private readonly ConcurrentBag<Socket> moSockets = new ConcurrentBag<Socket>();

        public Gare(string sIp = "127.0.0.2")
        {
            Ip = IPAddress.Parse(sIp);
            // Fixed port 5959 on the Gare's own address, so only one Gare per address can listen
            // at a time, and each test must dispose its Gare before the next one opens.
            moEcoute = new TcpListener(Ip, 5959);
            moEcoute.Start();
            // Accept loop on a background thread, giving each connection its own reader thread.
            // Stopping the listener makes AcceptSocket throw SocketException, which ends the loop.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Socket oSocket = moEcoute.AcceptSocket();
                        // Kept so Dispose can close every accepted socket, which ends that
                        // socket's reader.
                        moSockets.Add(oSocket);
                        new Thread(() => Servir(oSocket)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
        }

        private void Servir(Socket oSocket)
        {
            byte[] abBuffer = new byte[131072];
            try
            {
                while (oSocket.Receive(abBuffer) > 0)
                {
                    string sMessage;
                    // The stream spans the whole 131072-byte buffer; the formatter reads one
                    // object from its start and leaves the rest. The SyncMessage binder limits
                    // which types may be created.
                    using (MemoryStream oStream = new MemoryStream(abBuffer))
                        sMessage = ((SyncMessage)new BinaryFormatter { Binder = new SyncMessage() }.Deserialize(oStream)).Message;
                    Recus.Enqueue(sMessage);
                    // Any message starting with PING gets PONG; every other message gets OK.
                    byte[] abReponse = new SyncMessage(sMessage.StartsWith("PING") ? "PONG" : "OK", false, false).BinarySerialize();
                    // The first 10 bytes go out, then after a 50 ms pause the rest, e.g. 10 then
                    // 290 for a 300-byte answer, so the server must join two reads into one reply.
                    oSocket.Send(abReponse, 10, SocketFlags.None);
                    Thread.Sleep(50);
                    oSocket.Send(abReponse, 10, abReponse.Length - 10, SocketFlags.None);
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Send a message to the server from the Gare's address; the server's answer
        /// </summary>
        public string Envoyer(int iPort, SyncMessage oMessage)
        {
            using (Socket oSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                oSocket.Bind(new IPEndPoint(Ip, 0));
                oSocket.Connect(IPAddress.Loopback, iPort);
                return new SocketHelper().SendMessageAndRetrieveResponse(oMessage, oSocket).Message;
            }
        }

        /// <summary>
        /// Ping the server as a Montparnasse and wait for its GetClients
        /// </summary>
        public void Annoncer(Banc oBanc)
        {
            // The server answers the Montparnasse ping with PONG and then asks for its clients
            // with GetClients. Waiting for that order shows the server has taken the Gare in.
            Assert.Equal("PONG", Envoyer(oBanc.Port, new SyncMessage("PING|" + Guid, false, false)));
            Attend("GetClients");
        }

        public string Attend(string sTexte, int iNombre = 1)
        {
            // Counts the matches, so a test can wait for a repeat, e.g. iNombre 2 for a second
            // NOT_FOUND; it returns the latest match.
            Assert.True(Banc.Attendre(() => Recus.Count(m => m.Contains(sTexte)) >= iNombre), "Gare did not receive : " + sTexte);
            return Recus.Last(m => m.Contains(sTexte));
        }

        public void Dispose()
        {
            // Stopping the listener ends the accept thread and frees port 5959. Closing each
            // accepted socket ends its reader through an exception that Servir catches.
            moEcoute.Stop();
            foreach (Socket oSocket in moSockets)
                oSocket.Close();
        }

        /// <summary>
        /// HTTP answer of a machine's :5555/SERVEUR, by a listener of the test's own
        /// </summary>
        public static TcpListener ServeurHttp(string sIp, string sCorps)
        {
            // Fixed port 5555 on the given address. The listener must be stopped by the caller
            // before another test can bind it again.
            TcpListener oEcoute = new TcpListener(IPAddress.Parse(sIp), 5555);
            oEcoute.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                        using (Socket oSocket = oEcoute.AcceptSocket())
                        {
                            // Reads and discards up to 4096 bytes of the request; every request
                            // gets the same answer.
                            oSocket.Receive(new byte[4096]);
                            // Content-Length is sCorps.Length, e.g. 8 plus the guid length for
                            // SERVEUR:guid. That matches the byte count only while the body is
                            // ASCII.
                            oSocket.Send(Encoding.ASCII.GetBytes(String.Format("HTTP/1.0 200 OK\r\nContent-Length: {0}\r\n\r\n{1}", sCorps.Length, sCorps)));
                            // Shuts both directions before the using block closes the socket, so
                            // the reader sees the end of the reply.
                            oSocket.Shutdown(SocketShutdown.Both);
                        }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
            return oEcoute;
        }
    }
}
