namespace MosswartMassacre
{
    /// <summary>
    /// Holds VTank's interface object while the plug-in runs: Enable takes it at Startup,
    /// Disable lets it go at Shutdown.
    /// </summary>
    public static class vTank
    {
        public static uTank2.VTank Instance { get; private set; }

        public static void Enable()
        {
            Instance = uTank2.VTank.Current;
        }

        public static void Disable()
        {
            Instance = null;
        }
    }
}
