namespace SynSync.Common
{
    /// <summary>
    /// Form of SyncMessage.MessageBytes : encrypted text, or encrypted text compressed
    /// </summary>
    public enum MessageType
    {
        Litteral,
        Binary
    }
}
