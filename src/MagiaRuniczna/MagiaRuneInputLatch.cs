using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Rune input latch: once input has been blocked, the mouse buttons stay
    /// ignored until both are released, so a button held through a menu or
    /// another blocking state is not taken as a fresh press.
    /// </summary>
    internal sealed class MagiaRuneInputLatch
    {
        /// <summary>
        /// This latch is set whenever the gate is seen closed and cleared only on a call where the
        /// gate is open and both buttons are up. It is per instance, so every input path that keeps
        /// its own latch releases on its own.
        /// </summary>
        private bool _blocked;

        /// <summary>
        /// The shared gate applied before consuming a button.
        /// </summary>
        internal static bool CanAct(Player player)
        {
            // Every panel flag and TakesInput must be false or true as shown for input to pass.
            // Any panel that should freeze rune input has to be added to this chain, otherwise
            // clicks made while it is open reach the rune.
            return player != null && !player.IsDead() && !player.InCutscene()
                && !player.IsTeleporting()
                && !GrimuarUI.IsOpen && !MagiaPillarPanel.IsOpen
                && !MagiaPortalPanel.IsOpen && !MagiaMyCirclesPanel.IsOpen
                && !MagiaRuneStationPanel.IsOpen && !MagiaAltarPanel.IsOpen
                && !MagiaEnchantPanel.IsOpen
                && !MagiaOdynPanel.IsOpen
                && MagiaCasterKit.TakesInput(player);
        }

        /// <returns>True while the player's mouse buttons may be read.</returns>
        internal bool Allow(Player player)
        {
            // Both buttons are sampled on every call, even while the gate is closed. The latch
            // therefore sees their state on the same call in which the gate reopens, and Step
            // decides the release from that sample.
            return Step(CanAct(player), Input.GetMouseButton(0), Input.GetMouseButton(1));
        }

        /// <summary>
        /// The latch alone, unity-free and therefore directly testable: a closed gate
        /// blocks, and once blocked, input stays refused until the gate is open and
        /// both buttons are up.
        /// </summary>
        internal bool Step(bool allowed, bool left, bool right)
        {
            // When the gate is closed, the latch is set even if no button is down. Closing a menu
            // with both buttons already released clears it on the next allowed call.
            if (!allowed)
            {
                _blocked = true;
                return false;
            }
            if (!_blocked) return true;
            // A button still held from before the block keeps the latch set. The release needs a
            // call with both up: left down, right up returns false and stays blocked, and only a
            // later call with both up returns true.
            if (left || right) return false;
            _blocked = false;
            return true;
        }
    }
}
