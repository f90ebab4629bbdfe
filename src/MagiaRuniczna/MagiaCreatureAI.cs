/*
 * Adds behaviour to the game's creature AI through Harmony patches and a hidden once-per-second
 * ticker. Non-boss monsters flee at low health. Same-prefab monsters nearby are roused when a
 * player hits one of their kind. Weak creatures flee configured active rune circles until a
 * break-through timer wears the zone down. The local player takes less creature damage inside
 * Shelter circles, rune casting makes noise, extra monsters chasing one player circle wider, and
 * alerted animals calm down. Apply must run first, since it binds the config entries the handlers
 * read, resolves the reflected AI methods and installs the patches and ticker.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // 0.42.152: stwory choc troche mysla.
    //  - ucieczka: stworek ranny (ponizej progu zycia, nie boss) ucieka i wraca,
    //  - stado: zaatakowany stwor woli pobratymcow z okolicy,
    //  - okrazanie: kilku napastnikow na jednego gracza – reszta krazy, nie kolejkuje,
    //  - hałas runy: rzucenie to halas slyszany dalej,
    //  - strach: slabe stwory i zwierzeta omijaja czynne kregi run,
    //  - zwierzeta wracaja: spłoszona sarna nie stoi w kole godzinami.
    // Wszystko tu, przez nadpisania Harmony – zadnej ingerencji w miecz/laguz.
    internal static class MagiaCreatureAI
    {
        /// <summary>
        /// Feature toggles, bound in Apply; the handlers treat a null entry the same as a disabled
        /// one.
        /// </summary>
        internal static ConfigEntry<bool> FleeOn, PackOn, FlankOn, NoiseOn, FearOn,
            LureOn, CalmOn;
        /// <summary>
        /// FleeHp is a fraction of health, PackR and NoiseR are metres, FearHp caps max health,
        /// BreakSec is the break-through time in seconds and ShelterMul is a damage multiplier.
        /// </summary>
        internal static ConfigEntry<float> FleeHp, PackR, NoiseR, FearHp, BreakSec, ShelterMul;
        internal static ConfigEntry<string> FearKinds;
        /// <summary>
        /// Holds the FearKinds string that s_fear was last built from, so the list is reparsed only
        /// when the setting text changes.
        /// </summary>
        private static string s_fearRaw;
        /// <summary>
        /// Looked up by name through reflection and may be null; a null s_flee turns fear off, a
        /// null s_setAlerted turns calming off, and the other two are called with ?.Invoke.
        /// </summary>
        private static MethodInfo s_setTarget, s_wakeup, s_flee, s_setAlerted;
        private static readonly HashSet<RuneCircleCore.CircleKind> s_fear = new HashSet<RuneCircleCore.CircleKind>();
        /// <summary>
        /// Maps a monster's instance id to the Time.time before which it may not call its pack
        /// again.
        /// </summary>
        private static readonly Dictionary<int, float> s_packAt = new Dictionary<int, float>();

        /// <summary>
        /// Binds every config entry before any patch is installed, because the patched methods and
        /// the ticker read these entries as soon as they run.
        /// </summary>
        internal static void Apply(Harmony h, ConfigFile cfg)
        {
            try
            {
                FleeOn = cfg.Bind("SI stworow", "UcieczkaRannychV1", true,
                    "0.42.152: ranny stwór (nie boss) ucieka przy niskim życiu i wraca po chwili.");
                FleeHp = cfg.Bind("SI stworow", "UcieczkaProgZyciaV1", 0.22f,
                    new ConfigDescription("0.42.152: próg życia ucieczki (0,22 = 22%).",
                        new AcceptableValueRange<float>(0.05f, 0.5f)));
                PackOn = cfg.Bind("SI stworow", "WolanieStadaV1", true,
                    "0.42.152: zaatakowany stwór woła pobratymców z okolicy.");
                PackR = cfg.Bind("SI stworow", "WolanieStadaPromienV1", 20f,
                    new ConfigDescription("0.42.152: promień wołania stada (m).",
                        new AcceptableValueRange<float>(5f, 50f)));
                FlankOn = cfg.Bind("SI stworow", "OkrazanieV1", true,
                    "0.42.152: kilku napastników na jednego gracza – poza najbliższym krążą wokół zamiast stać w kolejce.");
                NoiseOn = cfg.Bind("SI stworow", "MagiaHalasujeV1", true,
                    "0.42.152: rzucenie runy to hałas, który słyszą stwory.");
                NoiseR = cfg.Bind("SI stworow", "MagiaHalasZasiegV1", 25f,
                    new ConfigDescription("0.42.152: zasięg hałasu rzutu runy (m).",
                        new AcceptableValueRange<float>(5f, 60f)));
                FearOn = cfg.Bind("SI stworow", "StrachPrzedKregamiV1", true,
                    "0.42.152: słabe stwory i zwierzęta omijają czynne kręgi run z listy StrachPrzedKregamiRodzajeV1.");
                FearHp = cfg.Bind("SI stworow", "StrachPrzedKregamiMaxZycieV1", 150f,
                    new ConfigDescription("0.42.152: boją się stwory z najwyżej tyle maks. życia (bossy nigdy).",
                        new AcceptableValueRange<float>(10f, 2000f)));
                FearKinds = cfg.Bind("SI stworow", "StrachPrzedKregamiRodzajeV1", "Shelter",
                    "0.42.153 (Zenon: kręgi to pułapki, nie mury): które kręgi odstraszają – " +
                    "nazwy po przecinku: Shelter (Othala, dom), Wunjo, Jeran, Kenaz, Light " +
                    "(Sowilo), Fehu, Tiwaz, Berkano, Thurisaz. Domyślnie tylko Othala; reszta " +
                    "działa jak pułapka.");
                BreakSec = cfg.Bind("SI stworow", "StrachPrzelamanieSekV1", 90f,
                    new ConfigDescription("0.42.154: po ilu sekundach przy kręgu stwór przełamuje " +
                    "runę (strefa odpychania kurczy się do zera; po 60 s z dala opór wraca).",
                        new AcceptableValueRange<float>(5f, 600f)));
                ShelterMul = cfg.Bind("SI stworow", "OthalaOslonaV1", 0.5f,
                    new ConfigDescription("0.42.155 (Zenon): gracz w czynnym kręgu Othala dostaje " +
                    "od stworów tylko tę część obrażeń (0,5 = połowa).",
                        new AcceptableValueRange<float>(0f, 1f)));
                LureOn = cfg.Bind("SI stworow", "DzikieRunyWabiaV1", true,
                    "0.42.152: przy nierozbrojonej dzikiej runie co jakiś czas pojawia się stwór biomu.");
                CalmOn = cfg.Bind("SI stworow", "ZwierzetaWracajaV1", true,
                    "0.42.152: spłoszone zwierzę po 30 s przestaje być czujne i wraca w swoje okolice.");
                // Overloads are picked by exact parameter types, so a changed game signature
                // leaves the field null instead of throwing.
                s_setTarget = AccessTools.Method(typeof(MonsterAI), "SetTarget", new Type[] { typeof(Character) });
                s_wakeup = AccessTools.Method(typeof(MonsterAI), "Wakeup");
                s_flee = AccessTools.Method(typeof(BaseAI), "Flee", new Type[] { typeof(float), typeof(Vector3) });
                s_setAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted", new Type[] { typeof(bool) });
                Type t = typeof(MagiaCreatureAI);
                h.Patch(AccessTools.Method(typeof(MonsterAI), "Awake"), postfix: new HarmonyMethod(t, "MonsterAwake"));
                h.Patch(AccessTools.Method(typeof(MonsterAI), "OnDamaged"), postfix: new HarmonyMethod(t, "MonsterDamaged"));
                // One postfix serves the UpdateAI of both MonsterAI and AnimalAI, which is why
                // UpdateAIPost takes a BaseAI.
                h.Patch(AccessTools.Method(typeof(MonsterAI), "UpdateAI"), postfix: new HarmonyMethod(t, "UpdateAIPost"));
                h.Patch(AccessTools.Method(typeof(AnimalAI), "UpdateAI"), postfix: new HarmonyMethod(t, "UpdateAIPost"));
                // 0.42.155: oslona Othala – mniejsze obrazenia od stworow w czynnym kregu
                h.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"), prefix: new HarmonyMethod(t, "ShelterDamage"));
                // The ticker lives on its own object kept across scene loads, so flanking and
                // calming keep running after a level change.
                GameObject go = new GameObject("MagiaCreatureAI");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<Tick>();
                // The log line reports whether SetTarget and Flee were found, which tells whether
                // pack targeting and circle fear can work.
                MagiaRunicznaPlugin.Log?.LogInfo("[0.42.152] SI stworów: podpięte (cel " + (s_setTarget != null) + ", ucieczka " + (s_flee != null) + ")");
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCreatureAI.Apply", ex); }
        }

        // bossa nie tykamy (szefa w ucieczke / na wilcze gony psuje mecz)
        internal static bool Boss(Character c)
        {
            // A null character, or one whose check throws, counts as a boss, so every caller skips
            // creatures it cannot classify.
            try { return c == null || c.IsBoss(); } catch (Exception ex) { MagiaLog.Site("MagiaCreatureAI.Boss", ex); return true; }
        }

        /// <summary>
        /// Sets m_fleeIfLowHealth to FleeHp only when the monster has no positive value of its own,
        /// so monsters with their own threshold keep it; with the default 0.22 the setting
        /// describes fleeing below 22% health.
        /// </summary>
        private static void MonsterAwake(MonsterAI __instance)
        {
            try
            {
                if (FleeOn == null || !FleeOn.Value)
                {
                    return;
                }
                if (Boss(__instance.GetComponent<Character>()) || __instance.m_fleeIfLowHealth > 0f)
                {
                    return;
                }
                __instance.m_fleeIfLowHealth = FleeHp.Value;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCreatureAI.Awake", ex); }
        }

        private static void MonsterDamaged(MonsterAI __instance, Character attacker)
        {
            try
            {
                // Only hits from players rouse the pack; hits from other creatures are ignored.
                if (PackOn == null || !PackOn.Value || attacker == null || !attacker.IsPlayer())
                {
                    return;
                }
                // ten sam stwor dostaje wiele trafien – wolaj pobratymcow raz na 3 s
                int key0 = __instance.GetInstanceID();
                // Three-second cooldown per monster: hits at t=10, 11 and 13.5 call the pack at 10
                // and 13.5, because the first call set the limit to 13.
                if (s_packAt.TryGetValue(key0, out float until) && Time.time < until)
                {
                    return;
                }
                // Once more than 512 cooldowns are stored, all are dropped together, so some
                // monsters may call again sooner than 3 s.
                if (s_packAt.Count > 512)
                {
                    s_packAt.Clear();
                }
                s_packAt[key0] = Time.time + 3f;
                string me = Utils.GetPrefabName(__instance.gameObject);
                Vector3 p = __instance.transform.position;
                float r = PackR.Value;
                // Kin are other living, untamed, non-player characters with the same prefab name
                // within PackR of the injured monster.
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c.gameObject == __instance.gameObject || c.IsDead() || c.IsTamed() || c.IsPlayer())
                    {
                        continue;
                    }
                    if (Vector3.Distance(c.transform.position, p) > r || Utils.GetPrefabName(c.gameObject) != me)
                    {
                        continue;
                    }
                    MonsterAI ma = c.GetComponent<MonsterAI>();
                    if (ma == null)
                    {
                        continue;
                    }
                    // Every matching kin is alerted, but waking and retargeting onto the attacker
                    // happen only where this client owns that creature's network view.
                    ma.Alert();
                    // SetTarget tylko u wlasciciela ZNetView
                    ZNetView zn = c.GetComponent<ZNetView>();
                    if (zn != null && zn.IsValid() && zn.IsOwner())
                    {
                        s_wakeup?.Invoke(ma, null);
                        s_setTarget?.Invoke(ma, new object[] { attacker });
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCreatureAI.Pack", ex); }
        }

        // 0.42.154: przelamanie – stwor przy kregu zbiera czas bliskosci; strefa
        // odpychania kurczy sie liniowo do zera przez BreakSec sekund, a po 60 s
        // z dala licznik sie zeruje.
        private static readonly Dictionary<int, Exp> s_exp = new Dictionary<int, Exp>();
        /// <summary>
        /// Sec is the total time spent near a feared circle and Last is the Time.time of the latest
        /// frame spent near one.
        /// </summary>
        private struct Exp { public float Sec, Last; }

        /// <summary>
        /// Runs after each creature AI update and makes a weak creature flee when it stands inside
        /// the shrunken repel zone of a feared circle.
        /// </summary>
        private static void UpdateAIPost(BaseAI __instance, float dt)
        {
            try
            {
                if (FearOn == null || !FearOn.Value || s_flee == null)
                {
                    return;
                }
                Character c = __instance.GetComponent<Character>();
                // Only untamed, non-boss creatures whose max health is at most FearHp are
                // affected.
                if (c == null || Boss(c) || c.IsTamed() || c.GetMaxHealth() > FearHp.Value)
                {
                    return;
                }
                Vector3 pos = c.transform.position;
                Vector3 from = Vector3.zero;
                bool hit = false, near = false;
                // 0.42.155: lista rodzajow z konfigu, parsowana tylko przy zmianie
                if (s_fearRaw != FearKinds.Value)
                {
                    // Tokens are trimmed and parsed case-insensitively and unknown names are
                    // dropped, so "shelter, Kenaz, foo" gives Shelter and Kenaz.
                    s_fearRaw = FearKinds.Value;
                    s_fear.Clear();
                    foreach (string tok in (s_fearRaw ?? "").Split(','))
                    {
                        if (Enum.TryParse<RuneCircleCore.CircleKind>(tok.Trim(), true, out var k))
                        {
                            s_fear.Add(k);
                        }
                    }
                }
                // An empty or fully invalid list turns fear off entirely.
                if (s_fear.Count == 0)
                {
                    return;
                }
                int key = __instance.GetInstanceID();
                float now = Time.time;
                s_exp.TryGetValue(key, out Exp e);
                // A creature with no near frame for more than 60 s starts again with full
                // resistance; a new entry has Last 0, so it also starts at zero.
                if (now - e.Last > 60f) { e.Sec = 0f; }  // 60 s z dala – opor wraca
                // The wait is at least 5 s, and left is the remaining share of the zone: with
                // BreakSec 90 and 45 s spent near a circle, left is 0.5 and a 10 m circle repels
                // only within 6 m.
                float wait = Mathf.Max(5f, BreakSec.Value);
                float left = Mathf.Clamp01(1f - e.Sec / wait);
                // The callback returns false on the first circle that repels this creature and
                // true otherwise.
                RuneCircleCore.ForEachActive(sl =>
                {
                    if (!s_fear.Contains(sl.Kind))   // 0.42.155: lista wybiera rodzaje
                    {
                        return true;
                    }
                    float d = Vector3.Distance(sl.Pos, pos);
                    // The near band reaches 12 m beyond the radius, wider than the repel zone, so
                    // time also builds while a creature hangs around just outside.
                    if (d < sl.Radius + 12f) { near = true; }
                    // zasiegi efektow sa wieksze niz odpychanie (FX > 2 m)
                    if (d < (sl.Radius + 2f) * left)
                    {
                        from = sl.Pos;
                        hit = true;
                        return false;
                    }
                    return true;
                });
                // Time builds and the entry is stored only on near frames, so Last marks the
                // latest frame spent close to a circle.
                if (near)
                {
                    e.Sec += dt;
                    e.Last = now;
                    s_exp[key] = e;
                    if (s_exp.Count > 512) { s_exp.Clear(); }
                }
                if (hit)
                {
                    // Flee gets the frame time and the repelling circle's centre as the point to
                    // run from.
                    s_flee.Invoke(__instance, new object[] { dt, from });
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCreatureAI.Fear", ex); }
        }

        // 0.42.155: Othala to dom – slabsze stwory przez strach nie wchodza w krag,
        // mocniejsze moga. Lokalny gracz w czynnym kregu Othala dostaje od stworow
        // tylko czesc obrazen (ShelterMul, 0,5 = polowa). Prefix na RPC_Damage.
        private static void ShelterDamage(Character __instance, HitData hit)
        {
            try
            {
                // Only damage to the local player is reduced, and only when the attacker is a
                // creature that is neither a player nor tamed.
                if (ShelterMul == null || hit == null || __instance == null || !__instance.IsPlayer()
                    || __instance != Player.m_localPlayer)
                {
                    return;
                }
                Character att = hit.GetAttacker();
                if (att == null || att.IsPlayer() || att.IsTamed())
                {
                    return;
                }
                Vector3 p = __instance.transform.position;
                bool inside = false;
                RuneCircleCore.ForEachActive(sl =>
                {
                    // Any active Shelter circle counts, whatever FearKinds lists, once the player
                    // is within its radius, edge included.
                    if (sl.Kind == RuneCircleCore.CircleKind.Shelter && Vector3.Distance(sl.Pos, p) <= sl.Radius)
                    {
                        inside = true;
                        return false;
                    }
                    return true;
                });
                if (inside)
                {
                    // The hit is scaled by ShelterMul: 0.5 halves it and 0 cancels it.
                    hit.ApplyModifier(ShelterMul.Value);
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCreatureAI.Shelter", ex); }
        }

        // 0.42.152: halas rzutu runy
        internal static void OnCast()
        {
            try
            {
                // Casting adds noise of radius NoiseR at the local player; without a local player
                // nothing happens.
                if (NoiseOn != null && NoiseOn.Value && Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.AddNoise(NoiseR.Value);
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCreatureAI.Noise", ex); }
        }

        /// <summary>
        /// Runs flanking and calming once per second rather than every frame.
        /// </summary>
        private class Tick : MonoBehaviour
        {
            private float _next;
            /// <summary>
            /// Original circling interval, duration and distance of each reassigned monster, kept
            /// so Restore can put them back.
            /// </summary>
            private readonly Dictionary<MonsterAI, float[]> _orig = new Dictionary<MonsterAI, float[]>();
            /// <summary>
            /// Maps each alerted animal to the Time.time at which it was first seen alerted.
            /// </summary>
            private readonly Dictionary<AnimalAI, float> _scared = new Dictionary<AnimalAI, float>();

            private void Update()
            {
                if (Time.time < _next)
                {
                    return;
                }
                _next = Time.time + 1f;
                try
                {
                    Flank();
                    Calm();
                }
                catch (Exception ex) { MagiaLog.Site("MagiaCreatureAI.Tick", ex); }
            }

            /// <summary>
            /// Groups live, untamed, non-boss monsters that this client owns by their player
            /// target; the nearest one in each group keeps its normal settings and the rest circle.
            /// </summary>
            private void Flank()
            {
                if (FlankOn == null)
                {
                    return;
                }
                Dictionary<Character, List<MonsterAI>> dict = new Dictionary<Character, List<MonsterAI>>();
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || MagiaCreatureAI.Boss(c))
                    {
                        continue;
                    }
                    MonsterAI ma = c.GetComponent<MonsterAI>();
                    if (ma == null)
                    {
                        continue;
                    }
                    ZNetView zn = c.GetComponent<ZNetView>();
                    if (zn == null || !zn.IsValid() || !zn.IsOwner())
                    {
                        continue;
                    }
                    Character t = ma.GetTargetCreature();
                    // Monsters with no player target, or with flanking turned off, get their saved
                    // values back, so disabling FlankOn undoes the change on the next tick.
                    if (t == null || !t.IsPlayer() || !FlankOn.Value)
                    {
                        Restore(ma);
                        continue;
                    }
                    if (!dict.TryGetValue(t, out List<MonsterAI> l))
                    {
                        dict[t] = l = new List<MonsterAI>();
                    }
                    l.Add(ma);
                }
                foreach (KeyValuePair<Character, List<MonsterAI>> kv in dict)
                {
                    List<MonsterAI> ai = kv.Value;
                    Vector3 tp = kv.Key.transform.position;
                    // Sorts by distance to the target, so index 0 is the closest attacker.
                    ai.Sort((a, b) => Vector3.Distance(a.transform.position, tp).CompareTo(
                        Vector3.Distance(b.transform.position, tp)));
                    for (int i = 0; i < ai.Count; i++)
                    {
                        MonsterAI ma = ai[i];
                        if (i == 0 || ai.Count < 2)
                        {
                            Restore(ma);
                            continue;
                        }
                        // The originals are saved only the first time, so later ticks do not
                        // record the already changed values as originals.
                        if (!_orig.ContainsKey(ma))
                        {
                            _orig[ma] = new[] { ma.m_circleTargetInterval, ma.m_circleTargetDuration, ma.m_circleTargetDistance };
                        }
                        // poza najblizszym krążą szerzej i krócej przed wsadem
                        ma.m_circleTargetInterval = 3f + i;
                        ma.m_circleTargetDuration = 2.5f;
                        ma.m_circleTargetDistance = 3.5f + i * 0.5f;
                    }
                }
                // Once more than 256 monsters are stored, all saved originals are dropped at once.
                if (_orig.Count > 256)
                {
                    _orig.Clear();
                }
            }

            /// <summary>
            /// Does nothing for a monster that has no saved values.
            /// </summary>
            private void Restore(MonsterAI ai)
            {
                if (!_orig.TryGetValue(ai, out float[] o))
                {
                    return;
                }
                ai.m_circleTargetInterval = o[0];
                ai.m_circleTargetDuration = o[1];
                ai.m_circleTargetDistance = o[2];
                _orig.Remove(ai);
            }

            /// <summary>
            /// Clears the alert of animals this client owns once they have stayed alerted for more
            /// than 30 s.
            /// </summary>
            private void Calm()
            {
                if (CalmOn == null || !CalmOn.Value || s_setAlerted == null)
                {
                    return;
                }
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsPlayer() || c.IsDead())
                    {
                        continue;
                    }
                    AnimalAI ai = c.GetComponent<AnimalAI>();
                    if (ai == null)
                    {
                        continue;
                    }
                    ZNetView zn = c.GetComponent<ZNetView>();
                    if (zn == null || !zn.IsValid() || !zn.IsOwner())
                    {
                        continue;
                    }
                    // An animal that is no longer alerted loses its timer, so a later scare starts
                    // counting from zero.
                    if (!ai.IsAlerted())
                    {
                        _scared.Remove(ai);
                        continue;
                    }
                    // The first tick that finds an animal alerted only starts its timer.
                    if (!_scared.TryGetValue(ai, out float t0))
                    {
                        _scared[ai] = Time.time;
                        continue;
                    }
                    // Ticks come once per second, so the alert clears on the first tick more than
                    // 30 s after the timer started.
                    if (Time.time - t0 > 30f)
                    {
                        s_setAlerted.Invoke(ai, new object[] { false });
                        _scared.Remove(ai);
                    }
                }
                // Once more than 256 animals are stored, all timers are dropped, so those animals
                // start counting again.
                if (_scared.Count > 256)
                {
                    _scared.Clear();
                }
            }
        }
    }
}
