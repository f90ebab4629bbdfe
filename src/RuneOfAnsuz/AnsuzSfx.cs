/*
 * Plays the creature-like sounds of the Ansuz forms and shares each played sound key with other
 * players. A key maps through Table to candidate prefab names and to creature prefabs. Resolve
 * looks those names up in a lazily built index of ZSFX-bearing prefabs, gathered from the
 * creatures' effect lists and from loaded assets, and falls back to ZNetScene by name. It caches
 * hits and waits 20 s before retrying misses. Play throttles per key, plays locally through PlayAt
 * and sends the key; OnPeer, hooked up by Register, replays received keys within 80 m. Apply mutes
 * idle sounds of creatures whose ZDO carries the ansuz_pack flag, and diagnostic messages go
 * through Once so each appears once per session.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfAnsuz
{
    /// <summary>Dźwięki form Ansuza. Prefaby wyszukiwane w indeksie z ponowieniem.</summary>
    internal static class AnsuzSfx
    {
        /// <summary>
        /// Each row holds a sound key, '|'-separated candidate prefab names tried in order, and
        /// '|'-separated creature prefabs whose effect lists are scanned to build the index.
        /// </summary>
        internal static readonly string[][] Table = new[]
        {
            new[] { "kruk.krzyk", "sfx_raven_kaw|sfx_crow_idle", "Raven|Crow" },
            new[] { "kruk.podmuch", "sfx_raven_flap|sfx_hatchling_flap|sfx_dragon_flap", "Raven|Hatchling|Dragon" },
            new[] { "kruk.skrzydla", "sfx_raven_flap|sfx_hatchling_flap", "Raven|Hatchling" },
            new[] { "kruk.odmiana", "sfx_raven_kaw|sfx_crow_idle", "Raven|Crow" },
            new[] { "kruk.ladowanie", "sfx_raven_flap|sfx_hatchling_flap", "Raven|Hatchling" },
            new[] { "wilk.ugryzienie", "sfx_wolf_attack|sfx_fenring_claw_start", "Wolf|Fenring" },
            new[] { "wilk.wycie", "sfx_wolf_haul|sfx_fenring_howl", "Wolf|Fenring" },
            new[] { "wilk.krok", "fx_footstep_jog|fx_footstep_grass_jog|sfx_footstep", "Wolf" },
            new[] { "wilk.bieg", "fx_footstep_run|fx_footstep_grass_run|sfx_footstep_run", "Wolf" },
            new[] { "wilk.odmiana", "sfx_wolf_alerted|sfx_fenring_alerted", "Wolf|Fenring" },
            new[] { "waz.ugryzienie", "sfx_serpent_attack|sfx_serpent_attack_trigger", "Serpent" },
            new[] { "waz.lowienie", "sfx_serpent_alerted|sfx_serpent_idle", "Serpent" },
            new[] { "waz.sztorm", "sfx_serpent_taunt|sfx_serpent_alerted", "Serpent" },
            new[] { "waz.odmiana", "sfx_serpent_alerted|sfx_serpent_idle", "Serpent" },
            new[] { "smok.strzal", "sfx_hatchling_coldball_launch|sfx_dragon_coldball_launch", "Hatchling|Dragon" },
            new[] { "smok.oddech", "sfx_dragon_coldbreath_start|sfx_hatchling_coldball_start", "Dragon|Hatchling" },
            new[] { "smok.skrzydla", "sfx_hatchling_flap|sfx_dragon_flap", "Hatchling|Dragon" },
            new[] { "smok.odmiana", "sfx_hatchling_alerted|sfx_dragon_alerted", "Hatchling|Dragon" },
            new[] { "szuk.skok", "sfx_seeker_attack_start|sfx_seeker_takeoff", "Seeker" },
            new[] { "szuk.ladowanie", "sfx_seeker_land|sfx_seeker_attack_claws", "Seeker" },
            new[] { "szuk.szybowanie", "sfx_seeker_takeoff|sfx_seeker_flying", "Seeker" },
            new[] { "szuk.kamuflaz", "sfx_seeker_overlay|sfx_seeker_idle", "Seeker" },
            new[] { "szuk.odmiana", "sfx_seeker_alerted|sfx_seeker_idle", "Seeker" },
            new[] { "troll.zamach", "sfx_troll_attacking|sfx_trollfire_attack_slap_swing", "Troll" },
            new[] { "troll.glaz", "sfx_troll_attacking|sfx_trollfire_attack_throw|sfx_gameltroll_throw_attack", "Troll" },
            new[] { "troll.uderzenie", "sfx_troll_rock_destroyed|sfx_troll_attack_hit", "Troll" },
            new[] { "troll.krok", "sfx_troll_footstep|sfx_gameltroll_footstep", "Troll" },
            new[] { "troll.krok.woda", "sfx_troll_footstep_water|sfx_troll_footstep", "Troll" },
            new[] { "troll.odmiana", "sfx_troll_alerted|sfx_troll_idle", "Troll" },
            new[] { "foka.kra", "sfx_seal_alert|sfx_seal_idle", "Seal" },
            new[] { "foka.krok", "sfx_seal_crawl|fx_footstep_jog", "Seal" },
            new[] { "foka.odmiana", "sfx_seal_idle|sfx_seal_alert", "Seal" },
            new[] { "bonemaw.ugryzienie", "sfx_bonemaw_serpent_bite", "BonemawSerpent" },
            new[] { "bonemaw.odrzut", "sfx_bonemaw_serpent_spit|sfx_bonemaw_serpent_alert", "BonemawSerpent" },
            new[] { "bonemaw.odmiana", "sfx_bonemaw_serpent_alert", "BonemawSerpent" },
        };

        /// <summary>
        /// Resolved prefabs by key. A destroyed Unity object compares equal to null, so a stale
        /// entry is looked up again.
        /// </summary>
        private static readonly Dictionary<string, GameObject> s_found = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>
        /// Key → time before which a failed lookup is not attempted again.
        /// </summary>
        private static readonly Dictionary<string, float> s_retry = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Time of the last index build; Resolve forces a rebuild only when more than 20 s have
        /// passed since it.
        /// </summary>
        private static float s_indexAt = -999f;
        private static Dictionary<string, GameObject> s_index;
        private static bool s_registered;
        /// <summary>
        /// Key → last time Play accepted it, used for the 0.15 s per-key throttle.
        /// </summary>
        private static readonly Dictionary<string, float> s_last = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Ids already logged by Once. PlayAt also checks it to attach a Probe only on the first
        /// play of a key.
        /// </summary>
        private static readonly HashSet<string> s_logged = new HashSet<string>(StringComparer.Ordinal);
        internal const float FlapEvery = 0.85f;
        /// <summary>
        /// One timer shared by every flap key, so flaps with different keys still keep FlapEvery
        /// apart.
        /// </summary>
        private static float s_flapAt;
        /// <summary>
        /// Step timer. It starts, and is reset, at 9 so the first step after touching ground sounds
        /// at once whenever the interval is 9 s or less.
        /// </summary>
        private static float s_stepT = 9f;

        internal static void Register()
        {
            // Repeated calls register OnPeer only once.
            if (s_registered) return;
            s_registered = true;
            MagiaPeerFx.Register(MagiaPeerFx.Kind.FormSfx, OnPeer);
        }

        /// <summary>Wyciszenie losowych dźwięków bezczynności wilków sfory (prefix BaseAI.DoIdleSound).</summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                // If the game method is not found, a warning is logged and idle sounds stay
                // unchanged. Any exception during patching is logged rather than thrown.
                MethodInfo m = AccessTools.Method(typeof(BaseAI), "DoIdleSound");
                if (m != null)
                {
                    h.Patch(m, prefix: new HarmonyMethod(typeof(AnsuzSfx), nameof(IdlePrefix)));
                }
                else
                {
                    RuneOfAnsuzPlugin.Log.LogWarning("Ansuz dźwięk: brak BaseAI.DoIdleSound – wycie sfory nie wyciszone.");
                }
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzSfx.Apply", ex); }
        }

        /// <summary>
        /// A Harmony prefix: returning false skips DoIdleSound for this creature, and returning
        /// true lets it run.
        /// </summary>
        private static bool IdlePrefix(BaseAI __instance)
        {
            try
            {
                ZNetView nv = __instance != null ? __instance.GetComponent<ZNetView>() : null;
                // Only creatures with a valid network view whose ZDO has the ansuz_pack flag set
                // are muted. A failure while checking falls through to true, so the sound plays.
                if (nv != null && nv.IsValid() && nv.GetZDO().GetBool("ansuz_pack", false))
                {
                    Once("idle.pack", "Ansuz dźwięk: wilk sfory – losowy dźwięk bezczynności wyciszony.");
                    return false;
                }
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzSfx.IdlePrefix", ex); }
            return true;
        }

        /// <summary>Cisza jednej formy: wyłącza ZSFX i zatrzymuje AudioSource w modelu.</summary>
        internal static void Silence(GameObject model, string what)
        {
            if (model == null) return;
            // Counts only ZSFX components that were enabled before this call. AudioSources are
            // stopped and disabled regardless, including those on inactive children.
            int off = 0;
            try
            {
                foreach (ZSFX z in model.GetComponentsInChildren<ZSFX>(true))
                {
                    if (z != null && z.enabled)
                    {
                        z.enabled = false;
                        off++;
                    }
                }

                foreach (AudioSource a in model.GetComponentsInChildren<AudioSource>(true))
                {
                    if (a != null)
                    {
                        a.Stop();
                        a.enabled = false;
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzSfx.Silence", ex); }
            // Logged once per 'what' label, even when the model had nothing to silence.
            Once("silence." + what, $"Ansuz dźwięk: model {what} wyciszony (ZSFX wyłączone: {off})");
        }

        /// <summary>
        /// Only forms 7, 5 and 2 have their own bite sound. Every other form number falls back to
        /// the wolf bite.
        /// </summary>
        internal static string BiteKey(int form)
        {
            switch (form)
            {
                case 7: return "bonemaw.ugryzienie";
                case 5: return "troll.zamach";
                case 2: return "waz.ugryzienie";
                default: return "wilk.ugryzienie";
            }
        }

        /// <summary>Dźwięk "odmiany" w tabeli, raz na zmianę ciała.</summary>
        internal static string ShiftKey(int form)
        {
            switch (form)
            {
                case 0: return "kruk.odmiana";
                case 1: return "wilk.odmiana";
                case 2: return "waz.odmiana";
                case 3: return "smok.odmiana";
                case 4: return "szuk.odmiana";
                case 5: return "troll.odmiana";
                case 6: return "foka.odmiana";
                case 7: return "bonemaw.odmiana";
                // Any form outside 0..7 yields null, which Play then ignores.
                default: return null;
            }
        }

        internal static void Flap(Player p, string key, bool working)
        {
            // Does nothing while not working or before the shared cooldown ends. The timer
            // advances before Play, so a call that Play throttles still uses up the 0.85 s slot.
            if (!working || p == null || Time.time < s_flapAt) return;
            s_flapAt = Time.time + FlapEvery;
            Play(p, key);
        }

        internal static void Step(Player p, int form)
        {
            if (p == null) return;
            try
            {
                Rigidbody rb = p.GetComponent<Rigidbody>();
                if (rb == null) return;
                Vector3 v = rb.linearVelocity;
                // Only horizontal speed drives the step rhythm, so falling or jumping does not
                // speed up steps.
                v.y = 0f;
                float speed = v.magnitude;
                bool water = p.InLiquid() || p.IsSwimming();
                // Form 5 steps on ground and also while in liquid but not swimming; every other
                // form steps only on ground and not swimming. Any other state gives interval 0,
                // which means no steps.
                float interval = ((form == 5) ? (p.IsOnGround() || (water && !p.IsSwimming())) : (p.IsOnGround() && !p.IsSwimming()))
                    ? AnsuzFormRules.StepInterval(form, speed) : 0f;
                if (interval <= 0f)
                {
                    // Resetting to 9 makes the next step after landing play immediately instead of
                    // waiting a full interval.
                    s_stepT = 9f;
                    return;
                }

                s_stepT += Time.deltaTime;
                // Example: with a 0.4 s interval and 0.016 s frames, the timer crosses 0.4 on the
                // 25th frame, then restarts from 0.
                if (s_stepT < interval) return;
                s_stepT = 0f;
                // The key is picked from form, speed and water, so walking and running, or land
                // and water, can sound different.
                string key = AnsuzFormRules.StepKey(form, speed, water);
                Once("step." + key, $"Ansuz dźwięk {key}: krok co {interval:0.00} s przy {speed:0.0} m/s");
                Play(p, key);
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzSfx.Step", ex); }
        }

        /// <summary>Gra dźwięk lokalnie (nie częściej niż co 0,15 s na klucz) i wysyła go pozostałym graczom.</summary>
        internal static void Play(Player p, string key)
        {
            if (p == null || string.IsNullOrEmpty(key)) return;
            // A key played within the last 0.15 s is dropped entirely: it neither plays locally
            // nor goes to other players.
            if (s_last.TryGetValue(key, out float at) && Time.time - at < 0.15f) return;
            s_last[key] = Time.time;
            Once("call." + key, $"Ansuz dźwięk {key}: wywołanie (pierwsze w tej sesji).");
            // Sounds are placed 1 m above the player's feet; OnPeer uses the same offset.
            PlayAt(p.transform.position + Vector3.up, key);
            try
            {
                // The packet carries only the key string; OnPeer reads it back on the receiving
                // side.
                ZPackage pkg = MagiaPeerFx.Begin(MagiaPeerFx.Kind.FormSfx);
                pkg.Write(key);
                MagiaPeerFx.Send(p, pkg);
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzSfx.Send", ex); }
        }

        private static void OnPeer(Player p, ZPackage pkg)
        {
            // The key is read before the null checks. The first log line for each key records
            // whether it was skipped for being farther than 80 m.
            string key = pkg.ReadString();
            if (p == null || Player.m_localPlayer == null) return;
            float d = Vector3.Distance(p.transform.position, Player.m_localPlayer.transform.position);
            Once("peer." + key, $"Ansuz dźwięk {key}: odebrany od gracza {p.GetPlayerName()} ({d:0} m)" + (d > 80f ? " – za daleko, pominięty" : ""));
            if (d > 80f) return;
            PlayAt(p.transform.position + Vector3.up, key);
        }

        internal static void PlayAt(Vector3 at, string key)
        {
            try
            {
                GameObject pf = Resolve(key);
                // Unknown or not-yet-found keys play nothing.
                if (pf == null) return;
                GameObject go = UnityEngine.Object.Instantiate(pf, at, Quaternion.identity);
                // Once marks "play."+key just below, so after the first play of a key every later
                // play returns here. Only that first instance gets a log line and a Probe.
                if (s_logged.Contains("play." + key)) return;
                Once("play." + key, $"Ansuz dźwięk {key}: gra {Describe(go, at)}");
                go.AddComponent<Probe>().Key = key;
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzSfx.PlayAt", ex); }
        }

        /// <summary>
        /// Builds a one-line diagnostic of the spawned sound: ZSFX settings, AudioSource routing
        /// and range, and distance to the listener.
        /// </summary>
        private static string Describe(GameObject go, Vector3 at)
        {
            ZSFX z = go.GetComponentInChildren<ZSFX>(true);
            AudioSource src = go.GetComponentInChildren<AudioSource>(true);
            string s = go.name.Replace("(Clone)", "") + ", ZSFX " + (z != null ? "tak" : "NIE");
            if (z != null)
            {
                s += $", klipy {(z.m_audioClips != null ? z.m_audioClips.Length : 0)}"
                     + $", głośność {z.m_minVol:0.00}-{z.m_maxVol:0.00}"
                     + $", odtwarzaj od razu {(z.m_playOnAwake ? "tak" : "NIE")}"
                     + $", opóźnienie {z.m_minDelay:0.00}-{z.m_maxDelay:0.00} s"
                     + $", limit naraz {z.m_maxConcurrentSources}";
            }

            s += ", AudioSource " + (src != null ? "tak" : "NIE");
            if (src != null)
            {
                s += $", mikser {(src.outputAudioMixerGroup != null ? src.outputAudioMixerGroup.name : "brak")}"
                     + $", zasięg {src.minDistance:0}-{src.maxDistance:0} m"
                     + $", przestrzenny {src.spatialBlend:0.0}";
            }

            Vector3 l = Listener();
            s += $", do słuchacza {Vector3.Distance(l, at):0.0} m";
            return s;
        }

        private static Vector3 Listener()
        {
            try
            {
                AudioListener al = AudioMan.instance != null ? AudioMan.instance.GetActiveAudioListener() : null;
                if (al != null) return al.transform.position;
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzSfx.Listener", ex); }

            // Without an active audio listener, the main camera is used, and without a camera, the
            // world origin.
            return Camera.main != null ? Camera.main.transform.position : Vector3.zero;
        }

        /// <summary>
        /// Linear search over Table; returns null for an unknown key, including null.
        /// </summary>
        internal static string[] Row(string key)
        {
            foreach (string[] r in Table)
            {
                if (r[0] == key) return r;
            }

            return null;
        }

        internal static GameObject Resolve(string key)
        {
            // Cached hit first. A destroyed prefab fails the null check and is resolved again.
            if (s_found.TryGetValue(key, out GameObject hit) && hit != null)
            {
                return hit;
            }

            // Within a miss window, nothing is scanned. For example, a miss at t = 100 sets 120,
            // and calls before then return null at once.
            if (s_retry.TryGetValue(key, out float until) && Time.time < until) return null;
            string[] row = Row(key);
            if (row == null)
            {
                // Unknown keys get no retry entry, so each call repeats only the cheap Table
                // search.
                Once("nokey." + key, $"Ansuz dźwięk {key}: nieznany klucz.");
                return null;
            }

            // The cached index is tried first. A full rebuild is forced only if the last build is
            // more than 20 s old, which lets prefabs loaded later be found.
            Dictionary<string, GameObject> idx = Index(false);
            GameObject pf = Pick(row, idx);
            if (pf == null && Time.time - s_indexAt > 20f) pf = Pick(row, Index(true));
            if (pf != null)
            {
                s_found[key] = pf;
                Once("found." + key, $"Ansuz dźwięk {key}: znaleziono {pf.name} (szukano: {row[1].Replace("|", ", ")})");
                return pf;
            }

            // The miss log reports the count of the index used first, not the rebuilt one.
            s_retry[key] = Time.time + 20f;
            Once("miss." + key, $"Ansuz dźwięk {key}: BRAK prefabu – szukano {row[1].Replace("|", ", ")} w stworach {row[2].Replace("|", ", ")}" + $" (indeks {idx.Count} dźwięków)");
            return null;
        }

        /// <summary>
        /// Returns the first candidate name that matches, so the order in the row's second column
        /// is the order of preference. The index is checked before ZNetScene's prefab lookup.
        /// </summary>
        private static GameObject Pick(string[] row, Dictionary<string, GameObject> index)
        {
            foreach (string name in row[1].Split('|'))
            {
                if (index.TryGetValue(name, out GameObject hit) && hit != null) return hit;
                if (ZNetScene.instance != null)
                {
                    GameObject pf = null;
                    try
                    {
                        pf = ZNetScene.instance.GetPrefab(name);
                    }
                    catch (Exception ex) { MagiaLog.Site("AnsuzSfx.Pick", ex); }
                    if (pf != null) return pf;
                }
            }

            return null;
        }

        /// <summary>Indeks dźwięków z prefabów stworów (ZNetScene) i załadowanych prefabów z ZSFX.</summary>
        private static Dictionary<string, GameObject> Index(bool rebuild)
        {
            // Builds lazily and replaces the cached index wholesale on rebuild. Creature scanning
            // and the loaded-asset pass each have their own try, so a failure in one keeps the
            // other's entries.
            if (s_index != null && !rebuild) return s_index;
            Dictionary<string, GameObject> idx = new Dictionary<string, GameObject>(StringComparer.Ordinal);
            int creatures = 0;
            try
            {
                HashSet<string> parents = new HashSet<string>(StringComparer.Ordinal);
                if (ZNetScene.instance != null)
                {
                    foreach (string[] row in Table)
                    {
                        foreach (string name in row[2].Split('|'))
                        {
                            // Creatures shared by several rows are scanned once.
                            if (!parents.Add(name)) continue;
                            GameObject pf = ZNetScene.instance.GetPrefab(name);
                            if (pf == null) continue;
                            creatures++;
                            ScanCreature(pf, idx);
                        }
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzSfx.Index#creatures", ex); }

            int loaded = 0;
            try
            {
                foreach (ZSFX z in Resources.FindObjectsOfTypeAll<ZSFX>())
                {
                    if (z == null) continue;
                    // Objects in a valid scene are live instances and are skipped, so only asset
                    // prefabs are indexed.
                    if (z.gameObject.scene.IsValid()) continue;
                    GameObject root = z.transform.root.gameObject;
                    string key = root.name;
                    // Keyed by root name; entries found through creatures win over loaded assets
                    // with the same name.
                    if (idx.ContainsKey(key)) continue;
                    idx[key] = root;
                    loaded++;
                }
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzSfx.Index#loaded", ex); }

            s_index = idx;
            s_indexAt = Time.time;
            RuneOfAnsuzPlugin.Log.LogInfo($"Ansuz dźwięk: indeks {idx.Count} prefabów (stwory {creatures}, załadowane ZSFX +{loaded})");
            return idx;
        }

        private static void ScanCreature(GameObject pf, Dictionary<string, GameObject> idx)
        {
            // Includes inactive children, so effects on disabled parts of the creature are found
            // too.
            MonoBehaviour[] all = pf.GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour c in all)
            {
                if (c == null) continue;
                Lists(c, idx);

                if (c is FootStep fs && fs.m_effects != null)
                {
                    foreach (FootStep.StepEffect st in fs.m_effects)
                    {
                        if (st == null || st.m_effectPrefabs == null) continue;
                        foreach (GameObject k in st.m_effectPrefabs)
                        {
                            // Footstep prefabs are indexed only if they carry a ZSFX; the first
                            // prefab with a given name wins.
                            if (k != null && !idx.ContainsKey(k.name) && k.GetComponentInChildren<ZSFX>(true) != null) idx[k.name] = k;
                        }
                    }
                }

                // Non-humanoids contribute only their effect lists and footsteps. Humanoids also
                // contribute every item they may carry.
                if (!(c is Humanoid h)) continue;
                Items(h.m_defaultItems, idx);
                Items(h.m_randomWeapon, idx);
                Items(h.m_randomShield, idx);
                if (h.m_randomSets != null)
                {
                    foreach (Humanoid.ItemSet set in h.m_randomSets)
                    {
                        if (set != null) Items(set.m_items, idx);
                    }
                }
            }
        }

        private static void Items(GameObject[] items, Dictionary<string, GameObject> idx)
        {
            if (items == null) return;
            foreach (GameObject go in items)
            {
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                // Entries without an ItemDrop or shared item data are skipped.
                ItemDrop.ItemData.SharedData sh = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
                if (sh == null) continue;
                Lists(sh, idx);
                // Both attacks are scanned, and each attack's projectile prefab is searched for
                // effect lists on all of its components.
                Attack[] atks = { sh.m_attack, sh.m_secondaryAttack };
                foreach (Attack at in atks)
                {
                    if (at == null) continue;
                    Lists(at, idx);
                    if (at.m_attackProjectile != null)
                    {
                        MonoBehaviour[] proj = at.m_attackProjectile.GetComponentsInChildren<MonoBehaviour>(true);
                        foreach (MonoBehaviour mb in proj)
                        {
                            if (mb != null) Lists(mb, idx);
                        }
                    }
                }
            }
        }

        /// <summary>Zbiera prefaby z ZSFX ze wszystkich pól typu EffectList obiektu.</summary>
        private static void Lists(object o, Dictionary<string, GameObject> idx)
        {
            // Scans every instance field, public or not, but only fields whose declared type is
            // exactly EffectList. Fields that fail to read are skipped.
            FieldInfo[] fs = o.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (FieldInfo f in fs)
            {
                if (f.FieldType != typeof(EffectList)) continue;
                EffectList list;
                try { list = f.GetValue(o) as EffectList; }
                catch { continue; }
                if (list == null || list.m_effectPrefabs == null) continue;
                foreach (EffectList.EffectData ed in list.m_effectPrefabs)
                {
                    // Only prefabs with a ZSFX somewhere in their children are indexed, keyed by
                    // prefab name; the first one seen keeps the name.
                    if (ed != null && ed.m_prefab != null && !idx.ContainsKey(ed.m_prefab.name) && ed.m_prefab.GetComponentInChildren<ZSFX>(true) != null) idx[ed.m_prefab.name] = ed.m_prefab;
                }
            }
        }

        private static void Once(string id, string text)
        {
            // A repeated id is ignored. The id stays marked even if logging throws, so a message
            // is attempted at most once.
            if (!s_logged.Add(id)) return;
            try { RuneOfAnsuzPlugin.Log.LogInfo(text); }
            catch (Exception ex) { MagiaLog.Site("AnsuzSfx.Once", ex); }
        }

        /// <summary>Test: każdy dźwięk ma nazwy i stwory, każda forma ma odmianę.</summary>
        internal static bool SelfTest()
        {
            // Regular keys must have three columns, a non-empty creature list, and every candidate
            // name starting with "sfx_".
            string[] need = {
                "kruk.krzyk", "kruk.podmuch", "kruk.skrzydla", "kruk.odmiana", "kruk.ladowanie",
                "wilk.ugryzienie", "wilk.wycie", "waz.ugryzienie", "waz.lowienie", "waz.sztorm",
                "smok.strzal", "smok.oddech", "smok.skrzydla", "szuk.skok", "szuk.ladowanie",
                "szuk.szybowanie", "szuk.kamuflaz", "troll.zamach", "troll.glaz", "troll.uderzenie",
                "foka.kra", "bonemaw.ugryzienie", "bonemaw.odrzut"
            };
            foreach (string k in need)
            {
                string[] row = Row(k);
                if (row == null || row.Length != 3 || row[2].Length == 0) return false;
                foreach (string n in row[1].Split('|'))
                {
                    if (!n.StartsWith("sfx_", StringComparison.Ordinal)) return false;
                }
            }

            // Step keys are only checked for existence, since their candidate names may start with
            // "fx_".
            string[] steps = { "wilk.krok", "wilk.bieg", "troll.krok", "troll.krok.woda", "foka.krok" };
            foreach (string k in steps)
            {
                if (Row(k) == null) return false;
            }

            // Every form 0..7 must have a shift key present in Table, and the bite mapping is
            // checked against four fixed forms.
            for (int f = 0; f < 8; f++)
            {
                if (Row(ShiftKey(f)) == null) return false;
            }
            return BiteKey(1) == "wilk.ugryzienie" && BiteKey(5) == "troll.zamach"
                && BiteKey(7) == "bonemaw.ugryzienie" && BiteKey(2) == "waz.ugryzienie";
        }

        /// <summary>
        /// Attached only to the first spawned instance of each key, to check once whether its sound
        /// really plays.
        /// </summary>
        private sealed class Probe : MonoBehaviour
        {
            internal string Key;
            private float _at;

            private void Start()
            {
                ZSFX z = GetComponentInChildren<ZSFX>(true);
                // Waits 0.3 s past the longest ZSFX start delay, with negative delays treated as
                // 0, before checking.
                _at = Time.time + 0.3f + (z != null ? Mathf.Max(0f, z.m_maxDelay) : 0f);
            }

            private void Update()
            {
                if (Time.time < _at) return;
                try
                {
                    AudioSource src = GetComponentInChildren<AudioSource>(true);
                    ZSFX z = GetComponentInChildren<ZSFX>(true);
                    bool playing = src != null && src.isPlaying;
                    string s = "Ansuz dźwięk " + Key + ": po opóźnieniu ZSFX + 0,3 s AudioSource "
                        + (src == null ? "brak" : playing ? "GRA (" + (src.clip != null ? src.clip.name : "?") + ", głośność " + src.volume.ToString("0.00") + ")" : "nie gra");
                    // If nothing is playing but clips exist, a random clip is played directly at a
                    // volume of at least 0.5, and the log notes this.
                    if (!playing && src != null && z != null && z.m_audioClips != null && z.m_audioClips.Length > 0 && z.m_audioClips[0] != null)
                    {
                        src.PlayOneShot(z.m_audioClips[UnityEngine.Random.Range(0, z.m_audioClips.Length)], Mathf.Max(0.5f, z.m_maxVol));
                        s += " → zagrany wprost (PlayOneShot)";
                    }

                    Once("probe." + Key, s);
                }
                catch (Exception ex) { MagiaLog.Site("AnsuzSfx.Probe", ex); }
                // Removes only this component, not the sound object, so the check runs once.
                Destroy(this);
            }
        }
    }
}
