/*
 * Extends the rune's item tooltip with a Polish description of its powers. Draws a spinning orange
 * aura at the chest of a player who has Uruz active, and mirrors that aura to other clients.
 * Applies a timed bleed to targets hit in melee. TooltipPatch.TryApply and UruzBleed.Apply must be
 * called with a Harmony instance to install their hooks. The aura is driven by outside calls to
 * Sync for the local player and, after RegisterPeer, by peer messages for others; bleeds from the
 * Uruz hit hook and from enchanted weapons share one static table, ticked by a single persistent
 * object created on first use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RuneOfUruz
{
    // Opis runy w podpowiedzi przedmiotu (ItemData.GetTooltip).
    internal static class TooltipPatch
    {
        /// <summary>
        /// Finds ItemData's tooltip method by signature: a static GetTooltip returning string whose
        /// first two parameters are ItemData and int, with any further parameters allowed. If
        /// nothing matches, or patching throws, only a warning is logged and tooltips stay
        /// unchanged.
        /// </summary>
        public static void TryApply(Harmony harmony)
        {
            try
            {
                MethodInfo m = typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    .FirstOrDefault(x => x.Name == "GetTooltip" && x.ReturnType == typeof(string)
                        && x.GetParameters().Length >= 2 && x.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData)
                        && x.GetParameters()[1].ParameterType == typeof(int));
                if (m == null) { RuneOfUruzPlugin.Log.LogWarning("Brak GetTooltip."); return; }
                harmony.Patch(m, postfix: new HarmonyMethod(typeof(TooltipPatch), nameof(Postfix)));
            }
            catch (Exception e) { RuneOfUruzPlugin.Log.LogWarning("Patch opisu: " + e.Message); }
        }

        /// <summary>
        /// Harmony postfix that appends the rune text to the finished tooltip string. __args holds
        /// the original arguments in order, so index 0 is the item and index 1 the quality. If
        /// index 1 is not an int, the item's own m_quality is used, then ClampLevel clamps it. The
        /// Polish culture prints fractional values with a decimal comma, e.g. 7.5 as "7,5".
        /// </summary>
        private static void Postfix(ref string __result, object[] __args)
        {
            try
            {
                ItemDrop.ItemData item = __args[0] as ItemDrop.ItemData;
                // Non-rune items keep their tooltip unchanged.
                if (!RuneOfUruzPlugin.IsRune(item)) return;
                int lvl = RuneOfUruzPlugin.ClampLevel(__args[1] is int ? (int)__args[1] : item.m_quality);
                float eitrCost = RuneOfUruzPlugin.CastEitrCost();
                var inv = CultureInfo.GetCultureInfo("pl-PL");
                // Level 4 and above replaces the closing line with four lines on the ultimate
                // power; the carrying-cost wording depends on whether MagiaEnergyUruz is on. Lower
                // levels get a single line saying Uruz spends no eitr except for carrying.
                __result += "\n\n<color=#E8C86A>Uruz</color>"
                    + string.Format(" · bez limitu czasu · start {0:0} eitru", eitrCost)
                    + "\n<color=yellow>E</color> (przytrzymaj i puść) – Szał na "
                    + RuneOfUruzPlugin.FrenzySeconds().ToString("0") + " s: +"
                        + RuneOfUruzPlugin.FrenzyMinDmg().ToString("0.#", inv) + "–"
                        + RuneOfUruzPlugin.FrenzyMaxDmg().ToString("0.#", inv) + "% obrażeń bronią (bez łuków, kusz i magii), "
                        + RuneOfUruzPlugin.FrenzyMinHp().ToString("0.#", inv) + "–"
                        + RuneOfUruzPlugin.FrenzyMaxHp().ToString("0.#", inv) + "% maks. zdrowia co 2 s (nigdy poniżej 5); dłuższe trzymanie = silniejszy Szał; pierwszy Szał włącza Uruz"
                    + "\n<color=yellow>lewy przycisk myszy</color> (przytrzymaj i puść) – pchnięcie grawitacyjne (±25° do przodu), "
                        + RuneOfUruzPlugin.PushRangeMin().ToString("0") + "–"
                        + RuneOfUruzPlugin.PushRangeMax().ToString("0") + " m, "
                        + RuneOfUruzPlugin.PushDmgMin().ToString("0") + "–"
                        + RuneOfUruzPlugin.PushDmgMax().ToString("0") + " obrażeń obuchowych, odrzut i zachwianie, "
                        + RuneOfUruzPlugin.PushCostMin().ToString("0") + "–"
                        + RuneOfUruzPlugin.PushCostMax().ToString("0") + " Y, odnowienie "
                        + RuneOfUruzPlugin.PushCooldown().ToString("0") + " s"
                    + "\n<color=yellow>długie LPM</color> (0,8 s) na przedmiocie lub małej istocie do 10 m –"
                        + " telekineza: około 2 Y/s, do 30 s; celownik z tolerancją 0,35 m; kółko – dalej / bliżej (2–10 m); puść – upuść; przytrzymaj PPM – nasycenie rzutu 12–22 m, puść – rzuć (20–60 obrażeń od ciężaru; Szał nie wpływa); PPM w Szale – koniec Szału"
                    + "\nSzał na pełnym nasyceniu (30 Y) – +" + RuneOfUruzPlugin.SatCarry().ToString("0")
                        + " udźwigu, póki trwa (osobno od zbroi Uruz)"
                    + "\n<color=yellow>Prawy przycisk</color> przytrzymaj przez 1,5 sekundy, gdy Uruz jest wybrane – zdejmij Uruz"
                    + (lvl >= 4
                        ? (MagiaRuniczna.MagiaEnergyUruz.On
                            ? "\nMoc ostateczna: noszenie ciężaru ponad udźwig (1 Y z przepływu na sekundę za każde 50 nadwyżki; brak przepływu gasi Uruz po łasce)"
                            : "\nMoc ostateczna: noszenie ciężaru ponad udźwig (nadwyżka × 0,1 eitru na sekundę; brak eitru przez 3 sekundy gasi Uruz)")
                          + "\nSiła Uruz – zadajesz o 5% więcej obrażeń (dodaje się do innych premii), odporność na obrażenia +5%"
                          + "\nWspólny ciężar: celuj w sojusznika i przytrzymaj E (do 2 osób, około 10 m)"
                          + "\nWięź z Eihwaz: noszenie ciężaru o 30% taniej"
                        : "\nPoza noszeniem ciężaru Uruz nie zużywa eitru sama z siebie");
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfUruz/TooltipPatch.Postfix#1", e); }
        }
    }

    // Aura Uruz: pomarańczowe promienie i światło wokół piersi gracza.
    internal sealed class UruzAura : MonoBehaviour
    {
        /// <summary>
        /// Number of rays, each with its own LineRenderer; also sets the 60° spacing between them
        /// in Update.
        /// </summary>
        private const int  Count  = 6;
        /// <summary>
        /// Points per ray; positionCount is set to this and Update writes exactly this many.
        /// </summary>
        private const int  Segs   = 6;
        /// <summary>
        /// Height above the owner's origin where the rays start and the light sits.
        /// </summary>
        private const float Chest = 1.22f;
        /// <summary>
        /// The single aura of the local player; cleared in OnDestroy so ShowLocal can rebuild it.
        /// </summary>
        private static UruzAura s_local;
        /// <summary>
        /// Last on/off state broadcast to peers, used to skip repeated messages.
        /// </summary>
        private static bool     s_peerOn;
        /// <summary>
        /// Earliest time another unchanged "on" message may go out, at most one every 1.5 s unless
        /// the state or fill changes.
        /// </summary>
        private static float    s_nextPeer;

        /// <summary>
        /// Routes incoming UruzAura peer messages to OnPeer; remote auras cannot appear before this
        /// runs.
        /// </summary>
        internal static void RegisterPeer()
        {
            MagiaRuniczna.MagiaPeerFx.Register(MagiaRuniczna.MagiaPeerFx.Kind.UruzAura, OnPeer);
        }

        /// <summary>
        /// Acts only for the local player. Fill is poured resource divided by PourCapEitr, e.g. 15
        /// of 30 gives 0.5; it stays 0 when the cap is 1 or less or the effect is missing. The
        /// local visual is updated first. A peer message is sent when the state flips, when fill
        /// moved by more than 0.06, or after 1.5 s while on. Repeated "off" calls send nothing
        /// after the first.
        /// </summary>
        internal static void Sync(Player p, bool on)
        {
            if (p == null || p != Player.m_localPlayer) return;
            float fill = 0f;
            if (on)
            {
                SE_Uruz se = UruzEffects.Get(p);
                float total = se != null ? se.PourCapEitr : 0f;
                if (total > 1f) fill = Mathf.Clamp01(se.m_resPoured / total);
            }
            ShowLocal(p, on);
            if (s_local != null) s_local._fill = fill;
            // s_sentFill starts at -1, so the first call always counts as a fill change, since any
            // fill in 0..1 differs from it by at least 1.
            bool refill = Mathf.Abs(fill - s_sentFill) > 0.06f;
            if (on == s_peerOn && on && Time.time < s_nextPeer && !refill) return;
            if (!on && !s_peerOn) return;
            s_peerOn = on;
            s_sentFill = fill;
            s_nextPeer = Time.time + 1.5f;
            try
            {
                ZPackage pkg = MagiaRuniczna.MagiaPeerFx.Begin(MagiaRuniczna.MagiaPeerFx.Kind.UruzAura);
                // Write order, bool then float, must match the reads in OnPeer.
                pkg.Write(on);
                pkg.Write(fill);
                MagiaRuniczna.MagiaPeerFx.Send(p, pkg);
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("UruzAura.Sync#1", e); }
        }

        /// <summary>
        /// The local player's own message is skipped because Sync already drew that aura. A failed
        /// bool read drops the message, while a failed fill read leaves fill at 0. One remote aura
        /// per player is kept, found among children including inactive ones.
        /// </summary>
        private static void OnPeer(Player p, ZPackage pkg)
        {
            if (p == null || p == Player.m_localPlayer) return;
            bool on = false;
            float fill = 0f;
            try { on = pkg.ReadBool(); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("UruzAura.L70", e); return; }
            try { fill = Mathf.Clamp01(pkg.ReadSingle()); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("UruzAura.OnPeer#1", e); }

            UruzAura existing = null;
            UruzAura[] all = p.GetComponentsInChildren<UruzAura>(true);
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && all[i]._remote) { existing = all[i]; break; }
            if (!on)
            {
                if (existing != null) UnityEngine.Object.Destroy(existing.gameObject);
                return;
            }
            if (existing == null)
            {
                GameObject go = new GameObject("UruzAuraRemote");
                go.transform.SetParent(p.transform, false);
                existing = go.AddComponent<UruzAura>();
                existing._remote = true;
                existing._owner = p;
            }
            // The remote aura lasts 4 s past the latest message and removes itself in Update if no
            // newer one arrives.
            existing._remoteUntil = Time.time + 4f;
            existing._fill = fill;
            existing.EnsureVisual();
        }

        /// <summary>
        /// Creates the local aura once per activation and destroys it on deactivation; calling with
        /// on while it exists does nothing.
        /// </summary>
        private static void ShowLocal(Player p, bool on)
        {
            if (!on)
            {
                if (s_local != null) Destroy(s_local.gameObject);
                s_local = null;
                return;
            }
            if (s_local != null) return;
            GameObject go = new GameObject("UruzAura");
            go.transform.SetParent(p.transform, false);
            s_local = go.AddComponent<UruzAura>();
            s_local._owner = p;
            s_local.EnsureVisual();
        }

        /// <summary>
        /// Remote auras destroy themselves here once their 4 s window lapses. Rays turn at 0.55
        /// rad/s and tilt upward by i % 3, giving y of 0.08, 0.29 or 0.50 before normalising.
        /// Length is 0.52 ± 0.14, times a pulse from 0.64 to 1.0, times a fill boost from 1 when
        /// empty to 2.6 when full.
        /// </summary>
        private void Update()
        {
            if (_remote && Time.time > _remoteUntil) { Destroy(gameObject); return; }
            if (_root == null) return;

            MagiaRuniczna.MagiaRuneFx.UruzShimmer(_root.transform.position, Mathf.Clamp01(_fill));

            float t = Time.time;
            float spin = t * 0.55f;
            float pulse = 0.82f + 0.18f * Mathf.Sin(t * 2.4f);
            float lenBoost = Mathf.Lerp(1f, 2.6f, Mathf.Clamp01(_fill));
            for (int i = 0; i < Count; i++)
            {
                LineRenderer lr = _lr[i];
                if (lr == null) continue;
                float ang = spin + i * (Mathf.PI * 2f / Count);
                float y = 0.08f + 0.42f * (i % 3) / 2f;
                float len = (0.52f + 0.14f * Mathf.Sin(t * 2.1f + i)) * pulse * lenBoost;
                lr.startWidth = Mathf.Lerp(0.055f, 0.11f, _fill);
                lr.endWidth = Mathf.Lerp(0.01f, 0.02f, _fill);
                Vector3 dir = new Vector3(Mathf.Cos(ang), y, Mathf.Sin(ang)).normalized;
                Vector3 o = new Vector3(0f, Chest, 0f);
                // k runs from 0 to 1 in steps of 0.2; the 0.04·k² term bends each tip up by at
                // most 0.04.
                for (int s = 0; s < Segs; s++)
                {
                    float k = s / (float)(Segs - 1);
                    Vector3 pt = o + dir * (len * k) + Vector3.up * (0.04f * k * k);
                    lr.SetPosition(s, pt);
                }
            }
            // The same gradient is rebuilt each frame and assigned to every ray: dark orange at
            // the root, brightening, then fading to fully transparent at the tip.
            _ck[0] = new GradientColorKey(new Color(0.72f, 0.28f, 0.04f), 0f);
            _ck[1] = new GradientColorKey(new Color(1f, 0.48f, 0.08f), 0.28f);
            _ck[2] = new GradientColorKey(new Color(1f, 0.62f, 0.16f), 0.62f);
            _ck[3] = new GradientColorKey(new Color(0.85f, 0.32f, 0.05f), 1f);
            _ak[0] = new GradientAlphaKey(0.15f, 0f);
            _ak[1] = new GradientAlphaKey(0.9f, 0.22f);
            _ak[2] = new GradientAlphaKey(0.45f, 0.62f);
            _ak[3] = new GradientAlphaKey(0f, 1f);
            _grad.SetKeys(_ck, _ak);
            for (int i = 0; i < Count; i++)
                if (_lr[i] != null) _lr[i].colorGradient = _grad;
            // Brightness rises from 0.28 when empty to 0.7 when full, with a ±0.08 flicker in step
            // with the ray pulse.
            if (_light != null)
                _light.intensity = Mathf.Lerp(0.28f, 0.7f, _fill) + 0.08f * Mathf.Sin(t * 2.4f);
        }

        /// <summary>
        /// Builds the rays and light once per aura; later calls return at the root check. The
        /// material is shared by all auras and created on first need; if neither shader is found it
        /// stays null. Rays use local space, so their points follow the owner's transform.
        /// </summary>
        private void EnsureVisual()
        {
            if (_root != null) return;
            _root = new GameObject("Glow");
            _root.transform.SetParent(transform, false);
            Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (s_mat == null && sh != null)
                s_mat = new Material(sh) { name = "UruzAuraGlow", hideFlags = HideFlags.HideAndDontSave };
            for (int i = 0; i < Count; i++)
            {
                GameObject go = new GameObject("Ray" + i);
                go.transform.SetParent(_root.transform, false);
                LineRenderer lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = s_mat;
                lr.useWorldSpace = false;
                lr.positionCount = Segs;
                lr.startWidth = 0.07f;
                lr.endWidth = 0.012f;
                lr.numCapVertices = 3;
                lr.alignment = LineAlignment.View;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                _lr[i] = lr;
            }
            GameObject light = new GameObject("Light");
            light.transform.SetParent(_root.transform, false);
            light.transform.localPosition = new Vector3(0f, Chest, 0f);
            _light = light.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(1f, 0.48f, 0.1f);
            _light.range = 3.2f;
            _light.intensity = 0.35f;
            _light.shadows = LightShadows.None;
            MagiaRuniczna.MagiaGraphics.Track(_light);
        }

        /// <summary>
        /// Clears the static handle only for the local aura, so destroying remote auras never
        /// affects it.
        /// </summary>
        private void OnDestroy()
        {
            if (s_local == this) s_local = null;
        }

        private Player _owner;
        /// <summary>
        /// True for auras created from peer messages; these expire on their own.
        /// </summary>
        private bool _remote;
        private float _remoteUntil;
        private GameObject _root;
        private readonly LineRenderer[] _lr = new LineRenderer[Count];
        private Light _light;
        private readonly Gradient _grad = new Gradient();
        private readonly GradientColorKey[] _ck = new GradientColorKey[4];
        private readonly GradientAlphaKey[] _ak = new GradientAlphaKey[4];
        private static Material s_mat;
        private static float s_sentFill = -1f;
        /// <summary>
        /// Share of the pour cap, 0 to 1; scales ray length, width and light.
        /// </summary>
        private float _fill;
    }

    // Krwawienie od ciosów wręcz przy aktywnym Uruz.
    internal class UruzBleed : MonoBehaviour
    {
        /// <summary>
        /// Indexed by rune level 1 to 4; index 0 is never read, since lookups clamp the level.
        /// Level 3, for example, gives 4 damage per second for 6 s.
        /// </summary>
        private static readonly float[] Dps  = { 0f, 2f, 3f, 4f, 5f };
        private static readonly float[] Secs = { 0f, 4f, 5f, 6f, 6f };
        /// <summary>
        /// Eitr paid for each melee hit that applies a bleed. BossMul halves bleed damage on
        /// bosses, and Tick is both the hit interval and the damage multiplier.
        /// </summary>
        internal const float EitrPerHit = 2f;
        internal const float BossMul    = 0.5f;
        internal const float Tick       = 1f;

        /// <summary>
        /// Persistent object whose Update ticks all bleeds; created on the first bleed.
        /// </summary>
        private static UruzBleed s_run;
        /// <summary>
        /// Set while a tick's own Damage call runs, so Prefix ignores those hits and a bleed never
        /// re-applies itself.
        /// </summary>
        private static bool      s_ticking;
        /// <summary>
        /// Count of bleeds applied or refreshed through the melee hook.
        /// </summary>
        internal static int      Applied;
        private sealed class Bleed { internal Character Ch; internal float Dps, Until, Next; }
        /// <summary>
        /// One entry per target, so a new hit updates the entry rather than stacking.
        /// </summary>
        private static readonly Dictionary<Character, Bleed> s_on = new Dictionary<Character, Bleed>();
        /// <summary>
        /// Keys to remove after iteration, since the dictionary cannot change inside the foreach.
        /// </summary>
        private static readonly List<Character> s_dead = new List<Character>();

        internal static float DpsFor(int level)  { return Dps[Mathf.Clamp(level, 1, 4)]; }
        internal static float SecsFor(int level) { return Secs[Mathf.Clamp(level, 1, 4)]; }

        /// <summary>
        /// Installs Prefix on Character.Damage(HitData); nothing is patched if that overload is not
        /// found.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            MethodInfo d = AccessTools.Method(typeof(Character), "Damage", new Type[] { typeof(HitData) });
            if (d != null) h.Patch(d, prefix: new HarmonyMethod(typeof(UruzBleed), nameof(Prefix)));
        }

        /// <summary>
        /// Pickaxes and Unarmed count as melee here along with the weapon skills.
        /// </summary>
        internal static bool IsMeleeSkill(Skills.SkillType s)
        {
            return s == Skills.SkillType.Swords || s == Skills.SkillType.Axes || s == Skills.SkillType.Clubs
                || s == Skills.SkillType.Knives || s == Skills.SkillType.Polearms || s == Skills.SkillType.Spears
                || s == Skills.SkillType.Unarmed || s == Skills.SkillType.Pickaxes;
        }

        // Gracz tylko przy PvP po obu stronach, oswojone zwierzę zawsze nietykalne.
        internal static bool TargetOk(bool isPlayer, bool tamed, bool bothPvp)
        {
            return !tamed && (!isPlayer || bothPvp);
        }

        /// <summary>
        /// The new expiry is counted from the current time for the rune level, e.g. level 2 at time
        /// 100 gives 105.
        /// </summary>
        internal static float Refresh(float oldUntil, float now, int level)
        {
            return now + SecsFor(level);
        }

        /// <summary>
        /// Runs before damage lands, for the local player's melee hits while Uruz is active. Eitr
        /// is paid before the bleed is recorded, so a hit that cannot be paid for gives no bleed. A
        /// repeat hit overwrites the rate and restarts the duration; a new entry deals its first
        /// tick 1 s after the hit. Example: level 4 on a boss gives 5 × 0.5 = 2.5 damage per second
        /// for 6 s.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (s_ticking || hit == null || __instance == null || hit.m_ranged) return;
                Player lp = Player.m_localPlayer;
                if (lp == null || __instance == (Character)lp) return;
                if (!hit.HaveAttacker() || hit.GetAttacker() != (Character)lp) return;
                if (!IsMeleeSkill(hit.m_skill) || hit.GetTotalDamage() <= 0.01f) return;
                SE_Uruz se = UruzEffects.Get(lp);
                if (se == null) return;
                Player victim = __instance as Player;
                // Players need PvP enabled on both sides; tamed creatures are never bled.
                if (!TargetOk(victim != null, __instance.IsTamed(), victim != null && lp.IsPVPEnabled() && victim.IsPVPEnabled())) return;

                // With MagiaEnergyUruzCost on, its TakeHit decides; otherwise eitr is checked
                // first, then paid.
                if (MagiaRuniczna.MagiaEnergyUruzCost.On)
                { if (!MagiaRuniczna.MagiaEnergyUruzCost.TakeHit(EitrPerHit)) return; }
                else
                {
                    if (!MagiaRuniczna.MagiaEnergy.HaveRaw(lp, EitrPerHit)) return;
                    MagiaRuniczna.MagiaEnergy.Pay(lp, EitrPerHit, MagiaRuniczna.EnergyUse.Channel);
                }
                int lvl = Mathf.Clamp(se.m_runeLevel, 1, 4);
                float dps = DpsFor(lvl) * (__instance.IsBoss() ? BossMul : 1f);
                float now = Time.time;
                Bleed b;
                if (s_on.TryGetValue(__instance, out b)) { b.Dps = dps; b.Until = Refresh(b.Until, now, lvl); }
                else s_on[__instance] = new Bleed { Ch = __instance, Dps = dps, Until = now + SecsFor(lvl), Next = now + 1f };
                Applied++;
                if (s_run == null) { GameObject go = new GameObject("UruzKrwawienie"); DontDestroyOnLoad(go); s_run = go.AddComponent<UruzBleed>(); }
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("UruzBleed.Prefix", e); }
        }

        // Reakcja zaklętej broni (MagiaRuniczna.MagiaEnchantReactions): najsilniejsza aktywna rana.
        internal static bool Enchanted(Player attacker, Character target, HitData hit)
        {
            return EnchantedLv(attacker, target, hit, Dps[1], Secs[1]);
        }
        /// <summary>
        /// Applies only when the attacker has no Uruz effect, leaving Uruz bleeds to Prefix, and
        /// only to living, untamed non-players. An existing bleed is only strengthened, keeping the
        /// higher rate and the later expiry. Returns false when the target already has at least
        /// this rate and more than secs − 1 s left. With secs 4, 3.5 s remaining returns false,
        /// while 2.5 s remaining refreshes to 4.
        /// </summary>
        internal static bool EnchantedLv(Player attacker, Character target, HitData hit, float baseDps, float secs)
        {
            if (!MagiaRuniczna.MagiaEnchantReactions.On || attacker == null || target == null || hit == null) return false;
            if (hit.m_ranged || !IsMeleeSkill(hit.m_skill) || target is Player || target.IsTamed() || target.IsDead()
                || UruzEffects.Get(attacker) != null || baseDps <= 0f || secs <= 0f) return false;
            float dps = baseDps * (target.IsBoss() ? BossMul : 1f);
            float now = Time.time;
            Bleed b;
            if (s_on.TryGetValue(target, out b))
            {
                if (b.Dps >= dps && b.Until > now + secs - 1f) return false;
                b.Dps = Mathf.Max(b.Dps, dps);
                b.Until = Mathf.Max(b.Until, now + secs);
            }
            else s_on[target] = new Bleed { Ch = target, Dps = dps, Until = now + secs, Next = now + 1f };
            if (s_run == null) { GameObject go = new GameObject("UruzKrwawienie"); DontDestroyOnLoad(go); s_run = go.AddComponent<UruzBleed>(); }
            return true;
        }

        /// <summary>
        /// Ticks each bleed once per second for Dps × Tick damage, credited to the local player.
        /// Next advances by exactly Tick, so after a long frame the missed ticks are caught up one
        /// per frame. Entries are dropped when the target is gone or dead, when there is no local
        /// player, or 0.01 s past expiry.
        /// </summary>
        private void Update()
        {
            if (s_on.Count == 0) return;
            float now = Time.time;
            Player lp = Player.m_localPlayer;
            s_dead.Clear();
            foreach (KeyValuePair<Character, Bleed> kv in s_on)
            {
                Bleed b = kv.Value;
                if (b.Ch == null || b.Ch.IsDead() || lp == null || now > b.Until + 0.01f) { s_dead.Add(kv.Key); continue; }
                if (now < b.Next) continue;
                b.Next += Tick;
                HitData hit = new HitData();
                hit.m_damage.m_damage = b.Dps * Tick;
                hit.m_point = b.Ch.GetCenterPoint();
                hit.m_dir = Vector3.up;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.SetAttacker(lp);
                // Set around Damage and cleared in finally, so an exception cannot leave Prefix
                // disabled.
                s_ticking = true;
                try { b.Ch.Damage(hit); }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("UruzBleed.Tick", e); }
                finally { s_ticking = false; }
            }
            foreach (Character c in s_dead) s_on.Remove(c);
        }
    }
}
