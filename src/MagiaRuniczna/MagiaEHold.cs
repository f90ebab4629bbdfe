/*
 * Draws a hold-to-act progress bar with a label below screen centre, and makes Boar, Bjorn and
 * Unbjorn creatures ignore a player whose amulet has the calm effect. Callers feed Show every
 * frame, and OnGUI paints only while the last Show is at most one frame old, using MagiaEHoldRules
 * for sizes scaled to the screen height. Calm travels through networked ZDO flags: Tick writes the
 * local player's flag, the IsEnemy postfix reads it to drop hostility, and the OnDamaged prefix
 * sets a per-creature provoked flag that ends calm for that creature. The yes/no decisions live in
 * EhwazCalmRules so SelfTest can check them without the game.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    public static class MagiaEHold
    {
        /// <summary>
        /// Default hold length that Show measures against when no need is passed.
        /// </summary>
        internal const float Seconds = 0.6f;
        /// <summary>
        /// Starts far below any frame count so Wants is false before the first Show.
        /// </summary>
        static int s_frame = -10;
        static float s_frac;
        static string s_label;

        /// <summary>
        /// True only if Show ran this frame or the previous one, so the bar disappears one frame
        /// after callers stop feeding it.
        /// </summary>
        internal static bool Wants => s_frame >= Time.frameCount - 1 && s_label != null;

        /// <summary>
        /// A zero or tiny need counts as complete; otherwise held 0.3 of 0.6 gives 0.5, and holding
        /// past the need clamps to 1.
        /// </summary>
        internal static float Frac(float held, float need) { return need <= 0.0001f ? 1f : Mathf.Clamp01(held / need); }

        /// <summary>
        /// Each call restamps the frame and replaces the fraction and label, so it must be repeated
        /// every frame while the key is held.
        /// </summary>
        internal static void Show(float held, string label, float need = Seconds)
        { s_frac = Frac(held, need); s_label = label; s_frame = Time.frameCount; }

        static GUIStyle s_st;
        internal static void OnGUI()
        {
            try
            {
                // Drawing only on Repaint paints the bar once per frame instead of once for every
                // GUI event; stale or label-less state draws nothing.
                if (Event.current == null || Event.current.type != EventType.Repaint || !Wants) return;
                // Scale relative to a 1080-pixel-high screen: 720 high gives 0.667, raised to
                // 0.75; 2160 high gives 2.
                float sc = Mathf.Clamp(Screen.height / 1080f, 0.75f, 2f);
                // Built lazily because GUI.skin can only be read inside OnGUI; later draws reuse
                // the same style.
                if (s_st == null)
                    s_st = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold,
                        normal = { textColor = new Color(0.93f, 0.88f, 0.77f) } };
                // Reapplied on every draw so the font size follows the current screen scale.
                s_st.wordWrap = false; s_st.clipping = TextClipping.Overflow;
                s_st.fontSize = Mathf.RoundToInt(MagiaEHoldRules.FontPx(sc));
                float w = MagiaEHoldRules.BarWidth(sc), h = MagiaEHoldRules.BarHeight(sc);
                // At scale 1 on a 1920-wide screen the 180-pixel bar starts at x 870, 46 pixels
                // below the vertical centre.
                var r = new Rect((Screen.width - w) / 2f, Screen.height / 2f + 46f * sc, w, h);
                // Saved so the tint can be restored before the label and any later GUI drawing.
                var col = GUI.color;
                GUI.color = new Color(0.08f, 0.07f, 0.05f, 0.4f);
                GUI.DrawTexture(r, Texture2D.whiteTexture);
                // Fills under 2 percent are skipped, so a barely started hold shows only the dark
                // track.
                if (s_frac > 0.02f)
                {
                    GUI.color = new Color(0.74f, 0.68f, 0.52f, 0.7f);
                    // Fill width is proportional to the fraction: 0.5 at scale 1 covers 90 of 180
                    // pixels.
                    GUI.DrawTexture(new Rect(r.x, r.y, w * s_frac, h), Texture2D.whiteTexture);
                }
                GUI.color = col;
                string txt = "E: " + s_label;
                // The label box is centred on its own and may be wider than the bar, up to 90
                // percent of the screen.
                float tw = MagiaEHoldRules.LabelWidth(txt, s_st.fontSize, w, Screen.width);
                MagiaUiSkin.ShadowLabel(new Rect((Screen.width - tw) / 2f, r.yMax + 4f * sc, tw, MagiaEHoldRules.LabelHeight(sc)), txt, s_st);
            }
            catch (Exception e) { MagiaLog.Site("MagiaEHold.OnGUI", e); }
        }
    }

    /// <summary>
    /// Bar sizes and colours as plain functions of the scale, so they can be checked without
    /// drawing anything.
    /// </summary>
    internal static class MagiaEHoldRules
    {
        internal const string GeboLabel = "przelew (puść wcześniej = Biorca/Dawca)";
        internal const float FillR = 0.74f, FillG = 0.68f, FillB = 0.52f, FillA = 0.7f;   // ciepłe złoto
        internal const float TrackR = 0.08f, TrackG = 0.07f, TrackB = 0.05f, TrackA = 0.4f; // ciemna płyta
        internal const float MaxFillSaturation = 0.36f;
        internal const float MaxFillAlpha = 0.75f;
        internal const float MaxBarHeightPx = 4.5f;

        internal static float BarHeight(float sc) { return 4f * sc; }
        internal static float BarWidth(float sc) { return 180f * sc; }
        internal static float FontPx(float sc) { return 15f * sc; }
        internal static float LabelHeight(float sc) { return 22f * sc; }
        // przybliżenie: 0,62×FontPx na znak
        internal static float EstTextWidth(string text, float fontPx) { return (text == null ? 0 : text.Length) * fontPx * 0.62f; }
        /// <summary>
        /// Estimated width plus 24 pixels of padding, widened to at least the bar and capped at 90
        /// percent of the screen: "E: abc" at 15 px gives 6 × 9.3 + 24 = 79.8, raised to 180.
        /// </summary>
        internal static float LabelWidth(string text, float fontPx, float barW, float screenW)
        {
            float w = EstTextWidth(text, fontPx) + 24f;
            if (w < barW) w = barW;
            float max = screenW * 0.9f;
            return w > max ? max : w;
        }
        /// <summary>
        /// True when the padded estimate is not cut by the 90 percent cap; the 0.01 absorbs
        /// rounding when the width equals the cap. At scale 1 on a 1000-wide screen the cap is 900,
        /// so up to 94 characters fit, counting the "E: " prefix.
        /// </summary>
        internal static bool Fits(string label, float sc, float screenW)
        {
            string txt = "E: " + label;
            float fp = FontPx(sc);
            float w = BarWidth(sc);
            return EstTextWidth(txt, fp) + 24f <= LabelWidth(txt, fp, w, screenW) + 0.01f;
        }
        /// <summary>
        /// Fixed limit of 300 scaled pixels, independent of screen width.
        /// </summary>
        internal static bool FitsOld(string label, float sc) { return EstTextWidth("E: " + label, FontPx(sc)) <= 300f * sc; }

        /// <summary>
        /// How far blue falls below red, relative to red, as a rough saturation of the fill: (0.74
        /// − 0.52) / 0.74 ≈ 0.30.
        /// </summary>
        internal static float FillSaturation()
        {
            float fr = FillR, fb = FillB;
            return fr > 0f ? (fr - fb) / fr : 0f;
        }
    }

    internal static class MagiaEhwazCalm
    {
        /// <summary>
        /// Time.time before which Tick does nothing, spacing checks TickSec apart.
        /// </summary>
        static float s_next;
        /// <summary>
        /// Last value written for the local player and whether one exists; cleared when there is no
        /// player, so the next player always gets a fresh write.
        /// </summary>
        static bool s_last, s_haveLast;
        internal static int Ignored, Provoked, StateWrites;
        /// <summary>
        /// Weak keys, so the cache does not keep destroyed characters alive.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, Info> s_info
            = new System.Runtime.CompilerServices.ConditionalWeakTable<Character, Info>();
        sealed class Info { public bool Species; public ZNetView Nv; }

        /// <summary>
        /// The two patches are independent: a missing target method only logs a warning, and the
        /// other patch is still applied.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                var isEnemy = HarmonyLib.AccessTools.Method(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) });
                if (isEnemy != null) h.Patch(isEnemy, postfix: new HarmonyMethod(typeof(MagiaEhwazCalm), nameof(IsEnemyPost)));
                else MagiaRunicznaPlugin.Log?.LogWarning("[Ehwaz] brak BaseAI.IsEnemy(Character, Character) – dziki i niedźwiedzie bez spokoju");
                var dmg = HarmonyLib.AccessTools.DeclaredMethod(typeof(MonsterAI), "OnDamaged", new[] { typeof(float), typeof(Character) });
                if (dmg != null) h.Patch(dmg, prefix: new HarmonyMethod(typeof(MagiaEhwazCalm), nameof(OnDamagedPre)));
                else MagiaRunicznaPlugin.Log?.LogWarning("[Ehwaz] brak MonsterAI.OnDamaged – prowokacja niewidoczna");
            }
            catch (Exception e) { MagiaLog.Site("MagiaEhwazCalm.Apply", e); }
        }

        /// <summary>
        /// The species test and ZNetView lookup run once per character; if they throw, the default
        /// Info (not a listed species) is cached, so the failure is not retried.
        /// </summary>
        static Info Of(Character c)
        {
            if (!s_info.TryGetValue(c, out var i))
            {
                i = new Info();
                try { i.Species = EhwazCalmRules.IsSpecies(Utils.GetPrefabName(c.gameObject)); i.Nv = c.GetComponent<ZNetView>(); }
                catch (Exception e) { MagiaLog.Site("MagiaEhwazCalm.Of", e); }
                s_info.Add(c, i);
            }
            return i;
        }

        /// <summary>
        /// Null when the view is missing or invalid, so callers skip characters with no live
        /// network object.
        /// </summary>
        static ZDO Zdo(Info i) { return i != null && i.Nv != null && i.Nv.IsValid() ? i.Nv.GetZDO() : null; }

        /// <summary>
        /// Postfix that can only switch an existing hostility off, never on, and only for a
        /// non-player of a listed species targeting a player.
        /// </summary>
        static void IsEnemyPost(Character a, Character b, ref bool __result)
        {
            if (!__result || a == null || b == null) return;
            try
            {
                if (!b.IsPlayer() || a.IsPlayer()) return;
                var ia = Of(a);
                if (!ia.Species) return;
                var sz = Zdo(ia);
                if (sz == null) return;
                var sb = Zdo(Of(b));
                // Calm is read from the target player's own ZDO, so it also works for remote
                // players whose clients write the flag in Tick.
                bool spok = sb != null && sb.GetBool(EhwazCalmRules.ZPlayer, false);
                // A positive "mr_niedz" value is passed as the man-eater case; being tamed,
                // provoked or a man-eater makes Ignore return false, so hostility stays.
                if (EhwazCalmRules.Ignore(true, true, spok, true, a.IsTamed(), sz.GetBool(EhwazCalmRules.ZProvoked, false), sz.GetLong("mr_niedz", 0) > 0))
                {
                    __result = false;
                    Ignored++;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaEhwazCalm.IsEnemy", e); }
        }

        /// <summary>
        /// Prefix that only records a provocation; it returns void, so the original damage handling
        /// always runs.
        /// </summary>
        static void OnDamagedPre(MonsterAI __instance, Character attacker)
        {
            try
            {
                if (__instance == null || attacker == null) return;
                var a = __instance.GetComponent<Character>();
                if (a == null) return;
                var i = Of(a);
                if (!i.Species) return;
                var z = Zdo(i);
                // Only the ZDO owner writes, and an already provoked creature stops here, so the
                // flag is set and logged once.
                if (z == null || !i.Nv.IsOwner() || z.GetBool(EhwazCalmRules.ZProvoked, false)) return;
                if (!EhwazCalmRules.Provokes(true, attacker.IsPlayer(), attacker.IsTamed(), attacker.GetFaction() == Character.Faction.Players)) return;
                // From now on IsEnemyPost sees the flag and leaves this creature hostile toward
                // calm players.
                z.Set(EhwazCalmRules.ZProvoked, true);
                Provoked++;
                MagiaRunicznaPlugin.Log?.LogInfo("[Ehwaz] 0.40.582: " + Utils.GetPrefabName(a.gameObject) + " sprowokowany przez " + (attacker.IsPlayer() ? "gracza " + ((Player)attacker).GetPlayerName() : Utils.GetPrefabName(attacker.gameObject)) + " – dalej zachowuje się normalnie");
            }
            catch (Exception e) { MagiaLog.Site("MagiaEhwazCalm.OnDamaged", e); }
        }

        // Stan gracza = obecność efektu amuletu (EhwazCalmRules.PlayerCalm).
        internal static bool LocalCalm(Player p)
        {
            // A missing or dead player is never calm, and an exception from the amulet check
            // counts as not calm.
            if (p == null || p.IsDead()) return false;
            bool ew = false;
            try { ew = MagiaAmuletPassive.Eff(MagiaAmuletPassive.Fx.WildCalm); }
            catch (Exception e) { MagiaLog.Site("MagiaEhwazCalm.Amulet", e); }
            return EhwazCalmRules.PlayerCalm(ew);
        }

        internal static void Tick()
        {
            if (Time.time < s_next) return;
            s_next = Time.time + EhwazCalmRules.TickSec;
            Player me = Player.m_localPlayer;
            if (me == null) { s_haveLast = false; return; }
            var nv = me.GetComponent<ZNetView>();
            // Only the owner of the player's ZDO may write the flag.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            bool c = LocalCalm(me);
            var z = nv.GetZDO();
            // Writes only on the first run, on a change, or when the ZDO no longer holds the last
            // value, which keeps network writes rare.
            if (s_haveLast && c == s_last && z.GetBool(EhwazCalmRules.ZPlayer, false) == c) return;
            z.Set(EhwazCalmRules.ZPlayer, c);
            s_last = c; s_haveLast = true;
            StateWrites++;
            MagiaRunicznaPlugin.Log?.LogInfo("[Ehwaz] 0.40.583: spokój dzików i niedźwiedzi " + (c ? "włączony (amulet Wunjo, 0.40.589)" : "wyłączony"));
        }
    }

    // Czysta logika Ehwaza – testowalna bez gry.
    internal static class EhwazCalmRules
    {
        /// <summary>
        /// Exact, case-sensitive prefab names: "boar" and "Boar_piggy" do not match.
        /// </summary>
        internal static readonly string[] Species = { "Boar", "Bjorn", "Unbjorn" };
        /// <summary>
        /// ZDO keys for the player's calm flag and the per-creature provoked flag.
        /// </summary>
        internal const string ZPlayer = "mr_ehwaz_spok", ZProvoked = "mr_ehwaz_prow";
        internal const float TickSec = 0.5f;

        internal static bool IsSpecies(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            foreach (var s in Species) if (string.Equals(prefab, s, StringComparison.Ordinal)) return true;
            return false;
        }
        internal static bool PlayerCalm(bool amuletEhwaz) { return amuletEhwaz; }
        // Spokój odbiera wrogość wobec spokojnego gracza; wyjątki: oswojony, sprowokowany, ludożerca.
        internal static bool Ignore(bool enemy, bool targetIsPlayer, bool targetCalm, bool species,
            bool tamed, bool provoked, bool manEater)
        { return enemy && targetIsPlayer && targetCalm && species && !tamed && !provoked && !manEater; }
        // Prowokuje atak gracza, jego oswojonego stwora lub frakcji Players.
        internal static bool Provokes(bool attackerExists, bool attackerPlayer, bool attackerTamed, bool attackerPlayerFaction)
        { return attackerExists && (attackerPlayer || attackerTamed || attackerPlayerFaction); }

        /// <summary>
        /// Returns at the first failing group, with that group's label in detail.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (!IsSpecies("Boar") || !IsSpecies("Bjorn") || !IsSpecies("Unbjorn") || IsSpecies("Boar_piggy") || IsSpecies("Wolf") || IsSpecies("") || IsSpecies(null) || IsSpecies("boar"))
            { detail = "gatunki"; return false; }
            if (PlayerCalm(false) || !PlayerCalm(true))
            { detail = "stan gracza (tylko amulet)"; return false; }
            if (!Ignore(true, true, true, true, false, false, false))
            { detail = "spokój"; return false; }
            if (Ignore(false, true, true, true, false, false, false) || Ignore(true, false, true, true, false, false, false)
                || Ignore(true, true, false, true, false, false, false) || Ignore(true, true, true, false, false, false, false)
                || Ignore(true, true, true, true, true, false, false) || Ignore(true, true, true, true, false, true, false) || Ignore(true, true, true, true, false, false, true))
            { detail = "wyjątki (nie-wróg, nie-gracz, bez Ehwaz, inny gatunek, oswojony, sprowokowany, ludożerca)"; return false; }
            if (!Provokes(true, true, false, false) || !Provokes(true, false, true, false) || !Provokes(true, false, false, true)
                || Provokes(true, false, false, false) || Provokes(false, true, true, true))
            { detail = "prowokacja"; return false; }
            detail = "Boar/Bjorn/Unbjorn spokojne wobec gracza z amuletem Ehwaz; atak gracza lub jego stwora prowokuje; ludożerca zawsze poluje";
            return true;
        }
    }
}
