/*
 * Plays cloud-flight sounds for every player within 80 m of the local player. Each Tick keeps
 * per-player state keyed by instance ID and plays the takeoff or landing sound once when a
 * player's cloud-pose flag changes. It also drives a wind loop at the player's position, with
 * volume and pitch taken from smoothed speed and from a crouch flag read out of the player's ZDO.
 * A player not scanned for more than 2 s has its loop killed and its entry dropped. Without a
 * local player, every loop is killed and all state is cleared.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>0.40.937: odgłosy rzutu chmurowego. Sygnałem „leci" jest RuneOfRaidho.RaidhoCloudFlight.IsCloudPose;
    /// skanujemy graczy w promieniu 80 m i trzymamy pętlę wiatru na pozycji każdego lecącego gracza
    /// (głośność i wysokość zależne od prędkości i kucania), a start/lądowanie grają jednorazowo na zmianie stanu.</summary>
    internal static class MagiaCloudSound937
    {
        /// <summary>
        /// Takeoff and Land play once per state change; Wind backs each tracked player's loop.
        /// </summary>
        internal static readonly MagiaSfx937.Snd Takeoff = MagiaSfx937.Def(2,
            "chmura_start", 0.9f, 35f,
            "sfx_dragon_flap", "sfx_hatchling_flap", "sfx_fallenvalkyrie_wingflap", "sfx_dodge");
        internal static readonly MagiaSfx937.Snd Wind = MagiaSfx937.Def(2,
            "chmura_wiatr", 0.55f, 30f,
            "sfx_frozenking_fly_loop", "sfx_malicious_ice_loop", "sfx_stafffrostorbs_shield_loop");
        internal static readonly MagiaSfx937.Snd Land = MagiaSfx937.Def(2,
            "chmura_ladowanie", 0.9f, 30f,
            "sfx_dodge", "sfx_blob_land", "sfx_landh");

        /// <summary>
        /// Flying is the previous cloud-pose flag, Last the previous position used for speed, Speed
        /// a smoothed value capped at 60, and Seen the last Tick time the player was within range.
        /// </summary>
        private sealed class S
        {
            public bool Flying;
            public Vector3 Last;
            public float Speed;
            public MagiaSfx937.Loop Loop;
            public float Seen;
        }
        /// <summary>
        /// Computed on the first Tick that has a local player; zero means not computed yet.
        /// </summary>
        private static int s_crouchKey; // ZSyncAnimation — ZDO wszystkich klientów
        private static readonly Dictionary<int, S> s_p = new Dictionary<int, S>();
        /// <summary>
        /// Keys to drop are buffered here because removing from s_p while enumerating it would
        /// throw.
        /// </summary>
        private static readonly List<int> s_gone = new List<int>();

        internal static int Starts, Lands; // diagnostyka

        internal static void Tick()
        {
            try
            {
                Player me = Player.m_localPlayer;
                if (me == null)
                {
                    // Leaving no loop running once the local player is gone.
                    if (s_p.Count > 0) { foreach (KeyValuePair<int, S> x in s_p) x.Value.Loop.Kill(); s_p.Clear(); }
                    return;
                }
                if (s_crouchKey == 0) s_crouchKey = 438569 + ZSyncAnimation.GetHash("crouching");
                // Floored at 0.001 so the speed division below never divides by zero on a
                // zero-delta frame.
                float dt = Mathf.Max(0.001f, Time.deltaTime);
                float now = Time.time;
                foreach (Player p in Player.GetAllPlayers())
                {
                    // Skipped players stop refreshing Seen, so the cleanup below drops them after
                    // 2 s.
                    if (p == null || Vector3.Distance(p.transform.position, me.transform.position) > 80f) continue;
                    int id = p.GetInstanceID();
                    S s;
                    if (!s_p.TryGetValue(id, out s))
                    {
                        // Last starts at the current position, so the first speed sample is zero
                        // rather than a jump from the origin.
                        s = new S { Last = p.transform.position, Loop = new MagiaSfx937.Loop(Wind) };
                        s_p[id] = s;
                    }
                    bool fly = RuneOfRaidho.RaidhoCloudFlight.IsCloudPose(p);
                    Vector3 now3 = p.transform.position;
                    float spd = (now3 - s.Last).magnitude / dt;
                    s.Last = now3;
                    // Spikes are capped at 60 and blended in with factor dt*4, e.g. dt 0.02 moves
                    // Speed 8% toward the new sample.
                    s.Speed = Mathf.Lerp(s.Speed, Mathf.Min(spd, 60f), Mathf.Clamp01(dt * 4f));
                    s.Seen = now;
                    // A player first seen already flying plays Takeoff, because Flying starts
                    // false.
                    if (fly && !s.Flying) { MagiaSfx937.PlayLocal(Takeoff, now3, 1f, 1f); Starts++; }
                    else if (!fly && s.Flying) { MagiaSfx937.PlayLocal(Land, now3, 1f, 1f); Lands++; }
                    s.Flying = fly;
                    bool shift = false;
                    // Read from the player's ZDO, so it also works for remote players; any failure
                    // leaves shift false.
                    try { ZNetView nv = p.GetComponent<ZNetView>(); ZDO zd = nv != null && nv.IsValid() ? nv.GetZDO() : null; shift = zd != null && zd.GetInt(s_crouchKey, 0) == 1; }
                    catch (Exception e) { MagiaLog.Site("Chmura937.Shift", e); }
                    // Example: Speed 12.5 gives sp01 0.5, volume 0.55 and pitch 1.025; crouching
                    // adds 0.25 and 0.2. When not flying, volume is 0.
                    float sp01 = Mathf.Clamp01(s.Speed / 25f);
                    float vol = fly ? 0.25f + 0.6f * sp01 + (shift ? 0.25f : 0f) : 0f;
                    float prit = 0.75f + 0.55f * sp01 + (shift ? 0.2f : 0f);
                    // Loop sits 1 m above the player.
                    s.Loop.Set(fly, now3 + Vector3.up, vol, prit);
                }
                s_gone.Clear();
                foreach (KeyValuePair<int, S> kv in s_p) if (now - kv.Value.Seen > 2f) { kv.Value.Loop.Kill(); s_gone.Add(kv.Key); }
                foreach (int k in s_gone) s_p.Remove(k);
            }
            catch (Exception e) { MagiaLog.Site("Chmura937.Tick", e); }
        }
    }
}
