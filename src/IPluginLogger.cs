namespace MosswartMassacre
{
    /// <summary>
    /// Where the trackers and the WebSocket client write their messages; PluginCore writes them
    /// to chat.
    /// </summary>
    public interface IPluginLogger
    {
        void Log(string message);
    }
}
