// The game's stand-in: StringExtensionMethods (GetStableHashCode, a deterministic 32-bit string hash:
// FNV-1a) and ZDOVars (the hashes of the ZDO value names the callers use).
using System.Collections.Generic;

public static class StringExtensionMethods
{
    /// <summary>
    /// The numbers differ from the game's GetStableHashCode, which mixes two hashes over
    /// alternating characters. So hashes here, including those in ZDOVars, won't match the game's.
    /// A null string hashes as empty here, where the game's throws.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261u;
            if (str != null) foreach (char c in str) { h ^= c; h *= 16777619u; }
            return (int)h;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_ammo = "ammo".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_product = "product".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_accTime = "accTime".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_scaleScalarHash = "scaleScalar".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
}
