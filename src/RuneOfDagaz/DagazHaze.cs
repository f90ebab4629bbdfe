/*
 * Hides environmental particle effects and cleanses status effects around active DagazZone
 * instances. DagazHaze is polled through Tick. At most every 0.3 s it gathers particle systems
 * near enabled zones and hides those whose names read as fog or smoke inside a zone, or as weather
 * near one. It then releases every previously hidden system that did not qualify again, with s_off
 * as the shared record of what is hidden. DagazPlayerCleanse turns a fresh E press on an aimed
 * living player within 3 m into the cleanse the projectile uses, paid at once or gathered over
 * later frames from cast flow. DagazSmoke uses reflection on game smoke types to fade smoke
 * columns, reset smoke spawner timers and drop the local player's Smoked effect within a radius.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfDagaz
{
    /// <summary>Runa Dagaz gasi mgłę, dym i pogodę w obrębie aktywnych stref:
    /// co 0,3 s zbiera systemy cząsteczkowe w pobliżu stref, ukrywa te, które
    /// są mgłą/dymem w strefie albo pogodą przy strefie, i przywraca systemy,
    /// które przestały się kwalifikować.</summary>
    internal static class DagazHaze
    {
        /// <summary>
        /// Time.time before which Tick does nothing; pushed 0.3 s ahead on each run that passes the
        /// check.
        /// </summary>
        private static float s_tickAt;
        /// <summary>
        /// Time.time of the next fog-density diagnostic line, spaced 30 s apart while any zone
        /// exists.
        /// </summary>
        private static float s_fogLogAt;
        /// <summary>
        /// Particle systems gathered on the latest tick, replaced as a whole on each run.
        /// </summary>
        private static ParticleSystem[] s_all = new ParticleSystem[0];
        /// <summary>
        /// Hidden systems, handed to MagiaParticleHide.Hide and emptied by the release loop in Tick
        /// or by RestoreAll; only its keys are read here.
        /// </summary>
        private static readonly Dictionary<ParticleSystem, bool> s_off = new Dictionary<ParticleSystem, bool>();

        internal static int Hidden => s_off.Count;

        /// <summary>
        /// Substrings matched against the lower-cased name that mark a system as fog or smoke.
        /// </summary>
        private static readonly string[] Words =
            { "fog", "mist", "haze", "smoke", "dust", "steam", "cloud", "mgla", "dym" };
        /// <summary>
        /// Substrings that veto a haze match, except that a name containing "smoke" is vetoed only
        /// by "dagaz".
        /// </summary>
        private static readonly string[] Skip = { "dagaz", "fire", "flame", "spark", "ember", "torch" };

        /// <summary>Nazwy obiektów mgły/dymu środowiska.</summary>
        internal static bool IsHaze(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string n = name.ToLowerInvariant();
            // Example: "fire_smoke" contains "fire", but because it also contains "smoke" the veto
            // is skipped and the name matches. "torch_mist" has no "smoke", so "torch" vetoes it.
            // "dagaz_smoke" is vetoed in every case.
            bool smoke = n.Contains("smoke");
            foreach (string s in Skip)
                if (n.Contains(s) && !(smoke && s != "dagaz")) return false;   // pochodnie/ognie/iskry
            foreach (string w in Words)
                if (n.Contains(w)) return true;
            return false;
        }

        /// <summary>Fragmenty nazw rodziców, którzy należą do ognia.</summary>
        private static readonly string[] FireParents =
        {
            "_enabled", "havefire", "addfuel", "fire", "torch", "hearth", "brazier", "sconce", "forge", "kiln",
            "smelter", "furnace", "candle", "lantern", "bonfire", "campfire"
        };

        /// <summary>
        /// True when the lower-cased name contains any FireParents entry, so "Torch_Holder" or
        /// "bonfire" match; null or empty gives false.
        /// </summary>
        internal static bool IsFireParent(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string n = name.ToLowerInvariant();
            foreach (string f in FireParents)
                if (n.Contains(f)) return true;
            return false;
        }

        /// <summary>
        /// Checks the system's own object and at most two ancestors with IsHaze, so an unnamed
        /// child under a "Mist" parent still counts.
        /// </summary>
        private static bool NameHaze(ParticleSystem ps)
        {
            Transform t = ps.transform;
            for (int k = 0; k < 3 && t != null; k++, t = t.parent)
                if (IsHaze(t.name)) return true;
            return false;
        }

        /// <summary>
        /// Treats a system as part of a fire when any parent carries a Fireplace, Smelter or
        /// CookingStation, or when it or up to four ancestors have a fire-like name. Tick leaves
        /// such systems alone even if they match the haze words. Errors are logged and give false.
        /// </summary>
        internal static bool FireOwned(ParticleSystem ps)
        {
            try
            {
                if (ps.GetComponentInParent<Fireplace>() != null ||
                    ps.GetComponentInParent<Smelter>() != null || ps.GetComponentInParent<CookingStation>() != null)
                    return true;
                Transform t = ps.transform;
                for (int k = 0; k < 5 && t != null; k++, t = t.parent)
                    if (IsFireParent(t.name)) return true;
            }
            catch (Exception e) { MagiaLog.Site("DagazHaze.FireOwned", e); }
            return false;
        }

        /// <summary>Nazwy systemów pogody (śnieg, deszcz, popiół, burza).</summary>
        private static readonly string[] Weather =
            { "snow", "blizzard", "rain", "drizzle", "ash_", "ashrain", "ember_rain", "sleet", "hail",
              "storm", "snieg", "deszcz", "popiol" };
        /// <summary>
        /// Checked before the weather words, so "rain_splash" or "snow_footstep" do not count as
        /// weather.
        /// </summary>
        private static readonly string[] WeatherSkip =
            { "dagaz", "splash", "flash", "hit", "footstep", "step", "melt", "torch", "fire" };

        internal static bool IsWeather(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string n = name.ToLowerInvariant();
            foreach (string s in WeatherSkip) if (n.Contains(s)) return false;
            foreach (string w in Weather) if (n.Contains(w)) return true;
            return false;
        }

        /// <summary>
        /// Like NameHaze but four levels deep, using the weather lists.
        /// </summary>
        internal static bool NameWeather(ParticleSystem ps)
        {
            Transform t = ps.transform;
            for (int k = 0; k < 4 && t != null; k++, t = t.parent)
                if (IsWeather(t.name)) return true;
            return false;
        }

        private static bool WeatherInside(Vector3 p)
        {
            // Pogoda gaśnie, gdy w strefie jest kamera albo sam system.
            Vector3 cam = GameCamera.instance != null ? GameCamera.instance.transform.position : p;
            foreach (DagazZone z in DagazZone.All)
                if (z != null && z.isActiveAndEnabled && (InZone(z, cam, 30f) || InZone(z, p, 30f))) return true;
            return false;
        }

        /// <summary>
        /// Vertical cylinder test around the zone: from 4 m below its centre up to Radius + up
        /// above it, with horizontal distance at most Radius. Example with Radius 10 and up 30: a
        /// point 12 m away horizontally fails, one 35 m above at 5 m across passes, one 5 m below
        /// fails.
        /// </summary>
        private static bool InZone(DagazZone z, Vector3 p, float up)
        {
            Vector3 d = p - z.transform.position;
            if (d.y < -4f || d.y > z.Radius + up) return false;
            d.y = 0f;
            return d.magnitude <= z.Radius;
        }

        /// <summary>
        /// Called repeatedly; the 0.3 s gate keeps the full scan off most calls.
        /// </summary>
        internal static void Tick()
        {
            if (Time.time < s_tickAt) return;
            s_tickAt = Time.time + 0.3f;
            try
            {
                // Gather returns an empty array when no zone exists, so in that case every hidden
                // system is released below.
                s_all = Gather();

                // Systemy, które w tej turze wciąż się kwalifikują; pozostałe
                // zgaszone wcześniej wracają do życia.
                var pressed = new HashSet<ParticleSystem>();

                foreach (ParticleSystem ps in s_all)
                {
                    // Fire-owned systems are never hidden, whatever their names.
                    if (ps == null || FireOwned(ps)) continue;
                    // A haze-named system must lie inside a zone per Inside; any other system
                    // qualifies only if its name reads as weather and WeatherInside holds for its
                    // position.
                    bool haze = NameHaze(ps);
                    if (haze ? !Inside(ps.transform.position)
                             : !(NameWeather(ps) && WeatherInside(ps.transform.position))) continue;
                    pressed.Add(ps);
                    // Hide gets s_off along with the system; a true result triggers the diagnostic
                    // line.
                    if (MagiaParticleHide.Hide(ps, s_off))
                        MagiaDiag.Info("dagaz.haze." + ps.name,
                            "Dagaz gasi mgłę/dym: " + ps.name +
                            " (" + (ps.transform.parent != null ? ps.transform.parent.name : "-") + ")");
                }

                // Ślad diagnostyczny renderu: gęstość mgły Valheim.
                if (Time.time >= s_fogLogAt && DagazZone.All.Count > 0)
                {
                    s_fogLogAt = Time.time + 30f;
                    MagiaDiag.Info("dagaz.fog", "Dagaz: mgła renderu " +
                        RenderSettings.fogDensity.ToString("0.0000") + ", środowisko " +
                        ((EnvMan.instance != null && EnvMan.instance.GetCurrentEnvironment() != null)
                            ? EnvMan.instance.GetCurrentEnvironment().m_name : "-") +
                        ", zgaszone systemy " + s_off.Count);
                }

                // Nothing hidden means nothing to release.
                if (s_off.Count == 0) return;
                // Entries to release are copied first, because removing keys from s_off while
                // enumerating it would throw.
                var gone = new List<ParticleSystem>();
                foreach (var kv in s_off)
                    if (!pressed.Contains(kv.Key)) gone.Add(kv.Key);
                foreach (ParticleSystem ps in gone)
                {
                    // Removing before Release keeps s_off from listing the system if Release
                    // throws; the outer catch then reports once, and the remaining entries are
                    // retried on a later tick.
                    s_off.Remove(ps);
                    MagiaParticleHide.Release(ps);
                }
            }
            catch (Exception e) { MagiaLog.Once(RuneOfDagazPlugin.Log, "dagaz.haze", "Dagaz mgła jaskini: " + e.Message, LogLevel.Warning); }
        }

        /// <summary>
        /// Collects systems around every enabled zone into one set, so a system near two
        /// overlapping zones appears once. The search radius is the distance from the zone centre
        /// to the top rim of the cylinder Inside tests: with Radius 10 the top is 18 m up, giving
        /// sqrt(100 + 324) ≈ 20.6 m.
        /// </summary>
        private static ParticleSystem[] Gather()
        {
            if (DagazZone.All.Count == 0) return new ParticleSystem[0];
            var found = new HashSet<ParticleSystem>();
            foreach (DagazZone z in DagazZone.All)
            {
                if (z == null || !z.isActiveAndEnabled) continue;
                float rz = z.Radius;
                float rs = rz + 8f;
                MagiaNearbyParticles.Collect(z.transform.position, Mathf.Sqrt(rz * rz + rs * rs), found);
            }
            var arr = new ParticleSystem[found.Count];
            found.CopyTo(arr);
            return arr;
        }

        /// <summary>
        /// Releases every hidden system, logging a failure for one entry without stopping the rest,
        /// then forgets them all.
        /// </summary>
        internal static void RestoreAll()
        {
            foreach (var kv in s_off)
                try { MagiaParticleHide.Release(kv.Key); }
                catch (Exception e) { MagiaLog.Site("DagazHaze.RestoreAll", e); }
            s_off.Clear();
        }

        /// <summary>
        /// Same cylinder shape as InZone, but from 3 m below the centre to Radius + 8 above; true
        /// for the first enabled zone that contains the point.
        /// </summary>
        internal static bool Inside(Vector3 p)
        {
            foreach (DagazZone z in DagazZone.All)
            {
                if (z == null || !z.isActiveAndEnabled) continue;
                Vector3 d = p - z.transform.position;
                if (d.y < -3f || d.y > z.Radius + 8f) continue;
                d.y = 0f;
                if (d.magnitude <= z.Radius) return true;
            }
            return false;
        }

        // -- weryfikacja -----------------------------------------------------
        internal static bool EmissionUntouched
            => !IsWeather("Ashlands_misty") && !IsWeather("Ashlands_meteorshower") &&
               IsWeather("ash_particles");
    }

    /// <summary>Oczyszczenie innego gracza klawiszem E: żywy gracz w celowniku
    /// w zasięgu 3 m dostaje to samo czyszczenie statusu co trafienie wiązką.</summary>
    internal static class DagazPlayerCleanse
    {
        /// <summary>
        /// Maximum distance in metres between the players when the cleanse starts; a pending
        /// cleanse allows one more metre.
        /// </summary>
        internal const float Range = 3f;
        /// <summary>
        /// Key under which the hint text is set and cleared in MagiaHintHud.
        /// </summary>
        internal const string HintKey = "Dagaz.gracz";
        /// <summary>
        /// Count of completed cleanses, incremented in Finish.
        /// </summary>
        internal static int Done;

        // Przy włączonym przepływie oczyszczenie zbiera Y z przepływu; rzut
        // wygasa po 20 s albo po 3 s bez postępu.
        private const float CastCost = 20f;
        /// <summary>
        /// Seconds a pending cleanse may last from its start before Pending abandons it.
        /// </summary>
        private const float CastWindow = 20f;
        /// <summary>
        /// E state from the previous Tick, used to detect a fresh press.
        /// </summary>
        private static bool s_prevE;
        /// <summary>
        /// True while a cast-flow cleanse is gathering energy.
        /// </summary>
        private static bool s_pend;
        /// <summary>
        /// Energy gathered so far, the Time.time the cast started and the Time.time of its last
        /// gain.
        /// </summary>
        private static float s_e, s_start, s_prog;
        /// <summary>
        /// Network id of the pending target, looked up again on each call so the cleanse follows
        /// the same player.
        /// </summary>
        private static ZDOID s_target = ZDOID.None;

        /// <summary>
        /// Example: another living player at 2.9 m passes; at 3.1 m, at a NaN distance or when the
        /// target is the caster, the check fails.
        /// </summary>
        internal static bool Eligible(bool isPlayer, bool isSelf, bool dead, float dist)
            => isPlayer && !isSelf && !dead && !float.IsNaN(dist) && dist <= Range;

        /// <summary>Zwykły, żywy gracz w celowniku w zasięgu.</summary>
        internal static Player Aimed(Player p)
        {
            if (p == null) return null;
            Character hover = null;
            // A failing hover lookup is logged and treated as no target.
            try { hover = p.GetHoverCreature(); }
            catch (Exception e) { MagiaLog.Site("DagazPlayerCleanse.Aimed", e); }
            var target = hover as Player;
            if (target == null) return null;
            return Eligible(true, target == p, target.IsDead(),
                Vector3.Distance(p.transform.position, target.transform.position)) ? target : null;
        }

        /// <summary>Tick z graczem w celowniku: zwraca true, gdy reakcja
        /// została użyta. Wskazanie „E: Oczyść gracza" w podpowiedzi.</summary>
        internal static bool Tick(Player p, bool eHeld)
        {
            // Only the call where E goes from up to down counts, so holding E never repeats the
            // action; s_prevE is updated before any early return.
            bool press = eHeld && !s_prevE;
            s_prevE = eHeld;

            Player target = Aimed(p);
            // While pending, input is consumed on every call and the aimed target is ignored;
            // Pending tracks the stored target instead.
            if (s_pend)
            {
                Pending(p);
                return true;
            }

            // Returning false tells the caller the reaction was not used.
            if (target == null)
            {
                MagiaHintHud.Clear(HintKey);
                return false;
            }
            // The hint stays up on every call while a target is aimed, pressed or not.
            MagiaHintHud.Set(HintKey, "<color=#F0D78A>E: Oczyść gracza</color>", 36f);
            if (!press) return false;
            // If the E key is not available to Dagaz the press is ignored; otherwise Dagaz claims
            // it.
            if (!MagiaUseTarget.SelfMayUseE(p, "Dagaz")) return false;
            MagiaUseTarget.Claim(p, "Dagaz");
            string why;
            // Only checks that a charge is available; the charge itself is spent in Finish.
            if (!MagiaCharges.CanSpend("Dagaz", out why))
            {
                if (why != null) p.Message(MessageHud.MessageType.Center, why);
                return true;
            }
            ZNetView view = target.GetComponent<ZNetView>();
            // Returns true even when the target has no valid network view, so the press is still
            // consumed.
            if (view == null || !view.IsValid()) return true;
            // With cast flow on, the target id and timers are stored and energy is gathered over
            // later calls instead of being paid now.
            if (MagiaCastFlow.DagazOn)
            {
                s_pend = true;
                s_e = 0f;
                s_start = s_prog = Time.time;
                s_target = view.GetZDO().m_uid;
                Pending(p);
                return true;
            }
            // Without cast flow the full 20 is checked and paid from energy at once.
            if (!MagiaEnergy.HaveRaw(p, CastCost))
            {
                p.Message(MessageHud.MessageType.Center, "Za mało eitru na oczyszczenie.");
                return true;
            }
            MagiaEnergy.Pay(p, CastCost, EnergyUse.Cast);
            Finish(p, target);
            return true;
        }

        /// <summary>
        /// Runs once per Tick while pending. Example: starting at 100 s, it gives up at 120 s at
        /// the latest, or after 103.5 s if the last gain was at 100.5 s, or when the caster or
        /// target dies, the target cannot be found or it moves beyond 4 m. Giving up calls
        /// Stop(true), which passes gathered energy to MagiaCastFlow.Cancel.
        /// </summary>
        private static void Pending(Player p)
        {
            Player target = null;
            try
            {
                GameObject t = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(s_target) : null;
                target = t != null ? t.GetComponent<Player>() : null;
            }
            catch (Exception e) { MagiaLog.Site("DagazPlayerCleanse.Find", e); }
            bool valid = p != null && !p.IsDead() && target != null && Eligible(true, target == p, target.IsDead(),
                             Vector3.Distance(p.transform.position, target.transform.position) - 1f) &&
                         Time.time - s_start <= CastWindow && Time.time - s_prog <= 3f;
            if (!valid)
            {
                Stop(true);
                return;
            }
            // Grant decides how much flow to hand over now, given what is gathered and the 20
            // needed; any positive grant also resets the 3 s stall timer.
            float grant = MagiaCastFlow.Grant("DagazE", s_e, CastCost);
            if (grant > 0f) { s_e = CastFlowRules.Add(s_e, grant); s_prog = Time.time; }
            // Until Complete holds, the hint shows gathered over needed.
            if (!CastFlowRules.Complete(s_e, CastCost))
            {
                MagiaHintHud.Set(HintKey, "<color=#F0D78A>Oczyszczenie gracza  •  przepływ " + s_e.ToString("0") +
                                          " / " + CastCost.ToString("0") + " Y</color>", 36f);
                return;
            }
            // Stop(false) comes before Finish so the completed energy is not passed to Cancel.
            Stop(false);
            Finish(p, target);
        }

        /// <summary>
        /// Spends the Dagaz charge and, only if that succeeds, cleanses the target through
        /// DagazWash.Clear, plays the tone, counts the cleanse and reports it; a failed spend
        /// returns without a message.
        /// </summary>
        private static void Finish(Player p, Player target)
        {
            string why;
            if (!MagiaCharges.TrySpend("Dagaz", out why)) return;
            DagazWash.Clear(target);
            try
            {
                MagiaSoftTone.Play(MagiaSoftTone.Voice.Dagaz, target.transform.position, true,
                    RuneOfDagazPlugin.SoundGain());
            }
            catch (Exception e) { MagiaLog.Site("DagazPlayerCleanse.Tone", e); }
            Done++;
            p.Message(MessageHud.MessageType.Center, "Oczyszczenie: " + target.GetPlayerName());
            // Throttled to one line per 5 s under its key.
            MagiaLog.Throttled("dagaz.gracz", "Dagaz (0.40.602): E – oczyszczono gracza " + target.GetPlayerName(),
                5f, LogLevel.Info);
        }

        /// <summary>
        /// With scatter true, gathered energy goes to MagiaCastFlow.Cancel. When pending, the
        /// DagazE grant is released. In every case the state and hint are then reset, so calling it
        /// while idle only clears fields and the hint.
        /// </summary>
        internal static void Stop(bool scatter)
        {
            if (s_pend && scatter && s_e > 0f) MagiaCastFlow.Cancel(s_e);
            if (s_pend) MagiaCastFlow.Release("DagazE");
            s_pend = false;
            s_e = 0f;
            s_target = ZDOID.None;
            MagiaHintHud.Clear(HintKey);
        }
    }

    /// <summary>Gaszenie słupów dymu: komponent Smoke ma statyczną listę s_smoke
    /// wszystkich słupów dymu, a spawnerom dymu zeruje się licznik czasu.</summary>
    internal static class DagazSmoke
    {
        /// <summary>
        /// Set on the first Init call, before reflection runs, so lookups are attempted only once
        /// even if they fail.
        /// </summary>
        private static bool s_ready;
        /// <summary>
        /// Game types found by name in assembly_valheim; null if the name does not resolve.
        /// </summary>
        private static Type s_smoke, s_spawner;
        private static System.Reflection.FieldInfo s_list, s_fade, s_spawnTime, s_interval;
        private static System.Reflection.MethodInfo s_startFade;
        /// <summary>
        /// Counts of fade-out calls and spawner resets, growing across all Clear calls.
        /// </summary>
        internal static int Faded, Spawners;
        /// <summary>
        /// Hash of the status effect name that Clear removes from the local player.
        /// </summary>
        private static readonly int s_smokedHash = "Smoked".GetStableHashCode();
        /// <summary>
        /// Spawners found by the last scan, reused between scans.
        /// </summary>
        private static UnityEngine.Object[] s_spawners = new UnityEngine.Object[0];
        private static float s_nextSpawnerScan;

        /// <summary>
        /// True when the members needed to fade smoke columns were all found.
        /// </summary>
        internal static bool Ready => s_smoke != null && s_list != null && s_startFade != null;

        internal static void Init()
        {
            if (s_ready) return;
            s_ready = true;
            try
            {
                s_smoke = Type.GetType("Smoke, assembly_valheim");
                s_spawner = Type.GetType("SmokeSpawner, assembly_valheim");
                if (s_smoke != null)
                {
                    const BindingFlags a = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
                    // Read with a null instance in Clear, so only a static field yields the list.
                    s_list = s_smoke.GetField("s_smoke", a);
                    s_fade = s_smoke.GetField("m_fadetime", a);
                    // Only the parameterless StartFadeOut overload is looked up.
                    s_startFade = s_smoke.GetMethod("StartFadeOut", a, null, Type.EmptyTypes, null);
                }
                if (s_spawner != null)
                {
                    const BindingFlags a = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
                    s_spawnTime = s_spawner.GetField("m_time", a);
                    s_interval = s_spawner.GetField("m_interval", a);
                }
            }
            catch (Exception e) { RuneOfDagazPlugin.Log?.LogWarning("Dagaz dym: " + e.Message); }
        }

        /// <summary>
        /// Each stage has its own try, so a failure in one still lets the next run. Smoke columns
        /// use a vertical window from 2 m below the centre to radius + 6 above; spawners and the
        /// player are tested horizontally only.
        /// </summary>
        internal static void Clear(Vector3 center, float radius)
        {
            Init();
            if (s_smoke == null || s_list == null) return;
            float r2 = radius * radius;
            try
            {
                // Słupy dymu: skracamy czas gaśnięcia i startujemy im fadeout,
                // żeby zniknęły płynnie.
                var arr = s_list.GetValue(null) as System.Collections.IList;
                if (arr != null)
                    for (int i = arr.Count - 1; i >= 0; i--)
                    {
                        var sm = arr[i] as Component;
                        if (sm == null) continue;
                        Vector3 d = sm.transform.position - center;
                        if (d.y < -2f || d.y > radius + 6f) continue;
                        d.y = 0f;
                        // Squared distances avoid a square root: with radius 5, r2 is 25, and a
                        // column 3 m and 4 m off on the ground axes gives exactly 25, which still
                        // counts.
                        if (d.sqrMagnitude > r2) continue;
                        try
                        {
                            // Czas gaśnięcia tylko skracamy do 0,5 s, nigdy w górę.
                            if (s_fade != null && Convert.ToSingle(s_fade.GetValue(sm)) > 0.5f)
                                s_fade.SetValue(sm, 0.5f);
                        }
                        catch (Exception e) { MagiaLog.Site("DagazSmoke.Clear#1", e); }
                        // Faded grows only when this step does not throw.
                        try { s_startFade?.Invoke(sm, null); Faded++; }
                        catch (Exception e) { MagiaLog.Site("DagazSmoke.Clear#2", e); }
                    }
            }
            catch (Exception e) { MagiaLog.Site("DagazSmoke.Clear#3", e); }

            // Spawnerów dymu szukamy najwyżej co 1 s, a zasięg sprawdzamy przez
            // kwadrat odległości.
            try
            {
                if (s_spawner != null && Time.time >= s_nextSpawnerScan)
                {
                    s_nextSpawnerScan = Time.time + 1f;
                    // Between scans, newly created spawners are missed, and destroyed ones compare
                    // equal to null and are skipped below.
                    s_spawners = UnityEngine.Object.FindObjectsByType(s_spawner, FindObjectsSortMode.None);
                }
                if (s_spawnTime != null)
                {
                    foreach (UnityEngine.Object o in s_spawners)
                    {
                        var sp = o as Component;
                        if (sp == null) continue;
                        Vector3 d = sp.transform.position - center;
                        d.y = 0f;
                        if (d.sqrMagnitude > r2) continue;
                        s_spawnTime.SetValue(sp, 0f);   // zeruje licznik do kolejnego słupa
                        Spawners++;
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("DagazSmoke.Clear#4", e); }

            // Status gracza "dym ogniska" znika, gdy gracz stoi w zasięgu.
            try
            {
                Player lp = Player.m_localPlayer;
                if (lp != null)
                {
                    Vector3 d = lp.transform.position - center;
                    d.y = 0f;
                    // Only a local player within the horizontal radius loses the effect; a missing
                    // status manager is skipped.
                    if (d.sqrMagnitude <= r2) lp.GetSEMan()?.RemoveStatusEffect(s_smokedHash, true);
                }
            }
            catch (Exception e) { MagiaLog.Site("DagazSmoke.Clear#5", e); }
        }
    }
}
