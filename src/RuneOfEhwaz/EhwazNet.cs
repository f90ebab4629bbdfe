/*
 * Stores a creature's bond in its ZDO so every peer agrees on it, and ends bonds whose owner is
 * gone. Write and WriteOriginalMax save the owner's player id, the faction to restore and the max
 * health from before the bond. Tick reads these back for each loaded creature about once a second.
 * A nonzero id forces the Players faction on every peer. Orphan runs only on the peer that owns
 * the ZDO: it restores faction, tameness and health and zeroes the id, after which other peers put
 * the faction back themselves.
 */
using System.Collections.Generic;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfEhwaz
{
    internal static class EhwazNet
    {
        /// <summary>
        /// An id of 0 means no bond. The faction key reads -1 when unset, and any value of 0 or
        /// above is a faction waiting to be restored.
        /// </summary>
        internal const string ZPid = "mr_ehwaz_pid";
        internal const string ZFaction = "mr_ehwaz_fac";

        /// <summary>
        /// Seconds the server waits, after first finding a bond's owner absent, before orphaning
        /// the creature.
        /// </summary>
        private const float Grace = 30f;
        /// <summary>
        /// Server-side times at which each owner was first seen missing, keyed by the creature's
        /// ZDO id; any sighting of the owner removes the entry.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> s_missing =
            new Dictionary<ZDOID, float>();
        private static float s_at;

        /// <summary>
        /// own is the faction to restore when the bond ends, not the bonded faction.
        /// </summary>
        internal static void Write(Character ch, long pid, Character.Faction own)
        {
            ZDO z = Zdo(ch);
            if (z == null) return;
            z.Set(ZPid, pid);
            z.Set(ZFaction, (int)own);
        }

        internal const string ZMax = "mr_ehwaz_max";

        internal static void WriteOriginalMax(Character ch, float max)
        {
            ZDO z = Zdo(ch);
            if (z != null) z.Set(ZMax, max);
        }

        internal static int Orphans;

        /// <summary>
        /// Each restore step has its own try block, so a failure in one still lets the later steps
        /// and the ZDO writes run.
        /// </summary>
        private static void Orphan(Character ch, ZDO z, int fac)
        {
            z.Set(ZPid, 0L);
            // With no stored faction, the faction of the prefab's Character is copied if one is
            // found; otherwise ForestMonsters is used.
            Character.Faction back = (Character.Faction)(fac >= 0 ? fac : (int)Character.Faction.ForestMonsters);
            if (fac < 0)
            {
                try
                {
                    var pre = ZNetScene.instance?.GetPrefab(z.GetPrefab());
                    Character origin = pre != null ? pre.GetComponent<Character>() : null;
                    if (origin != null) back = origin.m_faction;
                }
                catch (System.Exception x) { MagiaRuniczna.MagiaLog.Site("EhwazNet.Orphan#1", x); }
            }
            try { ch.m_faction = back; }
            catch (System.Exception x) { MagiaRuniczna.MagiaLog.Site("EhwazNet.Orphan#2", x); }
            try { ch.SetTamed(false); }
            catch (System.Exception x) { MagiaRuniczna.MagiaLog.Site("EhwazNet.Orphan#3", x); }
            try
            {
                // Keeps the creature's health fraction: 150 of 300 is 0.5, so an original max of
                // 200 gives 100 health. A stored max of 1 or less counts as none, and the private
                // SetupMaxHealth is then called through reflection instead.
                float orig = z.GetFloat(ZMax, 0f);
                if (orig > 1f)
                {
                    float frac = Mathf.Clamp01(ch.GetHealth() / Mathf.Max(1f, ch.GetMaxHealth()));
                    ch.SetMaxHealth(orig);
                    ch.SetHealth(Mathf.Max(1f, orig * frac));
                }
                else
                    AccessTools.Method(typeof(Character), "SetupMaxHealth")?.Invoke(ch, null);
            }
            catch (System.Exception x) { MagiaRuniczna.MagiaLog.Site("EhwazNet.Orphan#4", x); }
            // Zeroing the stored max stops a later Orphan from reusing it.
            z.Set(ZFaction, (int)back);
            z.Set(ZMax, 0f);
            Orphans++;
            RuneOfEhwazPlugin.Log?.LogInfo(
                "Ehwaz: osierocona więź zdjęta z " + ch.m_name + " (wraca do frakcji " + back + ")");
        }

        /// <summary>
        /// Only the owner writes here. The faction key is kept, so peers that still show the
        /// creature as Players can restore its faction in Tick.
        /// </summary>
        internal static void Clear(Character ch)
        {
            ZDO z = Zdo(ch);
            if (z == null) return;
            ZNetView nv = ch.GetComponent<ZNetView>();
            if (nv != null && nv.IsOwner()) z.Set(ZPid, 0L);
        }

        private static ZDO Zdo(Character ch)
        {
            ZNetView nv = ch ? ch.GetComponent<ZNetView>() : null;
            return (nv != null && nv.IsValid()) ? nv.GetZDO() : null;
        }

        internal static void Tick()
        {
            if (Time.time < s_at) return;
            s_at = Time.time + 1f;
            Player lp = Player.m_localPlayer;
            // With no local player, me is 0, and that never equals a bonded id because zero ids
            // are handled earlier.
            long me = lp ? lp.GetPlayerID() : 0L;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead()) continue;
                ZNetView nv = c.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                ZDO z = nv.GetZDO();
                if (z == null) continue;
                long pid = z.GetLong(ZPid, 0L);
                int fac = z.GetInt(ZFaction, -1);
                // A peer that still shows Players and has no local bond component puts back the
                // stored faction. Only the owner then resets the key to -1.
                if (pid == 0L)
                {
                    if (fac >= 0 && c.GetComponent<EhwazBond>() == null && c.m_faction == Character.Faction.Players)
                    {
                        try { c.m_faction = (Character.Faction)fac; }
                        catch (System.Exception x) { MagiaRuniczna.MagiaLog.Site("RuneOfEhwaz/EhwazNet.Tick#1", x); }
                        if (nv.IsOwner()) z.Set(ZFaction, -1);
                    }
                    continue;
                }

                if (c.m_faction != Character.Faction.Players)
                {
                    try { c.m_faction = Character.Faction.Players; }
                    catch (System.Exception x) { MagiaRuniczna.MagiaLog.Site("RuneOfEhwaz/EhwazNet.Tick#2", x); }
                }

                // This peer's player owns the bond, so the creature is claimed. If no bond
                // component exists here, the bond is orphaned at once, but only if ownership was
                // granted.
                if (pid == me)
                {
                    if (c.GetComponent<EhwazBond>() == null)
                    {
                        if (!nv.IsOwner()) { try { nv.ClaimOwnership(); } catch (System.Exception x) { MagiaRuniczna.MagiaLog.Site("RuneOfEhwaz/EhwazNet.Tick#3", x); } }
                        if (nv.IsOwner()) Orphan(c, z, fac);
                    }
                    else
                    {
                        if (!nv.IsOwner()) { try { nv.ClaimOwnership(); } catch (System.Exception x) { MagiaRuniczna.MagiaLog.Site("RuneOfEhwaz/EhwazNet.Tick#4", x); } }
                        s_missing.Remove(z.m_uid);
                    }
                    continue;
                }

                if (ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    s_missing.Remove(z.m_uid);
                    continue;
                }
                bool found = false;
                foreach (Player pl in Player.GetAllPlayers())
                    if (pl != null && pl.GetPlayerID() == pid) { found = true; break; }
                // Any listed player whose character ZDO is not loaded here counts as found, so
                // absence is concluded only when every listed character can be checked.
                if (!found && ZDOMan.instance != null)
                    foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                    {
                        if (info.m_characterID == ZDOID.None) continue;
                        ZDO pz = ZDOMan.instance.GetZDO(info.m_characterID);
                        if (pz != null && pz.GetLong(ZDOVars.s_playerID, 0L) == pid) { found = true; break; }
                        if (pz == null) found = true;
                    }
                if (found) { s_missing.Remove(z.m_uid); continue; }

                // The first miss only records the time: an owner gone at 100 s is orphaned on the
                // first pass at or after 130 s. If ownership cannot be claimed, the entry stays
                // and the attempt repeats on the next pass.
                if (!s_missing.TryGetValue(z.m_uid, out float t0)) { s_missing[z.m_uid] = Time.time; continue; }
                if (Time.time - t0 < Grace) continue;
                if (!nv.IsOwner())
                {
                    try { nv.ClaimOwnership(); }
                    catch (System.Exception x) { MagiaLog.Site("EhwazNet.OrphanOwnership500", x); }
                    if (!nv.IsOwner()) continue;
                }
                s_missing.Remove(z.m_uid);
                Orphan(c, z, fac);
            }
        }
    }
}
