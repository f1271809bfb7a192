namespace SynSync.Server
{
    /// <summary>
    /// Database used by the server : SQLite by default
    /// </summary>
    public enum SQLMode
    {
        SQLite,
        SQLServerLive,
        SQLServerTest
    }

    /// <summary>
    /// The server received the NewMessages command
    /// </summary>
    public delegate void NewMessages();
}
