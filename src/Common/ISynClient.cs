using System;
using SynTools;

namespace SynSync.Common
{
    /// <summary>
    /// Disposable client: in Client, Dispose sends a disconnect word and stops the listener and
    /// timers.
    /// </summary>
    public interface ISynClient : IDisposable
    {
        /// <summary>
        /// Send message to server
        /// </summary>
        /// <param name="ch_V_Message">Message</param>
        /// <param name="bo_V_ForPing">If true, the message is a ping and a PONG response is expected.</param>
        /// <param name="bZip">true to compress message</param>
        string Send(string ch_V_Message, bool bo_V_ForPing = false, bool bZip = false, bool bThrowException = false);
        
        /// <summary>
        /// Ping server.
        /// </summary>
        string Connect();
        /// <summary>
        /// Returns the raw result of the command send.
        /// </summary>
        string GetNbMessagesFromServer();
    }
}
