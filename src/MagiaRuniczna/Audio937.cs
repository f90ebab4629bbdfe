/*
 * Plays the mod's positional sound effects in three groups (Norn table, Bifrost, Raidho cloud),
 * each scaled by its own local config volume. A sound is a named definition with prefab
 * candidates. On first use it is resolved once, through ZNetScene, into clips and a mixer group,
 * and the result is cached by name. One-shot sounds spawn a temporary AudioSource or go to every
 * client by RPC. Looping sounds fade toward a target volume each frame. MagiaNornSound drives two
 * loops per table from its state, and MagiaBifrostSound937 polls Bifrost targets and pedestals to
 * fire open, hum, close, essence and heart sounds.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Audio;

namespace MagiaRuniczna
{
    // ==========================================
    // 0.40.937 — DŹWIĘKI.
    //
    // Każdy dźwięk ma listę kandydatów (prefaby z ZSFX/AudioSource). Pierwszy
    // istniejący daje klipy i miks. Gdy żaden nie istnieje, działa zapas 942:
    // najpierw komponenty zapasowe, potem klip dobrany po wskazówkach nazwy.
    // Pętle (Loop) narastają i opadają płynnie.
    // ==========================================
    internal static class MagiaSfx937
    {
        /// <summary>
        /// Group ids stored in Snd.Group and mapped to a volume entry by GroupVol.
        /// </summary>
        internal const int GNorn = 0, GBifrost = 1, GCloud = 2;

        // Klient — ustawienia tylko lokalne.
        internal static ConfigEntry<float> VolNorn, VolBifrost, VolCloud;
        /// <summary>
        /// Config keys; they must stay unchanged, because renaming one resets that player's saved
        /// volume.
        /// </summary>
        internal const string KVolNorn = "GlosnoscStolNornV1";
        internal const string KVolBifrost = "GlosnoscBifrostV1";
        internal const string KVolCloud = "GlosnoscChmuraRaidhoV1";
        const string Sec = "15 - Dźwięki 0.40.937 (lokalne)";

        /// <summary>
        /// Creates the three volume entries under one section, each limited to 0 to 2.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // The VolNorn check makes repeated calls harmless, so only the first non-null
            // ConfigFile is used.
            if (cfg == null || VolNorn != null) return;
            var r = new AcceptableValueRange<float>(0f, 2f);
            VolNorn = cfg.Bind(Sec, KVolNorn, 0.8f, new ConfigDescription("0.40.937: głośność dźwięków Stołu Norn (0 = cisza, 1 = jak w grze). Tylko u ciebie.", r));
            VolBifrost = cfg.Bind(Sec, KVolBifrost, 0.8f, new ConfigDescription("0.40.937: głośność nowych dźwięków Bifrostu: otwarcie, szum otwartego przejścia, zamknięcie, esencja, serce. Tylko u ciebie.", r));
            VolCloud = cfg.Bind(Sec, KVolCloud, 0.7f, new ConfigDescription("0.40.937: głośność dźwięków chmury Raidho: start, wiatr w locie (głośniej i wyżej z prędkością i Shiftem), lądowanie. Tylko u ciebie.", r));
        }

        /// <summary>
        /// Returns the clamped volume for a group. Any id other than GNorn or GBifrost falls
        /// through to the cloud entry.
        /// </summary>
        internal static float GroupVol(int g)
        {
            ConfigEntry<float> c = g == GBifrost ? VolBifrost : (g == GNorn ? VolNorn : VolCloud);
            // Before Bind has run the entry is null and 0.8 is used, which matches the configured
            // default for two of the groups.
            return c == null ? 0.8f : Mathf.Clamp(c.Value, 0f, 2f);
        }

        // -------- DEFINICJE --------

        /// <summary>
        /// Dźwięk: kandydaci (klipów) i zapas 942. Najpierw kandydaci — gotowe,
        /// „naturalne" źródło; zapas tylko gdy nikt z listy nie istnieje.
        /// </summary>
        internal sealed class Snd
        {
            /// <summary>
            /// One of the GNorn, GBifrost or GCloud ids, picked up by GroupVol.
            /// </summary>
            public int Group;
            /// <summary>
            /// Key for s_byName, the resolve cache and the RPC payload, so it must be the same on
            /// every client.
            /// </summary>
            public string Name;
            /// <summary>
            /// Prefab names tried in order by Resolve; the first with a usable clip wins.
            /// </summary>
            public string[] Cand;     // w kolejności
            /// <summary>
            /// Null unless set by Fallback942; prefabs searched only when no candidate resolves.
            /// </summary>
            public string[] Pieces;   // FALLBACK 942: KOMPONENT (prefab po nazwie)
            /// <summary>
            /// Null unless set by Fallback942; name hints passed to MagiaSfx942Rules.PickClip as
            /// the last resort.
            /// </summary>
            public string[] ClipHints;//   + wskazówki nazwy KLIPU (Resources.FindObjectsOfTypeAll<AudioClip>())
            /// <summary>
            /// Per-sound multiplier on top of the group volume.
            /// </summary>
            public float Vol = 1f;
            /// <summary>
            /// Distance cutoff for playing and the AudioSource maxDistance, in metres.
            /// </summary>
            public float Range = 45f;
            /// <summary>
            /// Multiplier applied to the caller's pitch; nothing shown changes it from 1.
            /// </summary>
            public float Pitch = 1f;
        }

        /// <summary>0.40.942 — zapasowe KOMPONENTY i szukanie klipu.</summary>
        internal static Snd Fallback942(this Snd s, string[] pieces, string[] hints)
        {
            // Returns the same instance, so it can wrap Def directly inside a static field
            // initializer.
            if (s != null) { s.Pieces = pieces; s.ClipHints = hints; }
            return s;
        }

        /// <summary>
        /// Name lookup used by the RPC handler. Entries appear only when the class holding the
        /// definitions has run its static initializers.
        /// </summary>
        internal static readonly Dictionary<string, Snd> s_byName = new Dictionary<string, Snd>();
        internal static Snd Def(int g, string name, float vol, float range, params string[] cand)
        {
            // A later Def with the same name replaces the earlier entry in s_byName.
            Snd s = new Snd { Group = g, Name = name, Cand = cand, Vol = vol, Range = range };
            s_byName[name] = s; return s;
        }

        /// <summary>Rozwiązany dźwięk: klip(y) + miks + „czyj".</summary>
        sealed class Res { public AudioClip[] Clips; public AudioMixerGroup Mixer; public string From; }
        /// <summary>
        /// Resolve cache by sound name. It is never cleared, so a sound stays resolved, or
        /// unresolved, for the whole process.
        /// </summary>
        static readonly Dictionary<string, Res> s_res = new Dictionary<string, Res>();

        /// <summary>
        /// Rozwiązuje dźwięk: pierwszy kandydat-klip, a gdy żaden — zapas 942.
        /// Bez ZNetScene (za wcześnie) wynik jest pusty i NIE JEST zapamiętywany.
        /// </summary>
        static Res Resolve(Snd s)
        {
            // Returns null for a null sound, and also when called too early; callers treat null
            // and a Res without clips the same way.
            if (s == null) return null;
            Res got;
            // A cached empty Res also returns here, so failed sounds are not searched again.
            if (s_res.TryGetValue(s.Name, out got)) return got;
            // Nothing is cached in this case, so a later call retries once the scene exists.
            if (ZNetScene.instance == null) return null;    // za wcześnie

            Res r = new Res();
            foreach (string c in s.Cand)
            {
                // A candidate missing from this game build is skipped silently.
                GameObject p = ZNetScene.instance.GetPrefab(c);
                if (p == null) continue;
                // ZSFX zna już realne klipy — bierzemy klipy, a głośność i tak swoją.
                ZSFX z = p.GetComponentInChildren<ZSFX>(true);
                // The AudioSource is needed even when ZSFX supplies the clips, because the mixer
                // group is taken from it.
                AudioSource a = p.GetComponentInChildren<AudioSource>(true);
                // ZSFX's clip array wins over the single AudioSource clip; a candidate with
                // neither is skipped.
                AudioClip[] cl = (z != null && z.m_audioClips != null && z.m_audioClips.Length > 0)
                    ? z.m_audioClips : (a != null && a.clip != null ? new[] { a.clip } : null);
                if (cl == null) continue;

                r.Clips = cl;
                // 0.40.940: miks ZE ŹRÓDŁA.
                r.Mixer = a != null ? a.outputAudioMixerGroup : null;
                r.From = c;
                break;
            }
            // From stays null only when no candidate produced clips.
            if (r.From == null) ResolveFallback942(s, r);
            // Cached even when Clips is still null, which stops the prefab search and log line
            // from repeating every frame.
            s_res[s.Name] = r;     // zapamiętany także wynik pusty
            MagiaRunicznaPlugin.Log?.LogInfo("Dźwięki 937: " + s.Name + " → " + (r.From ?? "BRAK (" + string.Join("/", s.Cand) + ")"));
            return r;
        }

        /// <summary>0.40.942 — zapasowy szuk KOMPONENTU / klipu.</summary>
        static void ResolveFallback942(Snd s, Res r)
        {
            // Result fields are assigned only after a match, so an exception part-way leaves r
            // empty and the sound silent.
            try
            {
                // (1) najpierw KOMPONENTY — niosą klip razem z miksem.
                if (s.Pieces != null)
                {
                    // Prefabs are tried in order, and the first one owning any AudioSource with a
                    // clip ends the whole fallback.
                    foreach (string name in s.Pieces)
                    {
                        GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                        if (p == null) continue;
                        AudioSource hit = null;
                        // A looping source replaces a non-looping one, otherwise the first
                        // clip-bearing source is kept; with sources [plain, loop, loop] the first
                        // loop is chosen.
                        foreach (AudioSource a in p.GetComponentsInChildren<AudioSource>(true))
                        {
                            if (a == null || a.clip == null) continue;
                            // Pętla ma pierwszeństwo przed zwykłym źródłem.
                            if (hit == null || (a.loop && !hit.loop)) hit = a;
                        }
                        // If this prefab has no clip-bearing sources, the next prefab is tried.
                        if (hit == null) continue;
                        r.Clips = new[] { hit.clip };
                        r.Mixer = hit.outputAudioMixerGroup;
                        r.From = name + "/" + hit.clip.name + " (zapas 942)";
                        return;
                    }
                }

                // (2) potem KLIP wszędzie (nie nosi miksu).
                if (s.ClipHints == null || s.ClipHints.Length == 0) return;
                // Scans every AudioClip Unity has loaded. It is costly, but the outcome is cached
                // by Resolve.
                AudioClip[] all = UnityEngine.Resources.FindObjectsOfTypeAll<AudioClip>();
                string[] names = new string[all.Length];
                for (int i = 0; i < all.Length; i++) names[i] = all[i] != null ? all[i].name : null;
                // Null names mark null clips so indexes stay aligned with all; a negative result
                // means no clip matched.
                int ix = MagiaSfx942Rules.PickClip(names, s.ClipHints);
                // A clip found this way has no mixer, so it plays outside the game's mixer groups.
                if (ix >= 0)
                {
                    r.Clips = new[] { all[ix] };
                    r.Mixer = null;
                    r.From = "klip " + all[ix].name + " (zapas 942)";
                }
            }
            catch (Exception e) { MagiaLog.Site("Sfx942.Zapas", e); }
        }

        /// <summary>
        /// Builds a fully 3D source with linear falloff. minDistance is 12% of range but at least 2
        /// m: range 45 gives 5.4 m, range 10 gives 2 m.
        /// </summary>
        static AudioSource NewSource(GameObject host, Res r, float range)
        {
            AudioSource a = host.AddComponent<AudioSource>();
            a.outputAudioMixerGroup = r.Mixer;
            a.spatialBlend = 1f;
            a.rolloffMode = AudioRolloffMode.Linear;
            a.minDistance = Mathf.Max(2f, range * 0.12f);
            a.maxDistance = range;
            // Doppler is off so sources attached to moving targets do not shift pitch.
            a.dopplerLevel = 0f;
            a.playOnAwake = false;
            return a;
        }

        /// <summary>
        /// True on headless graphics or a dedicated server, where every play and loop update
        /// returns early.
        /// </summary>
        static bool Muted { get { return UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || (ZNet.instance != null && ZNet.instance.IsDedicated()); } }

        /// <summary>Zagrywka lokalna u tego, kto jest blisko (RPC odbiera każdy).</summary>
        internal static void PlayLocal(Snd s, Vector3 at, float volMul = 1f, float pitch = 1f)
        {
            try
            {
                // PlayLocal swallows and logs every exception so a sound error cannot break the
                // calling gameplay code.
                if (s == null || Muted) return;
                // Example: group 0.8, Vol 0.55, volMul 1 gives 0.44. Group values above 1 are
                // later capped by Clamp01.
                float vol = GroupVol(s.Group) * s.Vol * volMul;
                // Inaudible requests stop here before any resolve or allocation.
                if (vol <= 0.001f) return;
                Player lp = Player.m_localPlayer;
                // Listener farther than Range plus 5 m is skipped; with no local player the
                // distance check is bypassed.
                if (lp != null && Vector3.Distance(lp.transform.position, at) > s.Range + 5f) return;
                Res r = Resolve(s);
                if (r == null || r.Clips == null) return;
                // Random pick among the resolved clips; the integer Range upper bound is
                // exclusive, so every index is possible.
                AudioClip c = r.Clips[UnityEngine.Random.Range(0, r.Clips.Length)];
                if (c == null) return;
                GameObject go = new GameObject("MR_sfx937_" + s.Name) { transform = { position = at } };
                AudioSource a = NewSource(go, r, s.Range);
                // Source volume carries the mix, and PlayOneShot uses scale 1.
                a.volume = Mathf.Clamp01(vol);
                a.pitch = pitch * s.Pitch;
                a.PlayOneShot(c, 1f);
                // Lifetime is clip length divided by pitch plus 0.5 s, with pitch floored at 0.3:
                // a 2 s clip at pitch 0.5 lives 4.5 s.
                UnityEngine.Object.Destroy(go, c.length / Mathf.Max(0.3f, a.pitch) + 0.5f);
            }
            catch (Exception e) { MagiaLog.Site("Sfx937.Play", e); }
        }

        /// <summary>
        /// RPC name; it must match on sender and receivers.
        /// </summary>
        internal const string RpcPlay = "MR_Sfx937";

        /// <summary>Do WSZYSTKICH przez RPC; bez RPC — lokalnie.</summary>
        internal static void Broadcast(Snd s, Vector3 at)
        {
            // Only the name and position are sent, and receivers decide for themselves whether
            // they are close enough.
            if (s == null) return;
            // Without a routed RPC system, for example before connecting, the sound plays only
            // here.
            if (ZRoutedRpc.instance == null) { PlayLocal(s, at); return; }
            // Target 0 sends to everyone, per the method summary, including this client through
            // its own handler.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcPlay, s.Name, at);
        }

        /// <summary>
        /// Remembers which ZRoutedRpc instance already holds the handler, so each new session
        /// instance gets registered once.
        /// </summary>
        static ZRoutedRpc s_reg;
        internal static void EnsureRpc()
        {
            // Safe to call repeatedly, for example every frame; it does work only when the
            // instance has changed.
            if (ZRoutedRpc.instance == null || s_reg == ZRoutedRpc.instance) return;
            // The sender is ignored, and unknown names are dropped without error.
            ZRoutedRpc.instance.Register<string, Vector3>(RpcPlay, (long sender, string name, Vector3 at) =>
            {
                Snd s;
                if (name != null && s_byName.TryGetValue(name, out s)) PlayLocal(s, at);
            });
            s_reg = ZRoutedRpc.instance;
        }

        /// <summary>
        /// Dźwięk pętlowany: płynnie dochodzi do docelowej głośności i wysokości,
        /// przy wyciszeniu zatrzymuje się bez kliku.
        /// </summary>
        internal sealed class Loop
        {
            /// <summary>
            /// One lazily created GameObject and source per loop. _vol is the current faded level
            /// that Set moves toward its target.
            /// </summary>
            GameObject _go; AudioSource _src; readonly Snd _s; float _vol;
            /// <summary>
            /// The Snd is required; Set dereferences it on every call.
            /// </summary>
            internal Loop(Snd s) { _s = s; }

            /// <summary>
            /// Must be called every frame, because the fade step uses Time.deltaTime; calls that
            /// stop also stop the fade.
            /// </summary>
            internal void Set(bool on, Vector3 at, float vol01, float pitch)
            {
                try
                {
                    // While muted, _vol is left as it was.
                    if (Muted) return;
                    // vol01 is clamped, so a caller's value of 1.5 acts as 1.
                    float target = on ? GroupVol(_s.Group) * _s.Vol * Mathf.Clamp01(vol01) : 0f;
                    Player lp = Player.m_localPlayer;
                    // The cutoff is Range plus 10 m, wider than PlayLocal's plus 5 m, so leaving
                    // range fades the loop out rather than cutting it.
                    if (lp != null && Vector3.Distance(lp.transform.position, at) > _s.Range + 10f) target = 0f;
                    // Moves at 1.5 per second, so fading from 0 to 1 takes about 0.67 s, and to
                    // 0.5 about 0.33 s.
                    _vol = Mathf.MoveTowards(_vol, target, Time.deltaTime * 1.5f);   // ~0.7s narastania/opadania

                    // Near silence stops playback but keeps the GameObject, so restarting costs
                    // nothing; only Kill destroys it.
                    if (_vol <= 0.001f)
                    {
                        if (_src != null && _src.isPlaying) _src.Stop();
                        return;
                    }
                    // Creation is deferred until the loop first becomes audible.
                    if (_src == null)
                    {
                        Res r = Resolve(_s);
                        // An unresolved sound returns without creating anything, so later calls
                        // try again.
                        if (r == null || r.Clips == null || r.Clips[0] == null) return;
                        _go = new GameObject("MR_sfx937_petla_" + _s.Name);
                        _src = NewSource(_go, r, _s.Range);
                        // Always the first clip; loops do not pick randomly like PlayLocal.
                        _src.clip = r.Clips[0];
                        _src.loop = true;
                    }
                    _go.transform.position = at;
                    _src.volume = Mathf.Clamp01(_vol);
                    // Pitch is limited to 0.3 to 3.
                    _src.pitch = Mathf.Clamp(pitch * _s.Pitch, 0.3f, 3f);
                    if (!_src.isPlaying) _src.Play();
                }
                catch (Exception e) { MagiaLog.Site("Sfx937.Loop", e); }
            }

            /// <summary>
            /// Destroys the object immediately with no fade and resets the level, so the loop
            /// object can be reused from silence.
            /// </summary>
            internal void Kill()
            {
                if (_go != null) UnityEngine.Object.Destroy(_go);
                _go = null; _src = null; _vol = 0f;
            }
        }
    }

    // ==========================================
    // STÓŁ — wszystkie dźwięki mechanik w jednym miejscu, żeby dało się je
    // przestroić bez przechodzenia przez serce. Pierwszy kandydat to źródło
    // właściwe, kolejne to zamienniki.
    // ==========================================
    internal static class MagiaNornSound
    {
        /// <summary>
        /// Returns null for an effect id that MagiaNornRules does not know, and PlayLocal and
        /// Broadcast ignore null.
        /// </summary>
        internal static MagiaSfx937.Snd CastFor(int eff)
        {
            var e = MagiaNornRules.Get(eff);
            if (e == null) return null;
            // Effects 6 and 7 use Boulder regardless of their Norn.
            if (eff == 7 || eff == 6) return Boulder;
            // Norn 0 maps to Urd and 1 to Verdandi; any other value falls to Skuld.
            return e.Norn == 0 ? CastUrd : (e.Norn == 1 ? CastVerdandi : CastSkuld);
        }

        /// <summary>
        /// With broadcast true the sound goes to every client by RPC; otherwise it plays only on
        /// this client.
        /// </summary>
        internal static void Play(MagiaSfx937.Snd s, Vector3 at, bool broadcast = false)
        {
            if (broadcast) MagiaSfx937.Broadcast(s, at);
            else MagiaSfx937.PlayLocal(s, at);
        }

        internal static void Broadcast(MagiaSfx937.Snd s, Vector3 at) { MagiaSfx937.Broadcast(s, at); }

    /// <summary>
    /// Def runs while the class initializes statically, which also puts the name into s_byName for
    /// RPC lookups.
    /// </summary>
    internal static readonly MagiaSfx937.Snd ChargeLoop = MagiaSfx937.Fallback942(MagiaSfx937.Def(MagiaSfx937.GNorn, "norn_ladowanie", 0.55f, 30f,
            "sfx_EternalPyre_Drone_Loop", "sfx_frostfoundry_loop", "sfx_stafffrostorbs_shield_loop", "sfx_fire_loop"), MagiaSfx942Rules.ChargePieces, MagiaSfx942Rules.ChargeHints);
        /// <summary>
        /// The first candidate is the intended source and the rest are substitutes tried in order.
        /// </summary>
        internal static readonly MagiaSfx937.Snd Ready = MagiaSfx937.Def(MagiaSfx937.GNorn, "norn_gotowy", 1f, 45f,
            "sfx_fader_bell", "sfx_levelup", "sfx_dverger_heal_start", "sfx_wishbone_ping");
        /// <summary>
        /// The long range, 160 m, lets the cast be heard far from the table.
        /// </summary>
        internal static readonly MagiaSfx937.Snd CastUrd = MagiaSfx937.Def(MagiaSfx937.GNorn, "norn_urd", 1f, 160f,
            "sfx_thunder", "sfx_lightning");
        internal static readonly MagiaSfx937.Snd CastVerdandi = MagiaSfx937.Def(MagiaSfx937.GNorn, "norn_verdandi", 1f, 90f,
            "sfx_staffspiritcaller_summon", "sfx_staffspiritcaller_cast", "sfx_raven_kaw", "sfx_boar_idle");
        internal static readonly MagiaSfx937.Snd CastSkuld = MagiaSfx937.Def(MagiaSfx937.GNorn, "norn_skuld", 1f, 90f,
            "sfx_rock_destroyed", "sfx_troll_rock_destroyed", "sfx_moleman_stonedust", "sfx_rocks");
        internal static readonly MagiaSfx937.Snd Boulder = MagiaSfx937.Def(MagiaSfx937.GNorn, "norn_glaz", 1f, 140f,
            "sfx_fader_fissure_pillar", "sfx_troll_rock_destroyed", "sfx_rock_destroyed");
        internal static readonly MagiaSfx937.Snd Overheat = MagiaSfx937.Def(MagiaSfx937.GNorn, "norn_przegrzanie", 1f, 50f,
            "sfx_fader_firewallstart", "sfx_fader_meteor_start", "sfx_FireAddFuel", "sfx_bonfire_addfuel");
        internal static readonly MagiaSfx937.Snd Quiet = MagiaSfx937.Def(MagiaSfx937.GNorn, "norn_cisza", 0.9f, 35f,
            "sfx_icestaff_start", "sfx_frost_cast", "sfx_ice_hit");
        /// <summary>
        /// The loop that sounds while the table is hot, with fallback prefabs and clip hints.
        /// </summary>
        internal static readonly MagiaSfx937.Snd QuietLoop = MagiaSfx937.Fallback942(MagiaSfx937.Def(MagiaSfx937.GNorn, "norn_syk", 0.5f, 25f,
            "sfx_malicious_ice_loop", "sfx_frostkiln_loop", "sfx_stafffrostorbs_shield_loop"), MagiaSfx942Rules.QuietPieces, MagiaSfx942Rules.QuietHints);
        internal static readonly MagiaSfx937.Snd EssenceIn = MagiaSfx937.Def(MagiaSfx937.GNorn, "norn_esencja", 0.8f, 25f,
            "sfx_bowl_AddItem", "sfx_FireAddFuel", "sfx_bonfire_addfuel", "sfx_wishbone_ping");

        /// <summary>
        /// Keeps the charge and heat loops of one table in step with its state; meant to be called
        /// every frame for the fades to run.
        /// </summary>
        internal static void TableLoop(MagiaNornTable t, int status, float prepFrac, bool pouring)
        {
            if (t == null) return;
            MagiaSfx937.Loop[] ls;
            // Loops are created on the first call for a table and kept until StopLoop; index 0 is
            // charge and index 1 is heat.
            if (!s_loops.TryGetValue(t, out ls)) { ls = new[] { new MagiaSfx937.Loop(ChargeLoop), new MagiaSfx937.Loop(QuietLoop) }; s_loops[t] = ls; }
            var s = t.State;
            // Heat takes priority: while pouring with Heat above 0 the prep charge is off, and
            // once Ready prep is off as well.
            bool heat = pouring && s.Heat > 0f, prep = pouring && !heat && !s.Ready;
            Vector3 pos = t.transform.position + Vector3.up * 2.55f;
            // prepFrac is clamped, so pitch runs from 0.8 to 1.3; half prepared gives 1.05.
            float pitch = 0.8f + 0.5f * Mathf.Clamp01(prepFrac);
            // The charge loop plays during prep at 0.35 + 0.65 * frac (0.675 at frac 0.5),
            // otherwise at 0.18 in status 2 or 3.
            ls[0].Set(prep || status == 2 || status == 3,
                      pos, prep ? 0.35f + 0.65f * Mathf.Clamp01(prepFrac) : (status == 2 || status == 3 ? 0.18f : 0f), pitch);
            // Heat volume is 0.6 + 0.4 * Heat/100, clamped, so Heat 50 gives 0.8.
            ls[1].Set(heat, pos, 0.6f + 0.4f * Mathf.Clamp01(s.Heat / 100f), 1f);
        }

        /// <summary>
        /// Destroys both loops and drops the table's entry; without this call the entry and its
        /// objects outlive the table.
        /// </summary>
        internal static void StopLoop(MagiaNornTable t)
        {
            MagiaSfx937.Loop[] ls;
            if (t == null || !s_loops.TryGetValue(t, out ls)) return;
            foreach (var l in ls) l.Kill();
            s_loops.Remove(t);
        }

        /// <summary>
        /// Keyed by the table object itself.
        /// </summary>
        static readonly Dictionary<MagiaNornTable, MagiaSfx937.Loop[]> s_loops = new Dictionary<MagiaNornTable, MagiaSfx937.Loop[]>();
    }

    // ==========================================
    // BIFROST. Otwarcie gra raz, gdy cel (pierścień albo przejście q_) pojawi się
    // pierwszy raz; szum gra, dopóki cel jest widoczny; zamknięcie, gdy cel zniknie.
    // Esencja gra, gdy zapas czasu celu wzrośnie o ponad 20; serce — za każdym razem,
    // gdy rośnie licznik skoków. Po skoku pozycji o ponad 40 m przez pięć sekund
    // jest cisza, inaczej po przeniesieniu wszystko uderza naraz.
    // ==========================================
    internal static class MagiaBifrostSound937
    {
        /// <summary>
        /// Next time the 0.25 s poll may run.
        /// </summary>
        static float s_next;
        /// <summary>
        /// Next time the 0.5 s pedestal poll may run.
        /// </summary>
        static float s_pedNext;
        /// <summary>
        /// Player position at the previous poll, used to detect teleports.
        /// </summary>
        static Vector3 s_lastPos;
        static bool s_hasPos;
        /// <summary>
        /// Until this time, open and close sounds are suppressed.
        /// </summary>
        static float s_quietUntil = -1f;
        /// <summary>
        /// Counters of open sounds actually played; suppressed ones are not counted. The same holds
        /// for the three counters below.
        /// </summary>
        internal static int Opens;
        internal static int Closes;
        internal static int Ticks;
        internal static int Hearts;

        internal static readonly MagiaSfx937.Snd Open = MagiaSfx937.Def(MagiaSfx937.GBifrost, "bifrost_otwarcie", 1f, 50f,
            "sfx_OpenPortal", "sfx_portal_open", "sfx_frozenking_charge_whoosh");
        internal static readonly MagiaSfx937.Snd Hum = MagiaSfx937.Def(MagiaSfx937.GBifrost, "bifrost_szum", 0.45f, 22f,
            "sfx_deepnorth_gate_open_loop", "sfx_EternalPyre_Drone_Loop", "sfx_stafffrostorbs_shield_loop");
        internal static readonly MagiaSfx937.Snd Close = MagiaSfx937.Def(MagiaSfx937.GBifrost, "bifrost_zamkniecie", 0.9f, 40f,
            "sfx_frostfoundry_deactivate", "sfx_metalgate_close", "sfx_windows_close");
        internal static readonly MagiaSfx937.Snd Essence = MagiaSfx937.Def(MagiaSfx937.GBifrost, "bifrost_esencja", 0.8f, 30f,
            "sfx_WishbonePing_closer", "sfx_wishbone_ping", "sfx_bowl_AddItem");
        internal static readonly MagiaSfx937.Snd Heart = MagiaSfx937.Def(MagiaSfx937.GBifrost, "bifrost_serce", 1f, 30f,
            "sfx_forgeofpotential_success", "sfx_gui_craftitem_end", "sfx_dverger_heal_start");

        /// <summary>
        /// State per watched target: last Remain, last time seen, last position and its hum loop.
        /// </summary>
        sealed class W { public float Remain; public float Seen; public Vector3 Pos; public MagiaSfx937.Loop Loop; }
        /// <summary>
        /// Keyed by ring or opener plus position rounded to whole metres; the same target at
        /// another rounded spot is a new entry.
        /// </summary>
        static readonly Dictionary<string, W> s_w = new Dictionary<string, W>();
        static readonly List<MagiaBifrostPiece.EssTarget936> s_rings = new List<MagiaBifrostPiece.EssTarget936>();
        static readonly List<MagiaPassageEssence936.QTarget> s_q = new List<MagiaPassageEssence936.QTarget>();
        /// <summary>
        /// Last known jump count per pedestal ZDO.
        /// </summary>
        static readonly Dictionary<ZDOID, int> s_charges = new Dictionary<ZDOID, int>();
        static readonly List<KeyValuePair<Vector3, ZDO>> s_peds = new List<KeyValuePair<Vector3, ZDO>>();
        /// <summary>
        /// Holds keys to remove after the loop, since removing from s_w while enumerating it would
        /// throw.
        /// </summary>
        static readonly List<string> s_gone = new List<string>();

        /// <summary>
        /// Needs to be called every frame. Hum loops are updated on every call, and everything else
        /// runs at most every 0.25 s.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                // Leaving the world or losing the scene tears down every loop.
                if (Player.m_localPlayer == null || ZNetScene.instance == null) { KillAll(); return; }
                float now = Time.time;

                // (1) Szum gra, dopóki cel był widziany w ostatniej sekundzie.
                foreach (var kv in s_w) if (kv.Value.Loop != null) kv.Value.Loop.Set(now - kv.Value.Seen < 1.0f, kv.Value.Pos + Vector3.up * 1.5f, 1f, 1f);

                // Returning here skips all polling but leaves the hum fades above already
                // advanced.
                if (now < s_next) return;
                s_next = now + 0.25f;
                Vector3 ppos = Player.m_localPlayer.transform.position;

                // (2) Po skoku pozycji o ponad 40 m — chwila ciszy, inaczej wszystko otwarłoby się naraz.
                if (!s_hasPos || (ppos - s_lastPos).sqrMagnitude > 40f * 40f) s_quietUntil = now + 5f;
                // The first poll also starts a quiet window, because s_hasPos is false, so targets
                // already present on arrival do not play open sounds.
                s_lastPos = ppos; s_hasPos = true;

                // (3) Otwarcia — cele od BifrostPiece (pierścienie) i TempPassage (przejścia q_).
                s_rings.Clear(); s_q.Clear();
                // Both lists are cleared above and refilled by their owners on every poll.
                MagiaBifrostPiece.CollectEssTargets936(s_rings);
                MagiaBifrostTempPassage.CollectEssTargets936(s_q);
                // Every ring and passage seen this poll refreshes or creates its entry.
                for (int i = 0; i < s_rings.Count; i++)
                    See("k" + s_rings[i].Ring + "_" + Mathf.RoundToInt(s_rings[i].Pos.x) + "_" + Mathf.RoundToInt(s_rings[i].Pos.z),
                        s_rings[i].Pos, s_rings[i].Remain, now);
                // The "q" prefix keeps passage keys apart from ring keys at the same spot.
                for (int i = 0; i < s_q.Count; i++)
                    See("q" + s_q[i].Opener + "_" + Mathf.RoundToInt(s_q[i].Pos.x) + "_" + Mathf.RoundToInt(s_q[i].Pos.z),
                        s_q[i].Pos, s_q[i].Remain, now);

                // (4) Zamknięcie — cel znikł; dźwięk tylko w promieniu 60 m i poza chwilą ciszy.
                s_gone.Clear();
                // Entries not refreshed for 0.6 s, about three missed polls, count as closed.
                foreach (var kv in s_w)
                {
                    // This 0.6 s limit is shorter than the 1.0 s hum window, so the hum is
                    // destroyed by Kill here rather than faded.
                    if (now - kv.Value.Seen > 0.6f)
                    {
                        // Close sounds only within 60 m of the player and outside the quiet
                        // window.
                        if (now >= s_quietUntil && (kv.Value.Pos - ppos).sqrMagnitude < 60f * 60f) { MagiaSfx937.PlayLocal(Close, kv.Value.Pos + Vector3.up, 1f, 1f); Closes++; }
                        if (kv.Value.Loop != null) kv.Value.Loop.Kill();
                        s_gone.Add(kv.Key);
                    }
                }
                // Removal happens only after enumeration of s_w has finished.
                foreach (string key in s_gone) s_w.Remove(key);

                // (5) Serce gra po jednym dźwięku za każdym razem, gdy liczba skoków rośnie.
                if (now >= s_pedNext) { s_pedNext = now + 0.5f; Pedestals(); }
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.Dzwieki937", e); }
        }

        /// <summary>
        /// Called when there is no player or scene. Clearing s_hasPos means the next valid poll
        /// begins with a 5 s quiet window.
        /// </summary>
        static void KillAll()
        {
            s_hasPos = false;
            // With no entries the method returns here, so s_charges is left as it is.
            if (s_w.Count == 0) return;
            foreach (var kv in s_w) if (kv.Value.Loop != null) kv.Value.Loop.Kill();
            s_w.Clear();
            s_charges.Clear();
        }

        /// <summary>
        /// A new key plays Open once and starts a hum loop; a known key checks for an essence
        /// top-up and refreshes time and position.
        /// </summary>
        static void See(string key, Vector3 pos, float remain, float now)
        {
            W w;
            // First sighting records Remain without comparing, so a new target never plays
            // Essence.
            if (!s_w.TryGetValue(key, out w))
            {
                w = new W { Remain = remain, Pos = pos, Seen = now, Loop = new MagiaSfx937.Loop(Hum) };
                s_w[key] = w;
                // Otwarcie gra RAZ, w momencie pojawienia się celu.
                if (now >= s_quietUntil) { MagiaSfx937.PlayLocal(Open, pos + Vector3.up, 1f, 1f); Opens++; }
                return;
            }
            // Remain must rise by more than 20 between polls: 30 to 55 plays, 30 to 45 does not.
            // Essence ignores the quiet window.
            if (remain > w.Remain + 20f) { MagiaSfx937.PlayLocal(Essence, pos + Vector3.up, 1f, 1f); Ticks++; }
            w.Remain = remain;
            w.Seen = now;
            w.Pos = pos;
        }

        /// <summary>
        /// Compares each live pedestal's jump count with the previous poll and plays Heart when it
        /// went up.
        /// </summary>
        static void Pedestals()
        {
            s_peds.Clear();
            MagiaBifrostPedestalPiece.CollectLive937(s_peds);
            foreach (var kv in s_peds)
            {
                ZDO d = kv.Value;
                // While the mr_bf_serce flag is 0 the count is taken as 0, so setting the flag
                // with existing jumps counts as a rise.
                int jumps = d.GetInt("mr_bf_serce", 0) != 0 ? d.GetInt("mr_bf_skoki", 0) : 0;
                int old;
                // The first sighting of a pedestal only stores its count. A rise plays one heart
                // per poll however large it is, so 3 to 5 plays once.
                if (s_charges.TryGetValue(d.m_uid, out old) && jumps > old) { MagiaSfx937.PlayLocal(Heart, kv.Key + Vector3.up, 1f, 1f); Hearts++; }
                s_charges[d.m_uid] = jumps;
            }
        }
    }
}
