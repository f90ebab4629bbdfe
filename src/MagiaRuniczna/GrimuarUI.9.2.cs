/*
 * Builds the grimoire's world tab, where anyone can switch the language and set the fog audio and
 * ghost volume, and only admins can change the event settings or summon and dismiss apparitions.
 * It also provides a check of the rune table. DrawWorldTab lays out every control top to bottom by
 * moving a running y offset, and uses WorldSlider for each labelled slider row. The tab's scroll
 * height is stored in _worldHeight at the end of each draw and read at the start of the next one,
 * so the scroll area follows content from the previous frame. GUI.enabled is switched around the
 * admin-only controls and is always restored when drawing ends.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    public partial class GrimuarUI : MonoBehaviour
    {
        int _grantLevel = 1;
        int _lastToggleFrame = -1;
        int _openedFrame = -1;
        int _closedFrame = -100;
        float _graphicsHeight = 900f;
        int _tutShown = -1;
        /// <summary>
        /// Content height measured by the previous DrawWorldTab call. The starting value of 700
        /// covers the first frame, before any measurement exists.
        /// </summary>
        float _worldHeight = 700f;

        /// <summary>
        /// Checks the rune table and stops at the first failure, writing the failing id and reason
        /// to detail. The table must hold exactly 24 entries. In each entry, every non-null
        /// template, once filled by WhereFill, must contain no '?'. WhereLines must give 9 lines,
        /// and both ids must be non-empty. The PL and EN hand texts must be both set or both null,
        /// and the same holds for the circle texts. On success, detail summarises the totals.
        /// </summary>
        internal static bool WhereOk(out string detail)
        {
            detail = null;
            if (s_where.Count != 24) { detail = "tożsamości: " + s_where.Count; return false; }
            foreach (WhereDef d in s_where.Values)
            {
                foreach (string template in new[] { d.HandPl, d.HandEn, d.EPl, d.EEn, d.CirclePl, d.CircleEn })
                {
                    // A null template is allowed here. Only its pairing with the other language is
                    // checked further down.
                    if (template == null) continue;
                    if (WhereFill(d.Id, template).Contains("?"))
                    { detail = d.Id + ": brak liczby w „" + template + "”"; return false; }
                }
                if (WhereLines(d.Id).Length != 9 || string.IsNullOrEmpty(d.IdPl) || string.IsNullOrEmpty(d.IdEn))
                { detail = d.Id + ": wiersze"; return false; }
                if ((d.HandPl == null) != (d.HandEn == null) || (d.CirclePl == null) != (d.CircleEn == null))
                { detail = d.Id + ": PL/EN"; return false; }
            }
            detail = "24 runy × 9 wierszy";
            return true;
        }
        /// <summary>
        /// Draws the world tab into area inside a scroll view. Every row advances wy by its own
        /// height plus a gap, scaled by UiScale.
        /// </summary>
        void DrawWorldTab(Rect area)
        {
            float kw = UiScale;
            // Keeps a 24-unit scaled margin inside the scroll view. For example, an area 600 wide
            // at scale 1 gives a content width of 576.
            float w = area.width - 24f * kw;
            // The content height is never below the visible area. It grows to the height measured
            // on the previous frame once the content is taller.
            _refScroll = GUI.BeginScrollView(area, _refScroll, new Rect(0, 0, w, Mathf.Max(area.height, _worldHeight)));
            // The caller's GUI.enabled value is saved so the finally block can restore it even if
            // the admin section disabled it.
            bool gui0 = GUI.enabled;

            // The try/finally keeps BeginScrollView and EndScrollView paired, and GUI.enabled
            // restored, even when drawing throws.
            try
            {
                float wy = 0f;
                float btnW = Mathf.Min(w, 360f * kw);

                GUI.Label(new Rect(0f, wy, w, 45f * kw), MagiaLang.T("book.tab.world"), _detailHead);
                wy += 54f * kw;

                // Drawn before any GUI.enabled change, so the language switch stays usable for
                // every player.
                if (GUI.Button(new Rect(0f, wy, btnW, 38f * kw), MagiaLang.SwitchText(), _lvlOff))
                    MagiaLang.Cycle();
                wy += 48f * kw;

                // Opis zjawiska — PL zostanie na EN-ekranie (brak EN-przekładu tutaj).
                string why = "Upiorny Gon: nocą, przy spokojnym morzu, gdy stoisz na lądzie, na morzu " +
                    "zapala się zielona kula światła. Rośnie, rozlewa się w chmurę zielonej mgły i powoli " +
                    "nadciąga ku brzegowi. Z mgły wychodzą szkielety, draugry i upiory – idą po wodzie, na " +
                    "lądzie ruszają w głąb i atakują graczy i każdego stwora. Z trzecią falą wychodzi boss, " +
                    "a fale idą, dopóki go nie pokonasz – dopiero wtedy mgła wraca w morze, a upiory uciekają " +
                    "z nią. Na brzeg fale wyrzucają wnętrzności, worki krwi i kości. Najwyżej raz na noc i " +
                    "najwyżej trzy noce z rzędu, potem tydzień spokoju.";
                float h2 = CalcH(why, _detailBody, w);
                GUI.Label(new Rect(0f, wy, w, h2), why, _detailBody);
                wy += h2 + BookTextPad * kw;

                bool admin = UpiornyGon.CanEdit;
                bool onNow = UpiornyGon.On;
                // Greys out everything up to the restore below for players who cannot edit. Under
                // IMGUI this means disabled buttons and sliders ignore clicks.
                GUI.enabled = admin;
                if (GUI.Button(new Rect(0f, wy, btnW, 38f * kw),
                        (onNow ? "● " : "○ ") + "Upiorny Gon: " + (onNow ? "włączony" : "wyłączony"),
                        onNow ? _lvlOn : _lvlOff))
                    UpiornyGon.Set(UpiornyGon.OnCfg, !onNow);
                wy += 48f * kw;

                bool walOn = UpiornyGon.WalkersOn;
                if (GUI.Button(new Rect(0f, wy, btnW, 38f * kw),
                        (walOn ? "● " : "○ ") + "Upiory z mgły: " + (walOn ? "tak" : "nie"),
                        walOn ? _lvlOn : _lvlOff))
                    UpiornyGon.Set(UpiornyGon.WalkersCfg, !walOn);
                wy += 48f * kw;

                wy = WorldSlider(wy, w, kw, "Szansa na noc", UpiornyGon.Chance.ToString("0") + "%",
                    UpiornyGon.Chance, 0f, 100f, 5f, v => UpiornyGon.Set(UpiornyGon.ChanceCfg, v));
                // The fog-duration slider appears only while walkers are off.
                if (!walOn)
                    wy = WorldSlider(wy, w, kw, "Czas mgły bez upiorów", UpiornyGon.MaxMinutes.ToString("0.#") + " min",
                        UpiornyGon.MaxMinutes, 2f, 8f, 0.5f, v => UpiornyGon.Set(UpiornyGon.MaxMinCfg, v));
                // Re-enables controls so that each player can set the audio options.
                GUI.enabled = gui0;

                bool aOn = UpiornyGonAudio.On;
                if (GUI.Button(new Rect(0f, wy, btnW, 38f * kw),
                        (aOn ? "● " : "○ ") + "Muzyka i krakanie przy mgle: " + (aOn ? "tak" : "nie"),
                        aOn ? _lvlOn : _lvlOff))
                    UpiornyGonAudio.Set(UpiornyGonAudio.OnCfg, !aOn);
                wy += 48f * kw;
                // The volume slider is hidden while audio is off. Its label shows the value as a
                // share of the game music, so 0.35 reads as "35%".
                if (aOn)
                {
                    wy = WorldSlider(wy, w, kw, "Głośność muzyki Gonu",
                        Mathf.RoundToInt(UpiornyGonAudio.Volume * 100f) + "% muzyki gry",
                        UpiornyGonAudio.Volume, 0f, 1f, 0.05f,
                        v => UpiornyGonAudio.Set(UpiornyGonAudio.VolCfg, v));
                }

                string status = UpiornyGon.Status();
                h2 = CalcH(status, _detailBody, w);
                GUI.Label(new Rect(0f, wy, w, h2), status, _detailBody);
                wy += h2 + 14f * kw;

                // Summon and dismiss are drawn only for admins, as two equal buttons with an
                // 8-unit gap. At scale 1 and width 576, each button is min(576,360)*0.5-4 = 176
                // wide, the second starts at 184, and together they fill 360.
                if (admin)
                {
                    float half = Mathf.Min(w, 360f * kw) * 0.5f - 4f * kw;
                    if (GUI.Button(new Rect(0f, wy, half, 38f * kw), "Przywołaj", _lvlOff))
                        UpiornyGon.Ask(Player.m_localPlayer, true);
                    if (GUI.Button(new Rect(half + 8f * kw, wy, half, 38f * kw), "Odwołaj", _lvlOff))
                        UpiornyGon.Cancel();
                    wy += 46f * kw;
                    // Shows the last reply text only when there is one. Otherwise no space is
                    // reserved for it.
                    if (!string.IsNullOrEmpty(UpiornyGon.LastReply))
                    {
                        h2 = CalcH(UpiornyGon.LastReply, _detailMutedLeft, w);
                        GUI.Label(new Rect(0f, wy, w, h2), UpiornyGon.LastReply, _detailMutedLeft);
                        wy += h2 + 10f * kw;
                    }
                }

                // --- zjawiska świata: Ulv (góry), Olbrzym (morze w burzy)
                wy += 10f * kw;
                GUI.Label(new Rect(0f, wy, w, 40f * kw), "Zjawiska świata", _detailHead);
                wy += 46f * kw;

                string why2 = "Ulv: rzadko, głównie o zmierzchu i nocą, w wysokich górach na grani 80–150 m od ciebie " +
                    "stoi wielki, ciemny wilkołak i tylko patrzy. Podejdź bliżej niż 50 m, wyceluj w niego albo " +
                    "ruszaj ku niemu – ucieknie długimi skokami ku szczytowi i zniknie. Olbrzym na morzu: bardzo " +
                    "rzadko, tylko w burzy, daleko od brzegu – ogromna, w połowie zanurzona sylwetka powoli brodzi " +
                    "przez morze. Gdy podpłyniesz na 130 m, szara mgła ją połyka. Obie zjawy są obojętne: nie " +
                    "atakują, nie da się ich zranić, nie zostawiają łupu ani pinezki. Niedźwiedź ludożerca: " +
                    "rzadko, w gęstym lesie dowolnego biomu i o każdej porze, za twoimi plecami wychodzi " +
                    "krwistoczerwony niedźwiedź i poluje właśnie na ciebie – większy, dużo wytrzymalszy i " +
                    "silniejszy niż zwykły, rośnie w siłę z pokonanymi bossami. Za zabicie dobre łupy.";
                h2 = CalcH(why2, _detailBody, w);
                GUI.Label(new Rect(0f, wy, w, h2), why2, _detailBody);
                wy += h2 + 16f * kw;

                // Locks the apparition toggles and chance sliders to admins again. These settings
                // are written through UpiornyGon.Set.
                GUI.enabled = admin;
                bool ulvOn = MagiaZjawy.UlvOn;
                bool giantOn = MagiaZjawy.GiantOn;

                if (GUI.Button(new Rect(0f, wy, btnW, 38f * kw),
                        (ulvOn ? "● " : "○ ") + "Ulv w górach: " + (ulvOn ? "tak" : "nie"),
                        ulvOn ? _lvlOn : _lvlOff))
                    UpiornyGon.Set(MagiaZjawy.UlvOnCfg, !ulvOn);
                wy += 48f * kw;
                if (ulvOn)
                    wy = WorldSlider(wy, w, kw, "Szansa na dzień – Ulv", MagiaZjawy.UlvChance.ToString("0.#") + "%",
                        MagiaZjawy.UlvChance, 0f, 20f, 0.5f,
                        v => UpiornyGon.Set(MagiaZjawy.UlvChanceCfg, v));

                if (GUI.Button(new Rect(0f, wy, btnW, 38f * kw),
                        (giantOn ? "● " : "○ ") + "Olbrzym na morzu: " + (giantOn ? "tak" : "nie"),
                        giantOn ? _lvlOn : _lvlOff))
                    UpiornyGon.Set(MagiaZjawy.GiantOnCfg, !giantOn);
                wy += 48f * kw;
                if (giantOn)
                    wy = WorldSlider(wy, w, kw, "Szansa na dzień – Olbrzym (w burzy)", MagiaZjawy.GiantChance.ToString("0.#") + "%",
                        MagiaZjawy.GiantChance, 0f, 20f, 0.5f,
                        v => UpiornyGon.Set(MagiaZjawy.GiantChanceCfg, v));

                // --- Niedźwiedź ludożerca — zjawa lasu, podobnie losowana dziennie
                bool bearOn = MagiaNiedzwiedz.On;
                if (GUI.Button(new Rect(0f, wy, btnW, 38f * kw),
                        (bearOn ? "● " : "○ ") + "Niedźwiedź ludożerca: " + (bearOn ? "tak" : "nie"),
                        bearOn ? _lvlOn : _lvlOff))
                    UpiornyGon.Set(MagiaNiedzwiedz.OnCfg, !bearOn);
                wy += 48f * kw;
                if (bearOn)
                    wy = WorldSlider(wy, w, kw, "Szansa na dzień – Niedźwiedź (w lesie)",
                        MagiaNiedzwiedz.Chance.ToString("0.#") + "%",
                        MagiaNiedzwiedz.Chance, 0f, 20f, 0.5f,
                        v => UpiornyGon.Set(MagiaNiedzwiedz.ChanceCfg, v));

                // Restored before the ghost volume slider, which non-admins may also use.
                GUI.enabled = gui0;

                // Głośność zjaw u siebie (Ulv + Olbrzym) — bez admina.
                if (MagiaZjawy.VolumeCfg != null)
                {
                    // The volume slider is shown only while at least one of Ulv or the giant is
                    // on. It writes the config value directly rather than through Set.
                    bool any = MagiaZjawy.UlvOn || MagiaZjawy.GiantOn;
                    if (any)
                        wy = WorldSlider(wy, w, kw, "Głośność zjaw (u ciebie)",
                            (MagiaZjawy.Volume * 100f).ToString("0") + "%",
                            MagiaZjawy.Volume, 0f, 1f, 0.05f,
                            v => { MagiaZjawy.VolumeCfg.Value = v; });
                }

                string st2 = MagiaZjawy.Status();
                h2 = CalcH(st2, _detailBody, w);
                GUI.Label(new Rect(0f, wy, w, h2), st2, _detailBody);
                wy += h2 + 14f * kw;

                if (admin)
                {
                    // Lays out three buttons per row across at most 480 scaled units. At scale 1
                    // and width 576, qW is 480/3-6 = 154, so the buttons start at 0, 162 and 324.
                    // The bear button below spans two columns, 2*154+8 = 316 wide.
                    float qW = Mathf.Min(w, 480f * kw) / 3f - 6f * kw;
                    if (GUI.Button(new Rect(0f, wy, qW, 38f * kw), "Przywołaj Ulva", _lvlOff))
                        MagiaZjawy.Ask(Player.m_localPlayer, false, true);
                    if (GUI.Button(new Rect(qW + 8f * kw, wy, qW, 38f * kw), "Przywołaj Olbrzyma", _lvlOff))
                        MagiaZjawy.Ask(Player.m_localPlayer, true, true);
                    if (GUI.Button(new Rect(2f * (qW + 8f * kw), wy, qW, 38f * kw), "Odwołaj zjawy", _lvlOff))
                        MagiaZjawy.Cancel();
                    wy += 46f * kw;
                    if (GUI.Button(new Rect(0f, wy, 2f * qW + 8f * kw, 38f * kw), "Przywołaj niedźwiedzia", _lvlOff))
                        MagiaNiedzwiedz.Ask(Player.m_localPlayer, true);
                    wy += 46f * kw;
                    if (!string.IsNullOrEmpty(MagiaZjawy.LastReply))
                    {
                        h2 = CalcH(MagiaZjawy.LastReply, _detailMutedLeft, w);
                        GUI.Label(new Rect(0f, wy, w, h2), MagiaZjawy.LastReply, _detailMutedLeft);
                        wy += h2 + 10f * kw;
                    }
                }

                // Saves the final offset plus a bottom margin as the scroll height for the next
                // frame.
                _worldHeight = wy + 24f * kw;
            }
            finally
            {
                GUI.enabled = gui0;
                GUI.EndScrollView();
            }
        }

        /// <summary>Suwak + etykieta + wartość w jednym wierszu karty. Zwraca kolejne y.</summary>
        float WorldSlider(float y, float width, float k, string label, string value,
            float cur, float min, float max, float step, Action<float> set)
        {
            float h = _detailBody.lineHeight + 6f;
            GUI.Label(new Rect(0f, y, width * 0.6f, h), label, _detailBody);
            GUI.Label(new Rect(width * 0.45f, y, width * 0.55f, h), value, _detailMutedLeft);
            y += h + 2f;
            // Clamps cur so an out-of-range stored value still places the handle at an end of the
            // track.
            float v = GUI.HorizontalSlider(new Rect(0f, y + 4f, Mathf.Min(width, 480f * k), 18f * k),
                Mathf.Clamp(cur, min, max), min, max);
            // krok zaokrąglony — rozsądne wartości
            v = Mathf.Round(v / step) * step;
            // Calls set only when the snapped value is more than half a step away from cur, so an
            // untouched slider never writes. For example, with cur 37 and step 5, the snapped
            // value is 35 and the gap of 2 is at most 2.5, so nothing is written. Dragging to 41
            // snaps to 40, a gap of 3, so set(40) is called.
            if (Mathf.Abs(v - cur) > step * 0.5f) set(v);
            return y + 34f * k;
        }

        /// <summary>
        /// Picks the footer text key by the same CanEdit check that gates the admin controls.
        /// </summary>
        static string WorldFooter()
        {
            return UpiornyGon.CanEdit ? MagiaLang.T("world.footer.admin") : MagiaLang.T("world.footer.guest");
        }
    }
}
