using System;
using System.Windows.Forms;
using SynTools;

namespace SynSync.Server
{
    /// <summary>
    /// Main form of the synchronisation server : starts the server when loaded, stops it when closed
    /// </summary>
    public class FormulairePrincipal : Form
    {
        private readonly Server moServer;

        public FormulairePrincipal()
        {
            this.Text = "SynSync";
            moServer = new Server(new SynConfig().Identifiant);
            // Subscribed before the server starts on Load.
            moServer.OnNewMessages += () => moServer.SendMessageToAllLocalApplications("NewMessages");
            this.Load += (sender, e) => moServer.StartServer();
            // Stops the server when the form closes.
            this.FormClosed += (sender, e) => moServer.StopServer();
        }

        /// <summary>
        /// Windows Forms requires a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new FormulairePrincipal());
        }
    }
}
