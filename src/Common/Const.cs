namespace SynSync
{
    /// <summary>
    /// Protocol words shared by the server, the clients and the Montparnasses
    /// </summary>
    public static class Const
    {
        public const string CONST_DEFAULT_ASKALIVEMESSAGE = "PING";
        public const string CONST_DEFAULT_RESPONSEALIVEMESSAGE = "PONG";
        public const string CONST_DEFAULT_CLIENT_PING = "PING__CLIENT__";
        public const string CONST_DECONNECT_WORD = "OFF";
        public const string CONST_FOUND_RECEIVER = "FOUND";
        public const string CONST_NOTFOUND_RECEIVER = "NOT_FOUND";
        /// <summary>
        /// End of every XML order (its root element is SyncCom)
        /// </summary>
        public const string CONST_END_OF_SEND = "</SyncCom>";
        public const string CONST_CURRENT_VERSION = "0.1";
        public const string CONST_KEY_CRYPTE = "SynSync.Cle.Messages";
        public const string CONST_VECTOR_CRYPTE = "SynSync.Vecteur";
    }
}
