using System.Windows.Forms;

namespace MosswartMassacre
{
    /// <summary>
    /// Runs a chat command after a delay. The Forms timer is made on the game thread and ticks
    /// there, so the command is dispatched on the game thread.
    /// </summary>
    internal static class DelayedCommandManager
    {
        internal static void AddDelayedCommand(string command, int delayMs)
        {
            var timer = new Timer { Interval = delayMs };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                timer.Dispose();
                PluginCore.DispatchChatToBoxWithPluginIntercept(command);
            };
            timer.Start();
        }
    }
}
