namespace MosswartMassacre
{
    /// <summary>
    /// Reads and steers VTank: its current meta state and the next waypoint of its route.
    /// </summary>
    public static class VtankControl
    {
        /// <summary>The meta state VTank is in, or "Unknown" when VTank is not there.</summary>
        public static string VtGetMetaState()
        {
            return vTank.Instance?.MetaState ?? "Unknown";
        }

        /// <summary>Moves VTank's route on one point: 1.0 on success, 0.0 when it could not.</summary>
        public static double VtAdvanceWaypoint()
        {
            return vTank.Instance != null && vTank.Instance.AdvanceWaypoint() ? 1.0 : 0.0;
        }
    }
}
