/*
 * Draws a centred meditation status line on the HUD and runs the local player's meditation session
 * each frame. MagiaMedHud builds its text from one of two sources: the stone-charge status, which
 * takes priority, or the energy meter and buff state. It rebuilds the string only when a numeric
 * key of the shown values changes. Its OnGUI never refreshes and draws whatever the Wants getter
 * last cached. MagiaEnergyMeditation.Update toggles sitting with H, consumes end requests raised
 * through its static methods, and ends the session on break actions, damage or attacks unless
 * stone protection is active. It then feeds the resulting state to MagiaEnergy.MedStep and
 * MagiaPasStoneCharge.Frame.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaMedHud
    {
        private static string s_text;            // null = nic nie rysuj

        /// <summary>
        /// Created on the first repaint rather than in a field initializer, because Unity's
        /// GUI.skin can only be read inside an OnGUI call.
        /// </summary>
        private static GUIStyle s_st;

        /// <summary>
        /// Key of the values behind the cached text, or -1 when there is none. Each source adds its
        /// own base so their keys fall in separate ranges: 1e9 for sitting, 2e9 for the buff and
        /// 3e9 for stone status.
        /// </summary>
        private static long s_key = -1L;

        /// <summary>
        /// Reading this property is what refreshes the cached text, so a caller that checks it
        /// before drawing gets current text.
        /// </summary>
        internal static bool Wants
        {
            get
            {
                Refresh();
                return s_text != null;
            }
        }

        private static void Refresh()
        {
            if (MagiaPasStoneCharge.StatusWants)
            {
                string pas = MagiaPasStoneCharge.StatusText();
                // The stone status is keyed by its string hash, so the text is reassigned only
                // when the status string changes.
                long pk = 3000000000L + (pas != null ? pas.GetHashCode() : 0);
                if (pk == s_key && s_text != null) return;
                s_key = pk;
                s_text = pas;
                return;
            }
            float meter, threshold, buffLeft, buffMag;
            // Kind 0 hides the line, kind 2 shows the buff line, and any other kind shows the
            // sitting line.
            int kind = MagiaEnergy.MedHudKind(out meter, out threshold, out buffLeft, out buffMag);
            if (kind == 0) { s_text = null; s_key = -1; return; }
            // Kind 1 shows the stage computed live from the meter and threshold. Every other shown
            // kind falls back to the peak stage reached.
            int live = MagiaEnergy.MedPeakStage;
            if (kind == 1) live = MeditationStageRules.Stage(meter, threshold);
            // Worked example: a buff with 12.3 s left and magnitude 0.25 gives 2000000000 +
            // 13*1000 + 25 = 2000013025, so the text changes once per whole second or per 0.01 of
            // magnitude. Sitting with meter 47.8 at stage 3 gives 1000000000 + 47000 + 3 =
            // 1000047003.
            long key = kind == 2
                ? (2000000000L + (long)Mathf.Ceil(buffLeft) * 1000L + (long)(buffMag * 100f))
                : (1000000000L + (long)Mathf.Floor(meter) * 1000L + live);
            if (key == s_key && s_text != null) return;   // ten sam obraz – bez realokacji
            s_key = key;
            s_text = kind == 2
                ? MeditationStageRules.BuffLine(buffMag, buffLeft, MagiaLang.En)
                : MeditationStageRules.SittingLine(live, meter, MagiaLang.En);
        }

        /// <summary>
        /// Hides the line outside gameplay, when the user has hidden the HUD, while inventory, map,
        /// console, text input or pause menu is open, and when either key bar is hidden. Any
        /// exception also hides it.
        /// </summary>
        private static bool Allowed()
        {
            try
            {
                if (!MagiaHudGate.InGame) return false;
                if (Hud.instance != null && Hud.IsUserHidden()) return false;
                if (InventoryGui.IsVisible() || Minimap.IsOpen()
                    || Console.IsVisible() || TextInput.IsVisible()) return false;
                if (Menu.IsVisible()) return false;                  // pauza ESC
                if (!MagiaKeyBar.StationBarVisible() || !MagiaKeyBar.PanelBarVisible()) return false;
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaMedHud.Allowed", ex); return false; }
        }

        internal static void OnGUI()
        {
            try
            {
                // Draws only on Repaint events, so the labels below are emitted once per frame and
                // not again for layout or input events.
                if (Event.current == null || Event.current.type != EventType.Repaint) return;
                if (s_text == null || !Allowed()) return;
                float sw = Screen.width, sh = Screen.height;
                float s = MagiaUruzHudRules.Scale(sh);
                if (s_st == null)
                {
                    s_st = new GUIStyle(GUI.skin.label)
                    {
                        fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                        wordWrap = false, clipping = TextClipping.Overflow
                    };
                }
                s_st.fontSize = MagiaUruzHudRules.FontPx(sh);
                // The size is measured at the current font size. Because wrapping is off and
                // clipping is Overflow, text wider than the 60%-of-screen box cap spills past the
                // box instead of being cut.
                Vector2 sz = s_st.CalcSize(new GUIContent(s_text));
                float bgH = sz.y + 2f * s;
                float bgW = Mathf.Min(sz.x + 6f * s, sw * 0.6f);
                float bgX = (sw - bgW) * 0.5f;
                // Passes the configured orb size, or 0.61 when the config entry is missing, so the
                // line is placed relative to the same belt, health and flow rectangles the rest of
                // the HUD uses.
                MagiaHudLayoutRules.Layout hl = MagiaHudLayoutRules.Compute(
                    sw, sh, MagiaFlowOrb.SizeCfg != null ? MagiaFlowOrb.SizeCfg.Value : 0.61f, 70f);
                // Placement runs in order: start just below the belt, keep clear of a bottom
                // margin of 90*s, then drop below the lower of the health and flow bars if it
                // would overlap health, then clamp to 8*s above the screen bottom. With s = 1, sh
                // = 1080 and bgH = 30, y can be at most 960 after the first clamp and 1042 after
                // the last.
                float y = hl.Belt.Bottom + 6f * s;
                float limit = sh - 90f * s;
                if (y > limit - bgH) y = limit - bgH;
                if (y < hl.Health.Bottom + 4f * s) y = Mathf.Max(hl.Health.Bottom, hl.Flow.Bottom) + 4f * s;
                if (y + bgH > sh - 8f * s) y = sh - 8f * s - bgH;
                // On screens too short for the box the last clamp can go negative. In that case
                // nothing is drawn.
                if (y < 0f) return;
                Rect bg = new Rect(bgX, y, bgW, bgH);
                float outlinePx = MagiaUruzHudRules.OutlinePx(sh);
                // A strongly negative depth puts this GUI in front of OnGUI layers that use a
                // higher depth.
                GUI.depth = -911;
                var shadow = new Color(0f, 0f, 0f, 0.55f);
                var dark = new Color(0.04f, 0.03f, 0.02f, 0.95f);
                // Draw order matters because later labels paint over earlier ones. First comes a
                // soft shadow offset by 1.5 outline widths, then eight dark copies shifted by one
                // outline width in every direction to form an outline, and finally the tinted text
                // on top.
                s_st.normal.textColor = shadow;
                GUI.Label(new Rect(bg.x + outlinePx * 1.5f, bg.y + outlinePx * 1.5f,
                    bg.width, bg.height), s_text, s_st);
                s_st.normal.textColor = dark;
                GUI.Label(new Rect(bg.x - outlinePx, bg.y, bg.width, bg.height), s_text, s_st);
                GUI.Label(new Rect(bg.x + outlinePx, bg.y, bg.width, bg.height), s_text, s_st);
                GUI.Label(new Rect(bg.x, bg.y - outlinePx, bg.width, bg.height), s_text, s_st);
                GUI.Label(new Rect(bg.x, bg.y + outlinePx, bg.width, bg.height), s_text, s_st);
                GUI.Label(new Rect(bg.x - outlinePx, bg.y - outlinePx, bg.width, bg.height), s_text, s_st);
                GUI.Label(new Rect(bg.x + outlinePx, bg.y + outlinePx, bg.width, bg.height), s_text, s_st);
                GUI.Label(new Rect(bg.x - outlinePx, bg.y + outlinePx, bg.width, bg.height), s_text, s_st);
                GUI.Label(new Rect(bg.x + outlinePx, bg.y - outlinePx, bg.width, bg.height), s_text, s_st);
                var color = new Color(0.62f, 0.93f, 1.00f, 1f);
                // Recomputes the stage independently of Refresh to pick the tint. If anything
                // fails, the light cyan default stays.
                try
                {
                    int ink = MagiaEnergy.MedPeakStage;
                    float im, it, il, ib;
                    if (MagiaEnergy.MedHudKind(out im, out it, out il, out ib) == 1)
                        ink = MeditationStageRules.Stage(im, it);
                    float mr, mg, mb;
                    MeditationStageRules.ColorRgb(ink, out mr, out mg, out mb);
                    color = new Color(mr, mg, mb, 1f);
                }
                catch (Exception ex) { MagiaLog.Site("MagiaMedHud.Tint", ex); }
                s_st.normal.textColor = color;
                GUI.Label(bg, s_text, s_st);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaMedHud.OnGUI", ex); }
        }
    }

    /// <summary>
    /// Registers the HUD's Wants and OnGUI delegates with the GUI gate under this component's
    /// object and name.
    /// </summary>
    public class MagiaMedHudGui : UnityEngine.MonoBehaviour
    {
        private void Awake()
        {
            MagiaGuiGate.Attach(gameObject, "StatusMedytacji", () => MagiaMedHud.Wants,
                () => MagiaMedHud.OnGUI());
        }
    }

    internal sealed class MagiaEnergyMeditation : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// A value of -1 means no health sample yet, so the first frame after spawn or death cannot
        /// count as damage.
        /// </summary>
        private float _hp = -1f;
        private bool _wantSit;
        /// <summary>
        /// Grace time in seconds after an H start, during which attacks and WASD do not break the
        /// session. It only counts down on frames where meditation is fully valid.
        /// </summary>
        private float _attackIgnore;

        /// <summary>
        /// A health drop of more than this between two frames counts as being hurt and ends
        /// meditation.
        /// </summary>
        internal const float HurtBreakHp = 8f;

        private string _lastMedLog;

        /// <summary>
        /// Where the sit began. DetectBreakAction measures horizontal drift from here.
        /// </summary>
        private UnityEngine.Vector3 _sitPos;
        private bool _haveSitPos;

        /// <summary>
        /// Static mirror of _wantSit, published at the end of each Update for other code to read.
        /// </summary>
        internal static bool WantSit { get; private set; }

        private static bool s_endForLimit;
        /// <summary>
        /// These requests only set flags. The next Update consumes them, and if no session is
        /// wanted they are simply cleared.
        /// </summary>
        internal static void RequestEndForLimit() { s_endForLimit = true; }
        internal static void RequestEndForStoneGone() { s_endForStone = true; }
        internal static void ClearPendingEnd() { s_endForLimit = false; s_endForStone = false; }

        private static bool s_endForStone;

        private void Update()
        {
            var p = Player.m_localPlayer;
            // With no living player all session state is reset. MedStep and Frame are still called
            // with false flags so the energy and stone-charge state keep advancing this frame.
            if (p == null || p.IsDead())
            {
                _hp = -1f; _wantSit = false;
                _haveSitPos = false;
                WantSit = false;
                MagiaMeditationFx.LocalActive = false;
                MagiaEnergy.MedStep(Time.deltaTime, false, false);
                MagiaPasStoneCharge.Frame(p, Time.deltaTime, false, false);
                MagiaPasItem.TickEquippedVisual(p);
                LogMed("dead/null", false, false, false, "dead");
                return;
            }
            MagiaPasItem.TickEquippedVisual(p);
            HandleHKey(p);
            // Stone-gone and limit endings both do the full teardown: clear protection, reset
            // progress, notify the essence tracker, stand up, then show a centre message.
            if (s_endForStone)
            {
                s_endForStone = false;
                if (_wantSit)
                {
                    _wantSit = false; _haveSitPos = false;
                    MagiaPasStoneCharge.ClearMedProtect();
                    MagiaPasStoneCharge.ResetProgress();
                    MagiaPasEssenceAuth.OnSessionEnded();
                    TryStopSit(p);
                    try
                    {
                        p.Message(MessageHud.MessageType.Center, MagiaLang.En
                            ? "The rune stone is gone – meditation ends"
                            : "Kamień runiczny zniknął – koniec medytacji", 0, null);
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaEnergyMeditation.StoneMsg", ex); }
                    LogMed("stone-gone", false, true, false, "stone");
                }
            }
            if (s_endForLimit)
            {
                s_endForLimit = false;
                if (_wantSit)
                {
                    _wantSit = false; _haveSitPos = false;
                    MagiaPasStoneCharge.ClearMedProtect();
                    MagiaPasStoneCharge.ResetProgress();
                    MagiaPasEssenceAuth.OnSessionEnded();
                    TryStopSit(p);
                    try
                    {
                        p.Message(MessageHud.MessageType.Center, MagiaLang.En
                            ? "Meditation ends – " + MagiaPasStoneCharge.SessionGrants + " Essence gained this session"
                            : "Koniec medytacji – " + MagiaDrzewka.SeqMaxLocal() + " sekwencji w tej sesji", 0, null);
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaEnergyMeditation.LimitMsg", ex); }
                    LogMed("limit", false, true, false, "limit");
                }
            }
            // Each probe stays false if the block throws. That makes medOk false for this frame
            // instead of aborting Update.
            bool sitting = false, book = false, postureOk = false, readySit = false;
            try
            {
                sitting = p.IsSitting();
                book = MagiaBookAccess.IsBookEquipped(p);
                postureOk = MagiaMeditationPosture.Counts(p);
                readySit = MagiaMeditationPosture.ReadyToSit(p);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaEnergyMeditation.Probe", ex); }
            // While stone protection is active, break actions, damage and attacks do not end the
            // session.
            bool protect = MagiaPasStoneCharge.MedProtectActive;
            if (_wantSit && !protect && DetectBreakAction(p, sitting))
            {
                _wantSit = false; _haveSitPos = false;
                TryStopSit(p);
                LogMed("break-action", false, true, false, _breakReason);
                MedEndMsg(p, _breakReason);
                sitting = false;
            }
            // Restarts the sit emote when the session is still wanted but the player stopped
            // sitting. This only happens while the book is held and the posture check says sitting
            // is possible.
            if (_wantSit && !sitting && book && readySit)
            {
                TryStartSit(p);
                try { sitting = p.IsSitting(); }
                catch (Exception ex) { MagiaLog.Site("MagiaEnergyMeditation.ReSit", ex); }
                if (protect || MagiaPasStoneCharge.SessionGrants > 0)
                    LogMed("re-sit", sitting, false, sitting, protect ? "grant-protect" : "grant-resit");
            }
            // Meditation counts only when wanted, sitting, holding the book and in a counting
            // posture all hold at once.
            bool medOk = _wantSit && sitting && book && postureOk;

            float hp = p.GetHealth();
            // Worked example: with 100 HP last frame, 91 now is hurt because 91 < 92, while 93 is
            // not.
            bool hurt = _hp >= 0f && hp < _hp - HurtBreakHp;
            _hp = hp;
            if (medOk && _attackIgnore > 0f) _attackIgnore -= Time.deltaTime;
            bool atk = false;
            try { atk = p.InAttack(); }
            catch (Exception ex) { MagiaLog.Site("MagiaEnergyMeditation.Atk", ex); }
            // Clicks made while one of these panels is open are not treated as attacks.
            if (UiBlocksMeditationCombat()) atk = false;   // otwarte UI nie zrywa medytacji
            bool interrupt = hurt || (atk && _attackIgnore <= 0f);
            if (interrupt && _wantSit && !protect)
            {
                _wantSit = false; _haveSitPos = false;
                TryStopSit(p);
                medOk = false;
                LogMed("interrupted", false, true, false, hurt ? "hurt" : "attack");
                MedEndMsg(p, hurt ? "obrażenia" : "atak");
            }
            else if (interrupt && protect) interrupt = false;   // protect: nie zrywaj
            // Forgets the anchor once the player neither wants to sit nor sits, so the next
            // session records a fresh position.
            if (!_wantSit && !sitting) _haveSitPos = false;

            // Records the anchor on the first fully valid frame when none was set, for example
            // after a re-sit.
            if (medOk && !_haveSitPos) { _sitPos = p.transform.position; _haveSitPos = true; }

            MagiaMeditationFx.LocalActive = medOk;
            MagiaEnergy.MedStep(Time.deltaTime, medOk, interrupt && !protect);
            // Under protection the stone charge keeps progressing while the session is wanted,
            // even on frames where the sitting checks fail.
            bool medPerform = medOk || (_wantSit && protect);
            MagiaPasStoneCharge.Frame(p, Time.deltaTime, medPerform, interrupt && !protect);
            WantSit = _wantSit;
            LogMed("ok", medOk, interrupt, medPerform, protect ? "protect" : null);
        }

        /// <summary>
        /// True while any of the listed mod panels, the inventory, map, pause menu or store is
        /// open. Any exception answers false.
        /// </summary>
        internal static bool UiBlocksMeditationCombat()
        {
            try
            {
                if (MagiaEnchantPanel.IsOpen || MagiaEnchantPanel.BlocksMenu) return true;
                if (GrimuarUI.IsOpen || GrimuarUI.BlocksMenu) return true;
                if (MagiaMyCirclesPanel.IsOpen || MagiaMyCirclesPanel.BlocksMenu) return true;
                if (MagiaPillarPanel.IsOpen || MagiaPillarPanel.BlocksMenu) return true;
                if (MagiaPortalPanel.IsOpen || MagiaPortalPanel.BlocksMenu) return true;
                if (MagiaRuneStationPanel.IsOpen || MagiaRuneStationPanel.BlocksMenu) return true;
                if (MagiaAltarPanel.IsOpen || MagiaAltarPanel.BlocksMenu) return true;
                if (MagiaOdynPanel.IsOpen || MagiaOdynPanel.BlocksMenu) return true;
                if (MagiaJewelryPanel.IsOpen || MagiaJewelryPanel.BlocksMenu) return true;
                if (InventoryGui.IsVisible()) return true;
                if (Minimap.IsOpen()) return true;
                if (Menu.IsVisible() || StoreGui.IsVisible()) return true;
                if (MagiaSzafaHud.IsOpen || MagiaSzafaCollectorHud.IsOpen) return true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaEnergyMeditation.UiBlock", ex); }
            return false;
        }

        private string _breakReason = "akcja";

        /// <summary>
        /// A movement check only runs while actually sitting. It uses a 0.6 horizontal threshold
        /// from the anchor, a 0.25 stick deadzone, and WASD ignored during the grace time. For the
        /// reason text, attack and use presses are masked while UI is open, so the recorded reason
        /// matches what counted.
        /// </summary>
        private bool DetectBreakAction(Player p, bool rawSit)
        {
            try
            {
                bool uiBlock = UiBlocksMeditationCombat();
                bool jumpKey = Input.GetKeyDown(KeyCode.Space) || ZInput.GetButtonDown("Jump");
                bool pressAttack = (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("SecondAttack"));
                bool pressMove = (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("Crouch"));
                bool movedAway = false;
                if (_haveSitPos && rawSit)
                {
                    Vector3 d = p.transform.position - _sitPos; d.y = 0f;
                    movedAway = MeditationBreakRules.MovedAway(d.x, d.z, 0.6f);
                }
                float sx = ZInput.GetJoyLeftStickX();
                float sy = ZInput.GetJoyLeftStickY();
                bool joyMove = Mathf.Abs(sx) > 0.25f || Mathf.Abs(sy) > 0.25f;
                bool keyMove = _attackIgnore <= 0f
                    && (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.D));
                bool moveIntent = joyMove || keyMove;
                bool want = MeditationBreakRules.EndsWant(true, jumpKey, pressAttack, pressMove, movedAway, moveIntent, uiBlock);
                if (want) _breakReason = MeditationBreakRules.Reason(jumpKey, pressAttack && !uiBlock, pressMove && !uiBlock, movedAway, moveIntent);
                return want;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaEnergyMeditation.Break", ex); }
            return false;
        }

        /// <summary>
        /// Skips while typing in chat, console or a text field, or while the map is open. Otherwise
        /// H toggles the session.
        /// </summary>
        private void HandleHKey(Player p)
        {
            try
            {
                if (MagiaHotkeyGate.Typing) return;
                if (Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())) return;
                if (TextInput.IsVisible() || Minimap.IsOpen()) return;
                if (!Input.GetKeyDown(KeyCode.H)) return;
                bool rawSit = false;
                try { rawSit = p.IsSitting(); }
                catch (Exception ex) { MagiaLog.Site("MagiaEnergyMeditation.HSit", ex); }
                // A raw sit also counts as an active session here, so H stands up even a sit that
                // was not started by H.
                if (rawSit || _wantSit)
                {
                    _wantSit = false; _haveSitPos = false;
                    MagiaPasStoneCharge.ClearMedProtect();
                    MagiaPasStoneCharge.ResetProgress();
                    MagiaPasEssenceAuth.OnSessionEnded();
                    TryStopSit(p);
                    LogMed("H-stop", false, false, false, "key-H");
                }
                else
                {
                    // Starting requires the book in hand. Without it only a message is shown and
                    // nothing else changes.
                    if (!MagiaBookAccess.IsBookEquipped(p))
                    {
                        p.Message(MessageHud.MessageType.Center, MagiaLang.En ? "Hold the Rune Book to meditate" : "Weź Księgę run do ręki, by medytować", 0, null);
                        LogMed("H-no-book", false, false, false, "no-book");
                        return;
                    }
                    _wantSit = true;
                    // Grace period and anchor are set before the sit emote starts, so the first
                    // frames after pressing H are not read as movement or attack.
                    _attackIgnore = 0.55f;
                    _sitPos = p.transform.position; _haveSitPos = true;
                    MagiaPasEssenceAuth.RequestSessionReset();
                    TryStartSit(p);
                    LogMed("H-start", true, false, false, "key-H");
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaEnergyMeditation.H", ex); }
        }

        private static void TryStartSit(Player p)
        {
            try { p.StartEmote("sit", false); }
            catch (Exception ex) { MagiaLog.Site("MagiaEnergyMeditation.StartSit", ex); }
        }

        // Wstanie przez Player.StopEmote() wołane przez AccessTools.
        private static void TryStopSit(Player p)
        {
            try
            {
                // The method is looked up by name on every call. The null-conditional call skips
                // the invoke when no method with that name is found.
                var stopEmote = HarmonyLib.AccessTools.Method(typeof(Player), "StopEmote", null, null);
                stopEmote?.Invoke(p, null);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaEnergyMeditation.StopSit", ex); }
        }

        private static void MedEndMsg(Player p, string reason)
        {
            try { p.Message(MessageHud.MessageType.TopLeft, (MagiaLang.En ? "Meditation interrupted: " : "Medytacja przerwana: ") + reason, 0, null); }
            catch (Exception ex) { MagiaLog.Site("MagiaEnergyMeditation.EndMsg", ex); }
        }

        /// <summary>
        /// Consecutive identical lines are dropped, so the per-frame "ok" entry is logged only when
        /// a flag or the reason changes.
        /// </summary>
        private void LogMed(string tag, bool sitting, bool interrupted, bool medOk, string reason = null)
        {
            string line = tag + " sit=" + sitting + " int=" + interrupted + " med=" + medOk + " wantH=" + _wantSit +
                (string.IsNullOrEmpty(reason) ? "" : " reason=" + reason);
            if (line == _lastMedLog) return;
            _lastMedLog = line;
            try { MagiaRunicznaPlugin.Log?.LogInfo("[692-med] " + line); }
            catch (Exception ex) { MagiaLog.Site("MagiaEnergyMeditation.Log", ex); }
        }
    }
}
