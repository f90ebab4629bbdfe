/*
 * Draws the grimoire's World tab as a scrolling grid of cards and builds a cached per-rune "where
 * it works" text with a self-check for it. DrawWorldTab places six cards in one or two columns.
 * Each card lays out its title, text, toggles, sliders and buttons top to bottom, and each helper
 * returns the y where the next element starts. Card heights and the total scroll height are
 * measured while drawing and reused on the next frame. Controls that change world settings write
 * through the config setters and are active only for players who can edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna;

public partial class GrimuarUI : MonoBehaviour
{
    private readonly Dictionary<GUIStyle, GUIStyle> _centered = new();

    private int _btRune = -1;
    private int _btSection = -1;
    private int _btFont = -1;
    private float _btW = -1;
    private float _btAt = -999;

    private float _journalLeftH = 600f;
    private float _journalRightH = 600f;
    private readonly Dictionary<GUIStyle, GUIStyle> _richPlain = new();

    private int _grantLevel = 1;
    private int _lastToggleFrame = -1;
    private int _openedFrame = -1;
    private int _closedFrame = -100;
    private float _graphicsHeight = 900f;
    private float _journalHeight = 600f;
    private int _todayDay = -1;
    private int _tutShown = -1;
    /// <summary>
    /// Scroll content height measured at the end of the previous DrawWorldTab call, so the scroll
    /// area trails the real content by one frame; 700 is only the starting guess.
    /// </summary>
    private float _worldHeight = 700f;

    /// <summary>
    /// Returns the text for a rune from a static cache keyed by the rune id as an int, building it
    /// on a miss.
    /// </summary>
    internal static string WhereText(MagiaRuneId id)
    {
        var en = MagiaLang.En;
        var now = Time.unscaledTime;
        // The whole cache is dropped when the language flips, when two seconds have passed, or
        // when the clock reads earlier than the last reset. For example, if the cache was reset at
        // 10.0 s, a call at 11.5 s is served from cache and a call at 12.0 s rebuilds.
        if (en != s_whereCacheEn818 || now - s_whereCacheAt818 >= 2f || now < s_whereCacheAt818)
        {
            s_whereCache818.Clear();
            s_whereCacheEn818 = en;
            s_whereCacheAt818 = now;
        }

        if (s_whereCache818.TryGetValue((int)id, out var cached)) return cached;

        var built = WhereTextBuild(id);
        s_whereCache818[(int)id] = built;
        return built;
    }

    /// <summary>
    /// Layout: the rune's identity line, a blank line, a heading, one bullet per entry from
    /// WhereLines, then a fixed note on where the numbers come from.
    /// </summary>
    private static string WhereTextBuild(MagiaRuneId id)
    {
        var en = MagiaLang.En;
        var sb = new System.Text.StringBuilder();
        sb.Append(IdentityOf(id)).Append("\n\n").Append(en ? "Where it works" : "Gdzie działa").Append('\n');
        foreach (var w in WhereLines(id)) sb.Append("• ").Append(w).Append('\n');
        sb.Append(en
            ? "Numbers: full rune strength, from the configuration (from the server when on one)."
            : "Liczby: pełna moc runy, z konfiguracji (na serwerze – z serwera).");
        return sb.ToString();
    }

    /// <summary>
    /// Self-check of the where-table. It stops at the first failure and puts a short reason in
    /// detail; on success detail holds a summary.
    /// </summary>
    internal static bool WhereOk(out string detail)
    {
        detail = null;
        // The table must hold exactly 24 runes.
        if (s_where.Count != 24)
        {
            detail = $"tożsamości: {s_where.Count}";
            return false;
        }

        foreach (var w in s_where.Values)
        {
            // Null variants are skipped. Any text that still contains a question mark after
            // WhereFill counts as a missing number.
            foreach (var t in new[] { w.HandPl, w.HandEn, w.EPl, w.EEn, w.CirclePl, w.CircleEn })
                if (t != null && WhereFill(w.Id, t).Contains("?"))
                {
                    detail = w.Id + $": brak liczby w „{t}”";
                    return false;
                }

            // Each rune must yield exactly 9 lines and have a non-empty identity in both
            // languages.
            if (WhereLines(w.Id).Length != 9 || string.IsNullOrEmpty(w.IdPl) || string.IsNullOrEmpty(w.IdEn))
            {
                detail = w.Id + ": wiersze";
                return false;
            }

            // Because == and != share precedence and group left to right, this compares nullness.
            // The hand texts, and likewise the circle texts, must exist in both languages or in
            // neither.
            if (w.HandPl == null != (w.HandEn == null) || (w.CirclePl == null) != (w.CircleEn == null))
            {
                detail = w.Id + ": PL/EN";
                return false;
            }
        }

        detail = "24 runy × 9 wierszy";
        return true;
    }

    /// <summary>
    /// Draws the tab inside a scroll view. The content width is the area width minus 24 units
    /// scaled by k.
    /// </summary>
    private void DrawWorldTab(Rect area)
    {
        var k = UiScale;
        var contentWidth = area.width - 24f * k;
        // The content height is the larger of the visible height and last frame's measured height,
        // so short content still fills the view.
        _refScroll = GUI.BeginScrollView(area, _refScroll, new Rect(0, 0, contentWidth, Mathf.Max(area.height, _worldHeight)));
        // The outer GUI.enabled is kept so that cards can switch controls on and off and then
        // restore it. The finally block restores it and always closes the scroll view, even if a
        // card throws.
        var saved = GUI.enabled;
        try
        {
            EnsureCardStyles(k);
            var y = 0f;
            GUI.Label(new Rect(0, y, contentWidth, 45f * k), MagiaLang.T("book.tab.world"), _detailHead);
            y += 50f * k;
            var edit = UpiornyGon.CanEdit;
            var intro = edit
                ? MagiaLang.L("Jesteś administratorem – zmiany trafiają od razu do wszystkich graczy.", "You are an admin – changes reach all players at once.")
                : MagiaLang.L("Ustawienia świata zmienia administrator serwera. Dźwięk możesz ustawić u siebie.", "World settings are changed by the server admin. You can set sound for yourself.");
            var ih = CalcH(intro, _detailMutedLeft, contentWidth);
            GUI.Label(new Rect(0, y, contentWidth, ih), intro, _detailMutedLeft);
            y += ih + 14f * k;

            // Two columns are used only when the width reaches 1000 scaled units. For example, at
            // k = 1 and width 1200, each column is (1200 - 18) / 2 = 591.
            var two = contentWidth >= 1000f * k;
            var gap = 18f * k;
            var cw = two ? ((contentWidth - gap) * 0.5f) : contentWidth;
            var col = new float[] { y, y };
            void Add(string id, Func<float, float, float, float> draw)
            {
                // The next card goes to the right column when that column is not lower than the
                // left one, so ties go right and the first card lands on the right. The chosen
                // column's y then moves to that card's bottom.
                var rightCol = two && col[1] <= col[0];
                col[rightCol ? 1 : 0] = Card(id, rightCol ? cw + gap : 0f, col[rightCol ? 1 : 0], cw, k, draw);
            }

            Add("gon", (x, yy, w) => CardGon(x, yy, w, k, edit, saved));
            Add("znaki", (x, yy, w) => CardSigns(x, yy, w, k, edit, saved));
            Add("ulv", (x, yy, w) => CardUlv(x, yy, w, k, edit, saved));
            Add("olbrzym", (x, yy, w) => CardGiant(x, yy, w, k, edit, saved));
            Add("niedzwiedz", (x, yy, w) => CardBear(x, yy, w, k, edit, saved));
            Add("dzwiek", (x, yy, w) => CardSound(x, yy, w, k));
            // The taller column plus a margin becomes the scroll height for the next frame.
            _worldHeight = Mathf.Max(col[0], col[1]) + 12f * k;
        }
        finally
        {
            GUI.enabled = saved;
            GUI.EndScrollView();
        }
    }

    /// <summary>
    /// Height of each card from its previous draw, keyed by card id, so ids passed to Card must be
    /// distinct.
    /// </summary>
    private readonly Dictionary<string, float> _cardH = new();

    /// <summary>
    /// Draws the backdrop first, so it sits beneath the content, using the height stored from the
    /// last frame, because the real height is known only after draw runs. On a card's first frame
    /// no backdrop is drawn. Content is inset by the padding plus the 3-unit edge strip. For
    /// example, at k = 1 with x = 0, y = 100 and w = 400, content starts at (17, 114) with width
    /// 369. If draw returns 300, the stored height is 314 - 100 = 214 and the method returns 314.
    /// </summary>
    private float Card(string id, float x, float y, float w, float k, Func<float, float, float, float> draw)
    {
        var pad = 14f * k;
        _cardH.TryGetValue(id, out var prev);
        if (prev > 0)
        {
            GUI.DrawTexture(new Rect(x, y, w, prev), s_cardTex);
            GUI.DrawTexture(new Rect(x, y, 3f * k, prev), s_cardEdge);
        }
        var bottom = draw(x + pad + 3f * k, y + pad, w - 2 * pad - 3f * k);
        _cardH[id] = (bottom + pad) - y;
        return y + _cardH[id];
    }

    /// <summary>
    /// A non-null on appends an on or off suffix to the title; null leaves it bare. The next
    /// element always starts 40 scaled units lower.
    /// </summary>
    private float CardTitle(float x, float y, float w, float k, string title, bool? on)
    {
        var t = on != null ? title + (on.Value ? MagiaLang.L("  · włączone", "  · on") : MagiaLang.L("  · wyłączone", "  · off")) : title;
        GUI.Label(new Rect(x, y, w, 36f * k), t, _detailHead);
        return y + 40f * k;
    }

    /// <summary>
    /// Label height comes from CalcH for the given style, which defaults to body text, plus 8
    /// scaled units of spacing.
    /// </summary>
    private float CardText(float x, float y, float w, float k, string text, GUIStyle st = null)
    {
        st ??= _detailBody;
        var h = CalcH(text, st, w);
        GUI.Label(new Rect(x, y, w, h), text, st);
        return y + h + 8f * k;
    }

    /// <summary>
    /// The button is sized to its label plus 36 scaled units and capped at w. A click only calls
    /// flip, so the shown state changes on a later frame when on is read again.
    /// </summary>
    private float CardToggle(float x, float y, float w, float k, string label, bool on, Action flip)
    {
        var t = (on ? "● " : "○ ") + label + ": " + (on ? MagiaLang.L("tak", "yes") : MagiaLang.L("nie", "no"));
        var style = on ? _lvlOn : _lvlOff;
        var bw = Mathf.Min(w, style.CalcSize(new GUIContent(t)).x + 36f * k);
        if (GUI.Button(new Rect(x, y, bw, 36f * k), t, style)) flip();
        return y + 44f * k;
    }

    /// <summary>
    /// Lays buttons out left to right and wraps to a new row when a button would overflow. A button
    /// that opens a row is never wrapped, so a single over-wide button stays on its row, capped at
    /// w.
    /// </summary>
    private float CardButtons(float x, float y, float w, float k, params WorldBtn[] btns)
    {
        var cx = x;
        var rh = 34f * k;
        var gap = 8f * k;
        foreach (var b in btns)
        {
            var bw = Mathf.Min(w, _cardBtn.CalcSize(new GUIContent(b.Label)).x + 28f * k);
            // Wrap only if this is not the first button in the row and it would cross the right
            // edge.
            if (cx > x && cx + bw > x + w)
            {
                cx = x;
                y += rh + gap;
            }

            if (GUI.Button(new Rect(cx, y, bw, rh), b.Label, _cardBtn)) b.Act();
            cx += bw + gap;
        }

        return y + rh + 10f * k;
    }

    /// <summary>
    /// Label on the left, value text on the right using up to 35% of the width, and the slider
    /// below them.
    /// </summary>
    private float CardSlider(float x, float y, float w, float k, string label, string value, float cur,
        float min, float max, float step, Action<float> set)
    {
        var rh = _detailBody.lineHeight + 6f;
        var vw = Mathf.Min(w * 0.35f, _detailMutedLeft.CalcSize(new GUIContent(value)).x + 8f * k);
        GUI.Label(new Rect(x, y, w - vw - 8f * k, rh), label, _detailBody);
        GUI.Label(new Rect(x + w - vw, y, vw, rh), value, _detailMutedLeft);
        y += rh + 2f;
        var v = GUI.HorizontalSlider(new Rect(x, y + 4f, w, 18f * k), Mathf.Clamp(cur, min, max), min, max);
        // The slider value is snapped to step. set is called only when the snapped value differs
        // from cur by more than half a step, so an untouched slider does not write every frame.
        // For example, with step 5, a drag to 47.3 snaps to 45, and nothing is written if cur is
        // already 45.
        v = Mathf.Round(v / step) * step;
        if (Mathf.Abs(v - cur) > step * 0.5f) set(v);
        return y + 30f * k;
    }

    private float CardReply(float x, float y, float w, float k, string reply)
    {
        // An empty or null reply takes no space.
        return string.IsNullOrEmpty(reply) ? y : CardText(x, y, w, k, reply, _detailMutedLeft);
    }

    /// <summary>
    /// Controls are enabled only for editors, then GUI.enabled goes back to the caller's value
    /// rather than true. Each toggle writes the negation of the value read at the start of this
    /// draw.
    /// </summary>
    private float CardGon(float x, float y, float w, float k, bool edit, bool saved)
    {
        var on = UpiornyGon.On;
        var wk = UpiornyGon.WalkersOn;
        y = CardTitle(x, y, w, k, MagiaLang.L("Upiorny Gon", "Wild Hunt"), on);
        y = CardText(x, y, w, k, MagiaLang.L(
            "Nocą przy spokojnym morzu zapala się zielona kula, rośnie w mgłę i nadciąga do brzegu. Z mgły wychodzą szkielety, draugry i upiory, z trzecią falą boss – fale trwają, dopóki go nie pokonasz. Najwyżej raz na noc, trzy noce z rzędu, potem tydzień spokoju.",
            "At night by a calm sea a green orb lights up, grows into mist and rolls ashore. Skeletons, draugr and wraiths walk out of it, a boss comes with the third wave – waves keep coming until you defeat it. At most once a night, three nights in a row, then a week of calm."));
        GUI.enabled = edit;
        y = CardToggle(x, y, w, k, MagiaLang.L("Upiorny Gon", "Wild Hunt"), on,
            () => UpiornyGon.Set(UpiornyGon.OnCfg, !on));
        if (on)
        {
            y = CardToggle(x, y, w, k, MagiaLang.L("Upiory z mgły", "Wraiths from the mist"), wk,
                () => UpiornyGon.Set(UpiornyGon.WalkersCfg, !wk));
            y = CardSlider(x, y, w, k, MagiaLang.L("Szansa na noc", "Chance per night"),
                UpiornyGon.Chance.ToString("0") + "%", UpiornyGon.Chance, 0, 100, 5,
                v => UpiornyGon.Set(UpiornyGon.ChanceCfg, v));
            // The mist-duration slider appears only when the wraiths are off.
            if (!wk)
                y = CardSlider(x, y, w, k, MagiaLang.L("Czas mgły bez upiorów", "Mist time without wraiths"),
                    UpiornyGon.MaxMinutes.ToString("0.#") + " min", UpiornyGon.MaxMinutes, 2, 8, 0.5f,
                    v => UpiornyGon.Set(UpiornyGon.MaxMinCfg, v));
        }

        GUI.enabled = saved;
        y = CardText(x, y, w, k, UpiornyGon.Status(), _detailMutedLeft);
        // The test buttons and the last reply are shown only to editors.
        if (edit)
        {
            y = CardButtons(x, y, w, k,
                new WorldBtn(MagiaLang.L("Przywołaj (test)", "Summon (test)"), () => UpiornyGon.Ask(Player.m_localPlayer, true)),
                new WorldBtn(MagiaLang.L("Odwołaj", "Cancel"), () => UpiornyGon.Cancel()));
            y = CardReply(x, y, w, k, UpiornyGon.LastReply);
        }

        return y;
    }

    private float CardSigns(float x, float y, float w, float k, bool edit, bool saved)
    {
        var on = MagiaWildSigns.Enabled;
        y = CardTitle(x, y, w, k, MagiaLang.L("Dzikie znaki", "Wild signs"), on);
        y = CardText(x, y, w, k, MagiaLang.L(
            "Pułapki z run na otwartym terenie, tylko w nowo odkrywanych strefach. Bez wzroku Mannaz widać zamazany, szarpiący się glif; ze wzrokiem – wyraźny znak z granicą. Wejście uruchamia go: korzenie (Czarny Las, Mgliste Ziemie), nietoperze (Bagna, Góry) albo oślepiające światło (Łąki, Równiny). Redukcja (Q + prawy przycisk myszy, 4 s) rozbraja znak i zostawia Esencję.",
            "Rune traps in open ground, only in newly explored zones. Without Mannaz sight you see a blurred, jittering glyph; with it – a clear sign with a border. Stepping in triggers it: roots (Black Forest, Mistlands), bats (Swamp, Mountains) or a blinding light (Meadows, Plains). Reduction (Q + right mouse button, 4 s) disarms it and leaves Essence."));
        GUI.enabled = edit;
        // The toggle writes only if the config entry exists. The chance slider is likewise hidden
        // when its entry is missing.
        y = CardToggle(x, y, w, k, MagiaLang.L("Dzikie znaki", "Wild signs"), on,
            () => { if (MagiaWildSigns.Cfg != null) UpiornyGon.Set(MagiaWildSigns.Cfg, !on); });
        if (on && MagiaWildSigns.ChanceCfg != null)
            y = CardSlider(x, y, w, k, MagiaLang.L("Szansa na znak w nowej strefie", "Chance of a sign in a new zone"),
                MagiaWildSigns.ChancePct.ToString("0") + "%", MagiaWildSigns.ChancePct, 0, 100, 5,
                v => UpiornyGon.Set(MagiaWildSigns.ChanceCfg, v));
        GUI.enabled = saved;
        var lp = Player.m_localPlayer;
        if (lp != null)
        {
            // Counts active signs within 150 m of the local player and gets the distance to the
            // nearest one. The status line is skipped when there is no local player.
            var cnt = MagiaWildSigns.Nearby(lp.transform.position, 150f, out var _, out var dist, true);
            var stat = cnt == 0
                ? MagiaLang.L("W pobliżu (150 m): brak aktywnych znaków.", "Nearby (150 m): no active signs.")
                : MagiaLang.L("W pobliżu (150 m): ", "Nearby (150 m): ") + cnt + MagiaLang.L(" aktywne, najbliższy ", " active, nearest ") + dist.ToString("0") + " m.";
            y = CardText(x, y, w, k, stat, _detailMutedLeft);
        }

        if (edit && on)
        {
            y = CardButtons(x, y, w, k,
                new WorldBtn(MagiaLang.L("Postaw znak przed sobą (test)", "Place a sign in front (test)"), () => MagiaWildSigns.AdminSpawn(Player.m_localPlayer)),
                new WorldBtn(MagiaLang.L("Rozbrój najbliższy", "Disarm nearest"), () => MagiaWildSigns.AdminDisarmNearest(Player.m_localPlayer)));
            y = CardReply(x, y, w, k, MagiaWildSigns.LastReply);
        }

        return y;
    }

    /// <summary>
    /// Same pattern as the other world cards, with a 0–20% slider in half-percent steps. This card
    /// shows no reply line.
    /// </summary>
    private float CardUlv(float x, float y, float w, float k, bool edit, bool saved)
    {
        var on = MagiaZjawy.UlvOn;
        y = CardTitle(x, y, w, k, MagiaLang.L("Ulv w górach", "Ulv in the mountains"), on);
        y = CardText(x, y, w, k, MagiaLang.L(
            "Rzadko, o zmierzchu i nocą: na grani 80–150 m od ciebie stoi wielki, ciemny wilkołak i patrzy. Podejdź, wyceluj albo ruszaj ku niemu – ucieknie ku szczytowi i zniknie. Nie atakuje i nie zostawia łupu.",
            "Rarely, at dusk and night: a huge dark werewolf stands on a ridge 80–150 m away and watches. Approach, aim or move towards it – it leaps away to the peak and vanishes. It does not attack and leaves no loot."));
        GUI.enabled = edit;
        y = CardToggle(x, y, w, k, "Ulv", on,
            () => UpiornyGon.Set(MagiaZjawy.UlvOnCfg, !on));
        if (on)
            y = CardSlider(x, y, w, k, MagiaLang.L("Szansa na dzień", "Chance per day"),
                MagiaZjawy.UlvChance.ToString("0.#") + "%", MagiaZjawy.UlvChance, 0, 20, 0.5f,
                v => UpiornyGon.Set(MagiaZjawy.UlvChanceCfg, v));
        GUI.enabled = saved;
        if (edit && on)
            y = CardButtons(x, y, w, k,
                new WorldBtn(MagiaLang.L("Przywołaj (test)", "Summon (test)"), () => MagiaZjawy.Ask(Player.m_localPlayer, false, true)),
                new WorldBtn(MagiaLang.L("Odwołaj zjawy", "Dismiss apparitions"), () => MagiaZjawy.Cancel()));
        return y;
    }

    /// <summary>
    /// Unlike the Ulv card, the last reply is shown to editors even while the giant is turned off.
    /// </summary>
    private float CardGiant(float x, float y, float w, float k, bool edit, bool saved)
    {
        var on = MagiaZjawy.GiantOn;
        y = CardTitle(x, y, w, k, MagiaLang.L("Olbrzym na morzu", "Giant at sea"), on);
        y = CardText(x, y, w, k, MagiaLang.L(
            "Bardzo rzadko, tylko w burzy i daleko od brzegu: ogromna, w połowie zanurzona sylwetka brodzi przez morze. Gdy podpłyniesz na 130 m, szara mgła ją połyka.",
            "Very rarely, only in a storm and far from shore: a huge half-submerged figure wades through the sea. When you sail within 130 m, grey mist swallows it."));
        GUI.enabled = edit;
        y = CardToggle(x, y, w, k, MagiaLang.L("Olbrzym", "Giant"), on,
            () => UpiornyGon.Set(MagiaZjawy.GiantOnCfg, !on));
        if (on)
            y = CardSlider(x, y, w, k, MagiaLang.L("Szansa na dzień (w burzy)", "Chance per day (in a storm)"),
                MagiaZjawy.GiantChance.ToString("0.#") + "%", MagiaZjawy.GiantChance, 0, 20, 0.5f,
                v => UpiornyGon.Set(MagiaZjawy.GiantChanceCfg, v));
        GUI.enabled = saved;
        if (edit && on)
            y = CardButtons(x, y, w, k,
                new WorldBtn(MagiaLang.L("Przywołaj (test)", "Summon (test)"), () => MagiaZjawy.Ask(Player.m_localPlayer, true, true)),
                new WorldBtn(MagiaLang.L("Odwołaj zjawy", "Dismiss apparitions"), () => MagiaZjawy.Cancel()));
        if (edit) y = CardReply(x, y, w, k, MagiaZjawy.LastReply);
        return y;
    }

    /// <summary>
    /// Same pattern, with a single test-summon button and no reply line.
    /// </summary>
    private float CardBear(float x, float y, float w, float k, bool edit, bool saved)
    {
        var on = MagiaNiedzwiedz.On;
        y = CardTitle(x, y, w, k, MagiaLang.L("Niedźwiedź ludożerca", "Man-eater bear"), on);
        y = CardText(x, y, w, k, MagiaLang.L(
            "Rzadko, w gęstym lesie dowolnego biomu i o każdej porze: za twoimi plecami wychodzi krwistoczerwony niedźwiedź i poluje na ciebie. Większy i silniejszy niż zwykły, rośnie w siłę z pokonanymi bossami. Za zabicie dobre łupy.",
            "Rarely, in dense forest of any biome at any time: a blood-red bear comes out behind you and hunts you. Bigger and stronger than a normal one, it grows with defeated bosses. Good loot for the kill."));
        GUI.enabled = edit;
        y = CardToggle(x, y, w, k, MagiaLang.L("Niedźwiedź", "Bear"), on,
            () => UpiornyGon.Set(MagiaNiedzwiedz.OnCfg, !on));
        if (on)
            y = CardSlider(x, y, w, k, MagiaLang.L("Szansa na dzień (w lesie)", "Chance per day (in forest)"),
                MagiaNiedzwiedz.Chance.ToString("0.#") + "%", MagiaNiedzwiedz.Chance, 0, 20, 0.5f,
                v => UpiornyGon.Set(MagiaNiedzwiedz.ChanceCfg, v));
        GUI.enabled = saved;
        if (edit && on)
            y = CardButtons(x, y, w, k,
                new WorldBtn(MagiaLang.L("Przywołaj (test)", "Summon (test)"), () => MagiaNiedzwiedz.Ask(Player.m_localPlayer, true)));
        return y;
    }

    /// <summary>
    /// Per-player sound settings, not gated by edit, so these controls stay usable whenever the
    /// outer GUI is enabled.
    /// </summary>
    private float CardSound(float x, float y, float w, float k)
    {
        y = CardTitle(x, y, w, k, MagiaLang.L("Dźwięk zdarzeń (u ciebie)", "Event sound (yours)"), null);
        var mu = UpiornyGonAudio.On;
        y = CardToggle(x, y, w, k, MagiaLang.L("Muzyka i krakanie przy mgle", "Music and crows in the mist"), mu,
            () => UpiornyGonAudio.Set(UpiornyGonAudio.OnCfg, !mu));
        // Volumes are fractions from 0 to 1 shown as percentages. For example, 0.35 is shown as
        // 35% and the slider moves in 5% steps.
        if (mu)
            y = CardSlider(x, y, w, k, MagiaLang.L("Głośność muzyki Gonu", "Hunt music volume"),
                Mathf.RoundToInt(UpiornyGonAudio.Volume * 100f) + "%", UpiornyGonAudio.Volume, 0, 1, 0.05f,
                v => UpiornyGonAudio.Set(UpiornyGonAudio.VolCfg, v));
        // This slider writes the config value directly and is skipped when the entry does not
        // exist.
        if (MagiaZjawy.VolumeCfg != null)
            y = CardSlider(x, y, w, k, MagiaLang.L("Głośność zjaw", "Apparition volume"),
                (MagiaZjawy.Volume * 100f).ToString("0") + "%", MagiaZjawy.Volume, 0, 1, 0.05f,
                v => MagiaZjawy.VolumeCfg.Value = v);
        y = CardText(x, y, w, k, MagiaZjawy.Status(), _detailMutedLeft);
        return y;
    }

    /// <summary>
    /// The two 1×1 textures are static and created once, then stretched over each card's backdrop
    /// and left edge.
    /// </summary>
    private void EnsureCardStyles(float k)
    {
        if (s_cardTex == null)
        {
            s_cardTex = new Texture2D(1, 1); s_cardTex.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.22f)); s_cardTex.Apply();
            s_cardEdge = new Texture2D(1, 1); s_cardEdge.SetPixel(0, 0, new Color(0.78f, 0.62f, 0.30f, 0.75f)); s_cardEdge.Apply();
        }

        // The button style is copied from _lvlOff once without word wrap. Its font size is reset
        // on every call to 88% of _lvlOff's, with a minimum of 10, so it follows scale changes.
        // For example, 14 gives 12.
        _cardBtn ??= new GUIStyle(_lvlOff) { wordWrap = false, clipping = TextClipping.Overflow };
        _cardBtn.fontSize = Mathf.Max(10, Mathf.RoundToInt(_lvlOff.fontSize * 0.88f));
    }

    /// <summary>
    /// A CardSlider at the left edge, with its width capped at 480 scaled units.
    /// </summary>
    private float WorldSlider(float y, float width, float k, string label, string value, float cur, float min, float max, float step, Action<float> set)
    {
        return CardSlider(0f, y, Mathf.Min(width, 480f * k), k, label, value, cur, min, max, step, set);
    }

    /// <summary>
    /// Chooses the admin or the guest footer text by whether the player can edit.
    /// </summary>
    private static string WorldFooter() => UpiornyGon.CanEdit ? MagiaLang.T("world.footer.admin") : MagiaLang.T("world.footer.guest");
}
