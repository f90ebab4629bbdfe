/*
 * Draws the rune-circle window with Unity IMGUI and runs the charging and crafting loops behind
 * it. DrawGui lays out the header, the energy readout, a timed hint, the side column and the right
 * half. It hands the right half to DrawRight, which calls DrawRightTab according to _tab (0
 * crafting ring, 1 charging, 2 transfer, 3 enchanting). PanelTick runs ChargeUpdate and then
 * CraftTick each tick. While the charge button is held, energy and Gebo feed collect in _chargeAcc
 * and _chargeGebo, and ChargeFlush sends them to the station. _expect and _disp keep the shown
 * charge ahead of the synced value. OnOpened and OnClosing reset the selection and send any
 * pending charge.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace MagiaRuniczna {
    // Panel kręgu runicznego.
    public partial class MagiaRuneStationPanel : MonoBehaviour {

        /// Całe okno kręgu: nagłówek z zakładkami, pasek eitru, komunikat, boki i prawa połowa.
        void DrawGui() {
            if (Target == null) return;
            // Clearing Target outside the game makes the first check return early on later frames
            // as well, so nothing is drawn until a station is set again.
            if (!MagiaHudGate.InGame) { Target = null; return; }
            EnsureStyles();
            // Only _card is tested, so all three textures are built together on the first draw and
            // reused afterwards.
            if (_card == null) {
                _card = Solid(new Color(1f, 1f, 1f, 0.045f));
                _line = Solid(new Color(0.97f, 0.86f, 0.62f, 0.18f));
                _frame = Solid(new Color(0.95f, 0.75f, 0.4f, 0.75f));
            }
            // When DrawGuiTex reports that it drew the window, the IMGUI layout below is skipped
            // for this frame.
            if (DrawGuiTex()) return;
            float sc = _sc;
            Layout lay = Compute(Screen.width, Screen.height, sc);
            GamePanelSkin.Window(lay.Panel, sc);
            Player p = Player.m_localPlayer;
            // The title width is capped at 30% of the header: with a 1000 px header it gets at
            // most 300 px, even if the measured text plus padding is wider.
            float titleW = Mathf.Min(lay.Header.width * 0.3f, _title.CalcSize(new GUIContent("Krąg runiczny")).x + 4f * sc);
            GamePanelSkin.Label(new Rect(lay.Header.x, lay.Header.y, titleW, lay.Header.height), "Krąg runiczny", _title);
            float sideW = lay.Side.width;
            DrawHeaderTabs(lay.Header, titleW, sideW, sc);
            if (p != null) {
                // The energy readout sits at the right end of the header and has the side column's
                // width, so it lines up above that column.
                Rect er = new Rect(lay.Header.xMax - sideW, lay.Header.y + 4f * sc, sideW, 26f * sc);
                if (MagiaEnergyLabels.StationY) {
                    float gross = MagiaEnergyLabels.GrossYps;
                    // Free flow is clamped to [0, gross], and the Max keeps the upper bound from
                    // going negative. For example, gross 12 and free 15 show 12 / 12. A zero gross
                    // gives an empty bar instead of a division by zero.
                    float free = Mathf.Clamp(MagiaEnergyLabels.FreeYps, 0f, Mathf.Max(0f, gross));
                    GamePanelSkin.Label(er, "Wolny przepływ: " + free.ToString("0.#") + " / " + gross.ToString("0.#") + " Y/s", _muted);
                    MagiaUiSkin.Bar(new Rect(er.x, er.yMax + 4f * sc, sideW, 10f * sc), gross > 0f ? free / gross : 0f, sc);
                } else {
                    // The player's own eitr is floored for the text, and the bar uses the same Cap
                    // > 0 guard against division by zero.
                    GamePanelSkin.Label(er, "Twój eitr: " + Mathf.FloorToInt(MagiaEnergy.Peek(p)) + " / " + Mathf.FloorToInt(MagiaEnergy.Cap(p)), _muted);
                    MagiaUiSkin.Bar(new Rect(er.x, er.yMax + 4f * sc, sideW, 10f * sc), MagiaEnergy.Cap(p) > 0f ? MagiaEnergy.Peek(p) / MagiaEnergy.Cap(p) : 0f, sc);
                }
            }
            // A 1 px separator is drawn 2 px above the bottom edge of the header.
            GUI.DrawTexture(new Rect(lay.Header.x, lay.Header.yMax - 2f, lay.Header.width, 1f), _line);
            GamePanelSkin.Dark(lay.Left, sc);
            GamePanelSkin.Dark(lay.Right, sc);
            GamePanelSkin.Dark(lay.Side, sc);
            // The hint is shown only while unscaled time is before s_hintUntil, so a changed time
            // scale neither stretches nor freezes it.
            if (!string.IsNullOrEmpty(s_hint) && Time.unscaledTime < s_hintUntil) {
                GamePanelSkin.Dark(lay.Hint, sc);
                // The centred style is copied from _body once: single line, clipped, so long hints
                // can't push into the neighbouring areas.
                if (_mutedCenterHint == null)
                    _mutedCenterHint = new GUIStyle(_body) { alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Clip };
                GamePanelSkin.Label(lay.Hint, s_hint, _mutedCenterHint);
            }
            // DrawSide returns true when the panel should close; returning right after Close stops
            // the left and right halves from drawing for a closed panel.
            if (DrawSide(lay.Side, sc)) { Close(); return; }
            DrawLeft(lay.Left);
            // On the transfer tab the ring goes into the first rect from TransLayout, and both
            // text limits are its bottom edge, leaving the space below it to DrawTransStrip.
            if (_tab == 2) {
                Rect[] tl = TransLayout(lay.Right, sc);
                DrawRight(tl[0].center, RingR(tl[0], sc), RingIcon(tl[0], sc), lay.Right.x, lay.Right.width, tl[0].yMax, tl[0].yMax);
                DrawTransStrip(lay.Right, p);
                return;
            }
            // On the other tabs the ring is centred in the right rect, and the caption area starts
            // 70 scaled pixels above its bottom.
            DrawRight(lay.Right.center, RingR(lay.Right, sc), RingIcon(lay.Right, sc), lay.Right.x, lay.Right.width, lay.Right.yMax - 70f * sc, lay.Right.yMax);
        }

        /// Prawa połowa ramy: zakładka, a gdy ta nic nie narysuje, runy na obwodzie, kule i napis.
        void DrawRight(Vector2 cc, float ring, float icon, float rx, float rw, float below, float bottom) {
            // The fallback drawing below runs only if the tab code leaves handled false.
            bool handled = false;
            try { DrawRightTab(cc, ring, icon, rx, rw, below, bottom, ref handled); }
            catch (ExitGUIException) { throw; } // sterowanie IMGUI, nie błąd
            catch (Exception e) {
                // Any other exception from a tab is logged with the tab number and counted.
                // GUI.enabled and GUI.color are restored because the failed tab may have left them
                // changed. Setting handled stops the fallback from drawing over it.
                handled = true;
                GUI.enabled = true; GUI.color = Color.white; RightTabErrors++;
                MagiaLog.Site("MagiaRuneStationPanel.DrawRightTab#" + _tab, e);
            }
            if (handled) return;
            // The fallback draws all 24 rune slots on the circle and skips any rune without an
            // icon.
            for (int i = 0; i < 24; i++) {
                Vector2 p = RuneOnCircle(i, cc, ring);
                Texture2D ic = RuneIcon(i);
                if (ic != null) GUI.DrawTexture(new Rect(p.x - icon / 2f, p.y - icon / 2f, icon, icon), ic, ScaleMode.ScaleToFit);
            }
            // Three orbs of 64 scaled pixels are placed at 42% of the ring radius.
            float orbSize = 64f * _sc;
            for (int i = 0; i < 3; i++) {
                Vector2 p = OrbPos(i, cc, ring * 0.42f);
                GUI.DrawTexture(new Rect(p.x - orbSize / 2f, p.y - orbSize / 2f, orbSize, orbSize), _orbTex);
            }
            GamePanelSkin.Label(new Rect(rx, below, rw, 60f * _sc), "Wytwarzanie amuletów pojawi się w następnej wersji.", _muted);
        }

        /// <summary>
        /// RepeatButton reports only on the frames it sees while pressed, so holding is treated as
        /// ongoing for 0.15 s after the last report. Releasing the button makes this false after
        /// that grace time.
        /// </summary>
        private bool ChargeHeld { get { return Time.unscaledTime - _chargeHeldAt < 0.15f; } }
        void ChargeUpdate(Player p) {
            var st = Target;
            if (st == null || p == null) return;
            RuneOfGebo.GeboZone gz; MagiaPillarPiece pillar;
            // The Gebo source and its available pool are looked up again every tick, so the limit
            // below follows changes near the station.
            _chargeSrc = RuneOfGebo.GeboFeed.StationSource(st.transform.position, out _chargeSrcPool, out gz, out pillar);
            if (ChargeHeld && st.PendingRune >= 0) {
                // When both accumulators are empty a new batch begins, and it records the
                // station's PendingId; ChargeFlush later sends that id with RequestCharge.
                if (_chargeAcc <= 0f && _chargeGebo <= 0f) _chargeId = st.PendingId;
                // The remaining room uses TrueCharge, which already includes unsent amounts, so
                // the same room is not filled twice before a flush.
                float left = st.PendingCap - TrueCharge(st);
                float want = MagiaStationFlow.On ? MagiaFlowChargeStep.Want(Time.deltaTime, left) : ChargeStep(Time.deltaTime, float.MaxValue, left);
                // Gebo may supply only what is left in the pool after this batch's earlier draws:
                // pool 10 with 7 already taken allows at most 3.
                float gbf = RuneOfGebo.GeboFeed.FromGebo(want, _chargeSrcPool - _chargeGebo);
                _chargeGebo += gbf;
                // In flow mode the rest is asked from MagiaStationFlow and only the granted amount
                // is added. Otherwise the rest comes from the player's eitr, capped at what they
                // hold minus what is already accumulated. For example, eitr 20, accumulated 18 and
                // need 5 adds only 2.
                if (MagiaStationFlow.On) _chargeAcc += MagiaStationFlow.Grant(StationFlowRules.Ask(want, gbf));
                else _chargeAcc += Mathf.Max(0f, Mathf.Min(want - gbf, MagiaEnergy.Peek(p) - _chargeAcc));
            }
            else if (MagiaStationFlow.On) MagiaStationFlow.End();
            // Pending amounts are sent once the send time is reached or the button is released.
            // While the button is held, that means one request per 0.25 s; after release, the
            // remainder goes out on the next tick.
            if ((_chargeAcc > 0f || _chargeGebo > 0f) && (Time.unscaledTime >= _chargeSendAt || !ChargeHeld)) ChargeFlush();
            SmoothTick(st);
        }

        /// <summary>
        /// Gives the charge to show and to measure room against. The synced PendingCharge is raised
        /// to a live expectation, then unsent amounts are added, and the result is capped. For
        /// example, synced 40, _expect 55, acc 3, gebo 2 and cap 100 give 60.
        /// </summary>
        float TrueCharge(MagiaRuneStationPiece st) {
            float chg = st.PendingCharge;
            float ex = _expect >= 0f ? Mathf.Max(chg, _expect) : chg;
            return Mathf.Min(st.PendingCap, ex + _chargeAcc + _chargeGebo);
        }

        void SmoothTick(MagiaRuneStationPiece st) {
            // The key ties smoothing to one station and one rune, so switching either restarts the
            // display. While no rune is pending, the display resets on every tick.
            int key = st.GetInstanceID() * 31 + st.PendingRune;
            if (key != _dispKey || st.PendingRune < 0) { _dispKey = key; _disp = -1f; _expect = -1f; }
            // The expectation is dropped once the synced charge comes within 0.01 of it, or after
            // 3 s, so a request that never shows up can't hold the display up for good.
            if (_expect >= 0f && (st.PendingCharge >= _expect - 0.01f || Time.unscaledTime - _expectAt > 3f)) _expect = -1f;
            float tc = TrueCharge(st);
            // The first tick after a reset jumps straight to the true value, and later ticks ease
            // toward it with SmoothCharge.
            _disp = _disp < 0f ? tc : SmoothCharge(_disp, tc, Time.unscaledDeltaTime);
        }

        float ShownSmooth(MagiaRuneStationPiece st) {
            // The smoothed value is used only while it belongs to this station and rune; otherwise
            // the unsmoothed TrueCharge is returned.
            return st.GetInstanceID() * 31 + st.PendingRune == _dispKey && _disp >= 0f ? Mathf.Min(st.PendingCap, _disp) : TrueCharge(st);
        }

        /// <summary>
        /// In flow mode the eitr share was already granted through MagiaStationFlow, so nothing is
        /// paid here. Only the Gebo amount actually drawn from the source is sent, and that can be
        /// less than _chargeGebo.
        /// </summary>
        void ChargeFlushFlow() {
            var p = Player.m_localPlayer;
            if ((_chargeAcc > 0f || _chargeGebo > 0f) && p != null && Target != null) {
                float a = _chargeAcc; ZDOID src;
                float gb = RuneOfGebo.GeboFeed.DrawForStation(Target.transform.position, _chargeGebo, out src);
                if (a + gb > 0f) {
                    Target.RequestCharge(a, gb, _chargeId, src);
                    // The new expectation starts from the higher of the old expectation and the
                    // synced charge, then adds what was sent and caps the total. For example, no
                    // expectation, synced 30, eitr 4, Gebo 1 and cap 100 give 35.
                    _expect = Mathf.Min(Target.PendingCap, (_expect >= 0f ? Mathf.Max(_expect, Target.PendingCharge) : Target.PendingCharge) + a + gb);
                    _expectAt = Time.unscaledTime;
                }
            }
            // Accumulators are cleared even when nothing could be sent, and the next send is
            // scheduled 0.25 s ahead.
            _chargeAcc = 0f; _chargeGebo = 0f; _chargeSendAt = Time.unscaledTime + 0.25f;
        }

        void ChargeFlush() {
            if (MagiaStationFlow.On) { ChargeFlushFlow(); return; }
            var p = Player.m_localPlayer;
            if ((_chargeAcc > 0f || _chargeGebo > 0f) && p != null && Target != null) {
                // The payment is limited to the eitr held now, because it can have dropped since
                // the amount was accumulated.
                float pay = Mathf.Min(_chargeAcc, MagiaEnergy.Peek(p));
                if (pay > 0f) MagiaEnergy.Pay(p, pay, EnergyUse.Station);
                ZDOID src;
                float gb = RuneOfGebo.GeboFeed.DrawForStation(Target.transform.position, _chargeGebo, out src);
                if (pay + gb > 0f) {
                    Target.RequestCharge(pay, gb, _chargeId, src);
                    _expect = Mathf.Min(Target.PendingCap, (_expect >= 0f ? Mathf.Max(_expect, Target.PendingCharge) : Target.PendingCharge) + pay + gb);
                    _expectAt = Time.unscaledTime;
                }
            }
            _chargeAcc = 0f; _chargeGebo = 0f; _chargeSendAt = Time.unscaledTime + 0.25f;
        }

        void DrawChargeButton(CircleGeo g, MagiaRuneStationPiece st, float sc) {
            if (_btnFill == null) {
                _btnFill = Solid(new Color(0.13f, 0.11f, 0.086f, 0.98f));
                _btnRim = Solid(new Color(0.9f, 0.75f, 0.45f, 1f));
                _btnRimSoft = Solid(new Color(0.9f, 0.75f, 0.45f, 0.28f));
            }
            // The layout is computed again only to get the bottom of the right rect, which limits
            // where the button can sit.
            Rect panel = Compute(Screen.width, Screen.height, sc).Right;
            float orbC = g.OrbC;
            Rect br = ChargeBtnRect(g.C, orbC, panel.yMax, sc);
            float tc = TrueCharge(st);
            // The button counts as full if the shown charge reads as full, or if ChargeFull says
            // so for the synced charge plus the unsent amounts.
            bool full = MagiaStationPanelRules.ChargeFullShown(tc, st.PendingCap) || ChargeFull(st.PendingCharge, _chargeAcc, _chargeGebo, st.PendingCap);
            bool hasRune = st.PendingRune >= 0;

            Color prevCol = GUI.color;
            if (full) { // pulsujący poświat
                // The glow alpha swings between 0.2 and 0.5 over time.
                float gl = 0.35f + 0.15f * Mathf.Sin(Time.unscaledTime * 2.5f);
                GUI.color = new Color(1f, 0.78f, 0.35f, gl);
                GUI.DrawTexture(new Rect(br.x - 22f * sc, br.y - 22f * sc, br.width + 44f * sc, br.height + 44f * sc), Glow());
                GUI.color = prevCol;
            }
            GUI.DrawTexture(br, _btnFill);
            // The rim is at least 2 px thick and is drawn as nested 1 px frames: scale 1 gives 3
            // frames, and scale 0.5 gives 2.
            float bw = Mathf.Max(2f, 3f * sc);
            for (int i = 0; i < Mathf.RoundToInt(bw); i++)
                Frame(new Rect(br.x + i, br.y + i, br.width - 2f * i, br.height - 2f * i), _btnRim);
            float gp = 5f * sc;
            Frame(new Rect(br.x + gp, br.y + gp, br.width - 2f * gp, br.height - 2f * gp), _btnRimSoft);
            bool hv = br.Contains(Event.current.mousePosition);
            GUI.color = hv ? new Color(1f, 0.93f, 0.72f, 1f) : new Color(0.97f, 0.86f, 0.62f, 1f);
            GamePanelSkin.Label(br, full ? "Zabierz" : "Nasycaj", _btnLbl);
            GUI.color = prevCol;

            Event evn = Event.current;
            // The hint row sits 8 scaled pixels below the button, and its left edge is 200 scaled
            // pixels left of the circle centre.
            Rect hintR = new Rect(g.C.x - 200f * sc, br.yMax + 8f * sc, SideW * sc, ChargeHintH * sc);
            bool offer = !full && MagiaStationPanelRules.TakeOffered(hasRune, ChargeHeld);
            // A left press on the button or on the hint sets _takeArmed through TakeArm. The take
            // clicks below go ahead only when TakeAllowed accepts that flag.
            if (evn != null && evn.type == EventType.MouseDown && evn.button == 0) {
                if (br.Contains(evn.mousePosition)) _takeArmed = MagiaStationPanelRules.TakeArm(full);
                else if (hintR.Contains(evn.mousePosition)) _takeArmed = MagiaStationPanelRules.TakeArm(offer);
            }
            // The arming is dropped whenever neither the full button nor the offered take is on
            // screen.
            if (!full && !offer) _takeArmed = false;
            // When full, a click takes the item, and pending charge is flushed first so it reaches
            // the station before the take request. When not full, RepeatButton keeps refreshing
            // _chargeHeldAt, which drives ChargeHeld.
            if (full) {
                if (GUI.Button(br, GUIContent.none, GUIStyle.none) && TakeAllowed(_takeArmed)) {
                    _takeArmed = false; ChargeFlush(); st.RequestTake(); Hint(Player.m_localPlayer, "Zabieram z kręgu…");
                }
            } else if (GUI.RepeatButton(br, GUIContent.none, GUIStyle.none)) _chargeHeldAt = Time.unscaledTime;
            // The take offer shows the charge as ChargeShown formats it; after a take, drawing
            // stops for this frame.
            if (offer) {
                GUI.color = hintR.Contains(Event.current.mousePosition) ? new Color(1f, 0.93f, 0.72f, 1f) : new Color(0.97f, 0.86f, 0.62f, 0.9f);
                GamePanelSkin.Label(hintR, "Zabierz (ładunek " + MagiaStationPanelRules.ChargeShown(tc, st.PendingCap) + ")", _mutedCenter);
                GUI.color = prevCol;
                if (GUI.Button(hintR, GUIContent.none, GUIStyle.none) && TakeAllowed(_takeArmed)) {
                    _takeArmed = false; ChargeFlush(); st.RequestTake(); Hint(Player.m_localPlayer, "Zabieram z kręgu…"); return;
                }
            } else GamePanelSkin.Label(hintR, full ? "przedmiot wraca do plecaka" : "trzymaj, by ładować  ·  puść, by przerwać", _mutedCenter);
        }

        /// <summary>
        /// The style is built once from _chargeLbl, so its font size keeps the scale in effect at
        /// first use.
        /// </summary>
        GUIStyle _btnLbl { get { if (_btnLblStyle == null) _btnLblStyle = new GUIStyle(_chargeLbl) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = Mathf.RoundToInt(ChargeHintH * _sc) }; return _btnLblStyle; } }

        /// Samosprawdzenie układu przycisku ładowania; mierzy skalę 1, bo sprawdzany jest
        /// kod, nie bieżące okno. Wszystkie warunki muszą być prawdziwe jednocześnie.
        internal static bool SmokeChargeBtn() {
            // The anchor uses SideW as its y coordinate and fixed sizes, so the checks depend only
            // on the layout constants.
            const float sc = 1f;
            Vector2 cc = new Vector2(500f, MagiaRuneStationPanel.SideW);
            float orbC = 180f;
            Rect br = ChargeBtnRect(cc, orbC, 1000f, sc);
            Rect hintR = new Rect(cc.x - 160f, cc.y + orbC + MagiaRuneStationPanel.SecGap, 320f, MagiaRuneStationPanel.EnchRowH);
            Rect tabR = new Rect(cc.x - 160f, cc.y + orbC + MagiaRuneStationPanel.ChargeBtnH, 320f, MagiaRuneStationPanel.EnchGap);
            // The button must start at or below the lower edge of the tab rect and overlap neither
            // the tab rect nor the hint rect.
            bool gap = br.y >= tabR.yMax && !br.Overlaps(hintR) && !br.Overlaps(tabR);
            // With the panel bottom at its smallest allowed height, the button plus TabH must
            // still fit above it, with 0.01 of tolerance.
            Rect brMin = ChargeBtnRect(cc, orbC, cc.y + orbC + MagiaRuneStationPanel.EnchMissMin, sc);
            bool fitMin = brMin.yMax + MagiaRuneStationPanel.TabH <= cc.y + orbC + MagiaRuneStationPanel.EnchMissMin + 0.01f;
            // ChargeFull is checked on three fixed inputs against the cap EnchMissMin: a raw 64
            // must not count as full, 99.995 must, and 60 with 30 accumulated and 10 of Gebo must.
            bool ladder = !ChargeFull(64f, 0f, 0f, MagiaRuneStationPanel.EnchMissMin)
                && ChargeFull(99.995f, 0f, 0f, MagiaRuneStationPanel.EnchMissMin)
                && ChargeFull(60f, 30f, 10f, MagiaRuneStationPanel.EnchMissMin);
            return gap && fitMin && ladder && Mathf.Abs(br.center.x - cc.x) < 0.01f;
        }

        static void Arc(Vector2 c, float r, float w, float from, float to, Color col) {
            // An empty or reversed range draws nothing.
            if (to <= from) return;
            Color prev = GUI.color;
            GUI.color = col;
            // Dots are spaced about half their width apart along the arc. For example, r 100 and w
            // 4 on a full ring gives ceil(2π·100/2) = 315 steps. The count is clamped to 2..2000.
            int steps = Mathf.Clamp(Mathf.CeilToInt(2f * Mathf.PI * r * (to - from) / Mathf.Max(1f, w * 0.5f)), 2, 2000);
            Texture2D dot = DotTex();
            for (int i = 0; i <= steps; i++) {
                float a = from + (to - from) * i / steps;
                // Fraction 0 maps to angle π/2, and each whole unit of fraction subtracts 2π.
                Vector2 p = OnCircle(c, r, Mathf.PI / 2f - a * Mathf.PI * 2f);
                GUI.DrawTexture(new Rect(p.x - w / 2f, p.y - w / 2f, w, w), dot);
            }
            GUI.color = prev;
        }

        static void Ring(Vector2 c, float r, float w, Color col) { Arc(c, r, w, 0f, 1f, col); }

        /// Sprite wpasowany w prostokąt z zachowaniem proporcji, wyśrodkowany.
        static void DrawSpriteFit(Rect box, Sprite s) {
            if (s == null || s.texture == null) return;
            Rect tr = s.textureRect;
            // The scale is the smaller of the two ratios, and the Max(1) guards against a
            // zero-sized sprite rect. For example, a 64×64 sprite in a 100×50 box gets k 0.78 and
            // is drawn 50×50, centred.
            float k = Mathf.Min(box.width / Mathf.Max(1f, tr.width), box.height / Mathf.Max(1f, tr.height));
            float w = tr.width * k, h = tr.height * k;
            DrawSprite(new Rect(box.center.x - w / 2f, box.center.y - h / 2f, w, h), s);
        }

        void OnOpened() {
            // Orb slots are emptied on every open. Selection and charge state are kept only when
            // SelectionBound accepts the new station id, which is 0 when Target is null.
            for (int i = 0; i < 3; i++) _orb[i] = null;
            int sid = Target != null ? Target.GetInstanceID() : 0;
            if (!MagiaStationPanelRules.SelectionBound(_boundStation, sid)) {
                _enchItem = null; _enchRune = -1; _enchFx = null;
                _expect = -1f; _disp = -1f; _chargeAcc = 0f; _chargeGebo = 0f;
            }
            _boundStation = sid;
            _takeArmed = false;
        }

        /// <summary>
        /// Pending charge is sent before the panel closes, and any running craft is cancelled.
        /// </summary>
        void OnClosing() { ChargeFlush(); _craftStart = -1f; _takeArmed = false; }

        static void DrawSprite(Rect r, Sprite s) {
            if (s == null || s.texture == null) return;
            Rect tr = s.textureRect;
            // Normalizacja przez rozmiar pełnego atlasu.
            Rect uv = new Rect(tr.x / s.texture.width, tr.y / s.texture.height,
                               tr.width / s.texture.width, tr.height / s.texture.height);
            GUI.DrawTextureWithTexCoords(r, s.texture, uv);
        }

        /// <summary>
        /// Charging runs before crafting on each tick.
        /// </summary>
        void PanelTick(Player p) { ChargeUpdate(p); CraftTick(p); }

        float Progress {
            // A _craftStart of -1 means no craft is running.
            get { return CraftProgress(_craftStart, Time.unscaledTime); }
        }

        /// Powód, dla którego nie da się teraz wytworzyć (null, gdy się da); wypełnia przepis i kule.
        string CraftBlockNow(Player p, out List<KeyValuePair<string, int>> req) {
            // The heart recipe comes from config when present, otherwise from the built-in string,
            // and it is blocked unless the parsed list is non-empty and fully held.
            if (_craftMode == 1) {
                string str = MagiaAltar.HeartRecipeCfg != null ? MagiaAltar.HeartRecipeCfg.Value : "SurtlingCore:1,BlackMetal:2,Crystal:2,Tar:6";
                req = MagiaAltarRules.ParseRecipe(str); FillOrbs(req);
                bool have = req != null && req.Count > 0 && MagiaBookInventory.HasExactCached(p, req);
                return CraftBlock(req != null && req.Count > 0, false, have, true);
            }
            if (_craftMode == 2) {
                req = MagiaWardStoneRules.Recipe("FineWood:10,GreydwarfEye:5,SurtlingCore:1"); FillOrbs(req);
                bool have = req != null && req.Count > 0 && MagiaBookInventory.HasExactCached(p, req);
                return CraftBlock(req != null && req.Count > 0, false, have, true);
            }
            // An amulet needs a recipe, a rune pending on the station, orbs matching the recipe
            // plus matching inventory, and a non-empty cleaned name.
            req = MagiaAmulet.RecipeFor(_kind, (MagiaRuneId)_rune);
            Inventory inv = p.GetInventory(); FillOrbs(req);
            return CraftBlock(req != null, Target != null && Target.PendingRune >= 0,
                              req != null && OrbsMatch(_orb, req) && MagiaBookInventory.HasExactCached(p, req), MagiaAmulet.CleanName(_nameField).Length > 0);
        }

        /// Odbiera wytworzony przedmiot po zakończeniu paska.
        void CraftTick(Player p) {
            if (_craftStart < 0f || Target == null || p == null) return;
            if (Progress < 1f) return;
            // The start is cleared before the checks, so a failed check does not retry on every
            // frame; a new StartCraft is needed.
            _craftStart = -1f;
            List<KeyValuePair<string,int>> req;
            if (CraftBlockNow(p, out req) != null) return;            // stan zmienił się w trakcie
            // Materials are removed, from the inventory or chests, before the item is handed out.
            if (!MagiaBookInventory.TakeExactWithChests(p, req)) return;
            if (_craftMode == 1) {                                   // Runiczne Serce
                if (!MagiaAltar.GiveHeart(p)) { Hint(p, "Brak miejsca w ekwipunku"); return; }
                Hint(p, "Runiczne Serce – gotowe");
            } else if (_craftMode == 2) {                            // kamień strażniczy
                if (!MagiaWardStone.GivePlain(p)) { Hint(p, "Brak miejsca w ekwipunku"); return; }
                Hint(p, "Kamień strażniczy – wyryj Moc w Zaklinaniu");
            } else {
                // An amulet is crafted by the station itself, and the panel then moves to the
                // charging tab.
                Target.RequestCraft(_rune, _nameField, _kind);
                _tab = 1; // dalej zakładka ładowania
            }
        }

        void StartCraft() {
            // A craft that is already running is not restarted.
            if (_craftStart < 0f) _craftStart = Time.unscaledTime;
        }

        /// Prawy panel (tab 0/1/2/3).
        void DrawRightTab(Vector2 cc, float ring, float icon, float rx, float rw,
                          float below, float bottom, ref bool handled) {
            // handled is set right away, so DrawRight's fallback is skipped even when this returns
            // early for lack of a station or player.
            handled = true;
            var st = Target; var p = Player.m_localPlayer;
            if (st == null || p == null) return;
            float sc = _sc;
            Color oldGui = GUI.color;
            if (_ringTex == null) _ringTex = Disc(new Color(0f, 0f, 0f, 0f), new Color(0.97f, 0.86f, 0.62f, 0.22f), 0.985f);
            if (_trackTex == null) _trackTex = Disc(new Color(0f, 0f, 0f, 0f), Color.white, 0.985f);
            var g = Geo(cc, ring, icon, sc, LabelLine());
            if (_tab == 3) { // zaklinanie
                // The enchanting rect is mirrored around the ring centre: centre y 400 and bottom
                // 700 give top 100 and height 600.
                float sBot = 2f * cc.y - bottom;
                DrawEnchRight(new Rect(rx, sBot, rw, bottom - sBot), p);
                return;
            }
            if (_tab == 1) { DrawChargeCentre(g, st); return; } // zakładka ładowania
            // The ring disc reaches 0.75 icon beyond the ring radius, so the icons sit inside it.
            float ringD = (ring + icon * 0.75f) * 2f, trackD = g.Sep * 2f;
            if (!_texOn) {
                GUI.DrawTexture(new Rect(cc.x - ringD / 2f, cc.y - ringD / 2f, ringD, ringD), _ringTex);
                GUI.DrawTexture(new Rect(cc.x - trackD / 2f, cc.y - trackD / 2f, trackD, trackD), _ringTex);
            }
            for (int i = 0; i < 24; i++) {
                Vector2 pos = RingPos(i, cc, ring);
                // On the transfer tab every slot is a candidate, but a slot is usable only if
                // TransTargetOk allows it and it is not the item's current rune, which is -1 when
                // no item is chosen.
                bool tr = _tab == 2, cr = tr ? true : MagiaAmulet.Craftable((MagiaRuneId)i);
                int tc = tr && _transItem != null ? MagiaChargeable.RuneOf(_transItem) : -1;
                bool ok = tr ? TransTargetOk(_transItem != null && !MagiaAmulet.IsAmulet(_transItem), i) && i != tc : cr;
                int act = tr ? _transRune : _rune;
                bool sel = i == act; float iw = sel ? icon * RingSelMul : icon;
                var r = new Rect(pos.x - iw / 2f, pos.y - iw / 2f, iw, iw);
                DrawRingRune(pos, icon, RuneIcon(i), sel, ok, Color.white);
                // On the crafting tab a rune can be picked only while no craft is running. On the
                // transfer tab a pick needs a chosen item.
                if (_tab == 0 && ok && _craftStart < 0f && GUI.Button(r, GUIContent.none, GUIStyle.none)) _rune = i;
                else if (tr && ok && _transItem != null && GUI.Button(r, GUIContent.none, GUIStyle.none)) _transRune = i;
            }
            if (_tab == 0) DrawCraftCircle(g, p, st);
            else if (_tab == 2) DrawTransCentre(g, p);
        }

        float LabelLine() { return LabelLineFor(_sc); }
    }
}
