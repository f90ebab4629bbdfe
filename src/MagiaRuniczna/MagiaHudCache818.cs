/*
 * Decides whether the HUD cache must be rescanned, based on owner, emptiness, child-count and
 * frame inputs.
 */
namespace MagiaRuniczna
{
    /// <summary>
    /// Reguły odświeżania pamięci podręcznej HUD-u.
    /// </summary>
    internal static class MagiaHudCache818
    {
        internal const int StatusRescanFrames = 30;

        internal static bool NeedRescan_OLD(bool ownerChanged, bool empty, bool childCountChanged, int frame, int lastFrame, int every)
        {
            return ownerChanged || empty || frame != lastFrame;
        }

        internal static bool NeedRescan(bool ownerChanged, bool empty, bool childCountChanged, int frame, int lastFrame, int every)
        {
            // With lastFrame 10 and every 30, frame 39 keeps the cache and frame 40 rescans; a
            // frame below lastFrame also forces a rescan.
            return ownerChanged || empty || childCountChanged || frame - lastFrame >= every || frame < lastFrame;
        }
    }
}
