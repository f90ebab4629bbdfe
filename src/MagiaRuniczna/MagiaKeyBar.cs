/*
 * Decides which key rows the bottom bar shows while the book is in hand, and draws them. Each
 * frame, Tick picks a context (helm, then a hovered pillar or station, else none), asks Build for
 * the rows and compares a signature string with the last one. Only a change replaces the stored
 * rows, title, mode and entry set, and only a change restarts the hide timer. Set records whether
 * the bar wants to show. OnGUI draws it and stores its rectangle for LastRect. Carries answers
 * from the stored mode, rune and entries.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Dolny pasek klawiszy (0.35.97): nagłówek (runa, bindruna, słup, ster) i klawisze tego, co
    /// teraz można zrobić z Księgą w ręce. Wpisy pochodzą z tych samych tabel co podpowiedzi
    /// (MagiaHintDedupRules), więc to, co pokazuje pasek, znika z dymków (Carries).
    /// </summary>
    internal static class MagiaKeyBar
    {
        internal enum Ctx { None, Pillar, Circle, Portal, Station, Helm }

        internal sealed class Hint
        {
            internal string Key;
            internal string Text;
            internal Hint(string key, string text) { Key = key; Text = text; }
            /// <summary>
            /// The key|text form is the one AddEntries parses and s_entries stores, so Carries can
            /// match rule entries against it directly.
            /// </summary>
            internal string Entry { get { return Key + "|" + Text; } }
        }

        /// <summary>
        /// These stay null until Bind runs, and every reader treats a null entry as that entry's
        /// default.
        /// </summary>
        internal static ConfigEntry<bool> Enabled, StationNoCover, PanelNoCover;
        internal static ConfigEntry<float> HideAfter;

        /// <summary>
        /// Runes that get the place-with-E row in the default context.
        /// </summary>
        private static readonly MagiaRuneId[] s_placeRunes = { MagiaRuneId.Ingwaz, MagiaRuneId.Gebo, MagiaRuneId.Thurisaz };
        internal const string PlaceKey = "naciśnij E";

        private static List<Hint> s_hints = new List<Hint>();
        private static readonly HashSet<string> s_entries = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// A snapshot from the last signature change. An empty s_sig means nothing is stored, so
        /// the next bar that is built always counts as a change.
        /// </summary>
        private static string s_title = "", s_mode = "", s_rune = "", s_sig = "";
        private static bool s_wants;
        /// <summary>
        /// s_drawnAt starts in the past, so LastRect reports nothing before the first draw.
        /// </summary>
        private static float s_changedAt, s_drawnAt = -10f;
        private static Rect s_lastRect;
        private static GUIStyle s_key, s_text, s_head;

        /// <summary>The bar has something to show this frame.</summary>
        internal static bool Wants { get { return s_wants; } }

        internal static void Bind(ConfigFile cfg)
        {
            // A second Bind is skipped once Enabled exists.
            if (cfg == null || Enabled != null) return;
            Enabled = cfg.Bind("HUD", "PasekKlawiszyV1", true, "Dolny pasek klawiszy aktywnej runy przy Księdze w ręce. Ustawienie lokalne.");
            HideAfter = cfg.Bind("HUD", "PasekKlawiszyChowajPoV1", 0f, new ConfigDescription(
                "Po ilu sekundach bez zmiany pasek się chowa (0 = nigdy). Ustawienie lokalne.", new AcceptableValueRange<float>(0f, 120f)));
            StationNoCover = cfg.Bind("HUD", "PasekNieZaslaniaStacjiV1", true, "0.33.94: pasek chowa się, gdy otwarte jest okno stacji wytwórczej (naprawa).");
            PanelNoCover = cfg.Bind("HUD", "PasekNieZaslaniaPaneliV1", true, "0.35.77: paski chowają się przy otwartym panelu słupa albo ołtarza.");
        }

        // ---------- budowa wpisów ----------

        private static string RuneMode(Ctx ctx)
        {
            switch (ctx)
            {
                case Ctx.Pillar: return MagiaHintDedupRules.ModePillar;
                case Ctx.Circle: return MagiaHintDedupRules.ModeCircle;
                case Ctx.Portal: return MagiaHintDedupRules.ModePortal;
                case Ctx.Station: return MagiaHintDedupRules.ModeStation;
            }
            // Helm and None both fall back to the rune-lines mode.
            return MagiaHintDedupRules.ModeRuneLines;
        }

        /// <summary>The left-click action of an active bindrune.</summary>
        internal static string BindAction(int bind)
        {
            switch (bind)
            {
                case MagiaBindrune.ZnakId: return "wypal świecący znak";
                case MagiaBindrune.PalisadaId: return "palisada wokół ciebie";
                case MagiaBindrune.NieboId: return "uspokój pogodę wokół ciebie";
                case MagiaBindrune.PozogaId: return "krąg ognia wokół ciebie";
                case MagiaBindrune.SunId: return "+12 h czasu świata";
                case MagiaBindrune.FogId: return "mgła wokół ciebie";
                case MagiaBindrune.RootsId: return "korzenie z dłoni";
            }
            // Unknown ids get a generic row text.
            return "użyj bindruny";
        }

        private static void AddEntries(List<Hint> list, string[] entries)
        {
            if (entries == null) return;
            foreach (string e in entries)
            {
                // The entry is split at the first bar, so the text may hold more bars. An entry
                // with no bar or an empty key is dropped, and an exact key-and-text duplicate
                // keeps its first place; "krótko E|panel słupa" gives the key "krótko E".
                int bar = e != null ? e.IndexOf('|') : -1;
                if (bar <= 0) continue;
                string key = e.Substring(0, bar), text = e.Substring(bar + 1);
                if (list.Exists(h => h.Key == key && h.Text == text)) continue;
                list.Add(new Hint(key, text));
            }
        }

        /// <summary>
        /// The bar's rows for a situation. rune: the active rune; chosen: the rune in hand for the
        /// context; inForm: the player wears a rune form; mode: the header; bind: the active
        /// bindrune or -1; helm: the helm hint state (0 none, 1 can start, 2 flying); holdE: E is
        /// held right now. An active bindrune alone gives its single left-click row.
        /// </summary>
        internal static List<Hint> Build(MagiaRuneId rune, Ctx ctx, MagiaRuneId chosen, bool inForm, out string mode,
            int bind = -1, int helm = 0, bool holdE = false)
        {
            var list = new List<Hint>();
            mode = "";
            // The helm comes first and returns only its own rows, ignoring the bindrune, context
            // and form.
            if (helm > 0)
            {
                string up = MagiaShipFlight.UpKey != null ? MagiaShipFlight.UpKey.Value.ToString() : MagiaShipFlightRules.DefaultUpKeyName;
                string down = MagiaShipFlight.DownKey != null ? MagiaShipFlight.DownKey.Value.ToString() : MagiaShipFlightRules.DefaultDownKeyName;
                mode = "Ster";
                AddEntries(list, MagiaShipFlightRules.HelmHintLines(helm, up, down));
                return list;
            }
            // A bindrune counts only without a context; at a pillar or station the usual rows are
            // built instead.
            if (bind >= 0 && ctx == Ctx.None)
            {
                mode = MagiaBindrune.Name(bind);
                list.Add(new Hint("LPM", BindAction(bind)));
                return list;
            }
            // A rule matches by mode and by the chosen rune's name. Rules with an empty rune join
            // only when there is a context.
            string rname = chosen.ToString(), rm = RuneMode(ctx);
            foreach (MagiaHintDedupRules.Rule r in MagiaHintDedupRules.Rules)
                if (r.Mode == rm && (r.Rune == rname || (r.Rune == "" && ctx != Ctx.None))) AddEntries(list, r.Entries);
            switch (ctx)
            {
                case Ctx.Pillar:
                    mode = "Słup runiczny";
                    AddEntries(list, new[] { "krótko E|panel słupa", "przytrzymaj E|wlej energię", "przytrzymaj PPM 1,5 s|złam" });
                    break;
                case Ctx.Circle:
                    mode = MagiaBookAccess.DisplayName(chosen);
                    AddEntries(list, new[] { "przytrzymaj E|dolej energię", "przytrzymaj PPM 1,5 s|złam" });
                    break;
                case Ctx.Portal:
                    mode = "Portal";
                    break;
                case Ctx.Station:
                    mode = "Krąg runiczny";
                    AddEntries(list, new[] { "E|otwórz krąg" });
                    break;
                default:
                    mode = MagiaBookAccess.DisplayName(rune);
                    // The cast row goes first unless a rule row already has LPM in its key. Tick
                    // passes whether Attack is held, which changes the key label.
                    if (!list.Exists(h => h.Key.IndexOf("LPM", StringComparison.Ordinal) >= 0))
                        list.Insert(0, new Hint(holdE ? "puść LPM" : "LPM", "rzuć runę"));
                    if (Array.IndexOf(s_placeRunes, rune) >= 0) AddEntries(list, new[] { PlaceKey + "|postaw" });
                    AddEntries(list, new[] { "Alt + kółko|zmień runę" });
                    break;
            }
            // The form row is appended last in every case except the helm and the lone bindrune.
            if (inForm) AddEntries(list, new[] { "przytrzymaj E w postaci|powrót" });
            return list;
        }

        // ---------- co klatkę ----------

        internal static void Tick(Player p)
        {
            bool want = false;
            try
            {
                // && binds tighter than ||, so this reads: disabled by config, or no living local
                // player, or no book equipped.
                if (Enabled != null && !Enabled.Value || p == null || p != Player.m_localPlayer || p.IsDead()
                    || !MagiaBookAccess.IsBookEquipped(p)) { Set(false); return; }
                MagiaBookState.EnsureLoaded();
                MagiaRuneId rune = MagiaBookState.Active;
                Ctx ctx = Ctx.None;
                int helm = 0;
                // A failing helm query is logged and treated as no helm.
                try { helm = MagiaShipFlightInput.HelmHintState(p); } catch (Exception e) { MagiaLog.Site("MagiaKeyBar.Helm", e); }
                GameObject hover = p.GetHoverObject();
                // The helm wins over hovered pieces, and a pillar is checked before a station.
                if (helm > 0) ctx = Ctx.Helm;
                else if (hover != null && hover.GetComponentInParent<MagiaPillarPiece>() != null) ctx = Ctx.Pillar;
                else if (hover != null && hover.GetComponentInParent<MagiaRuneStationPiece>() != null) ctx = Ctx.Station;
                int bind = MagiaBindrune.Active;
                string mode;
                List<Hint> hints = Build(rune, ctx, rune, MagiaFormLock.InForm, out mode, bind, helm, ZInput.GetButton("Attack"));
                // rm follows the same branch choice as Build, so the stored mode matches the rows
                // that are shown.
                string rm = helm > 0 ? "Helm" : bind >= 0 && ctx == Ctx.None ? MagiaHintDedupRules.ModeBind : RuneMode(ctx);
                // The signature joins the title, the mode and every entry with '#'. An unchanged
                // bar keeps its old timer, so hiding counts from the last real change.
                var sig = new System.Text.StringBuilder(mode).Append('#').Append(rm);
                foreach (Hint h in hints) sig.Append('#').Append(h.Entry);
                string s = sig.ToString();
                if (s != s_sig)
                {
                    s_sig = s;
                    s_changedAt = Time.unscaledTime;
                    s_hints = hints;
                    s_title = mode ?? "";
                    s_mode = rm;
                    s_rune = rune.ToString();
                    s_entries.Clear();
                    foreach (Hint h in hints) s_entries.Add(h.Entry);
                }
                float hide = HideAfter != null ? HideAfter.Value : 0f;
                // A hide time of 0 or less never hides; with 5 s and a change at t = 100, the bar
                // shows while t < 105.
                want = s_hints.Count > 0 && (hide <= 0f || Time.unscaledTime - s_changedAt < hide);
            }
            catch (Exception e) { MagiaLog.Site("MagiaKeyBar.Tick", e); }
            // After an exception want is still false, so the bar hides and clears.
            Set(want);
        }

        private static void Set(bool want)
        {
            s_wants = want;
            // Clearing the entries makes Carries false while the bar is hidden. Clearing the
            // signature makes the next shown bar count as new, which restarts its timer.
            if (!want) { s_entries.Clear(); s_sig = ""; }
        }

        /// <summary>
        /// True when the bar now shows every entry of a hint rule, so that rule's text may be cut
        /// from the other hints. An empty rune matches any rune of the mode.
        /// </summary>
        internal static bool Carries(string mode, string rune, string[] entries)
        {
            // An empty entry list never counts as carried, and the mode must equal the stored one.
            if (!s_wants || entries == null || entries.Length == 0 || mode != s_mode) return false;
            if (!string.IsNullOrEmpty(rune) && rune != s_rune) return false;
            // Each entry must appear verbatim in the set built from the shown rows.
            foreach (string e in entries) if (!s_entries.Contains(e)) return false;
            return true;
        }

        internal static bool StationBarVisible()
        {
            bool open = false;
            // The crafting window counts as open only when the inventory is visible and the player
            // has a current crafting station.
            try { open = InventoryGui.IsVisible() && Player.m_localPlayer != null && Player.m_localPlayer.GetCurrentCraftingStation() != null; }
            catch (Exception e) { MagiaLog.Site("MagiaKeyBar.Station", e); }
            return MagiaKeyBarRules.Visible(StationNoCover == null || StationNoCover.Value, open);
        }

        internal static bool PanelBarVisible()
        {
            bool pillar = false, altar = false;
            try { pillar = MagiaPillarPanel.IsOpen; altar = MagiaAltarPanel.IsOpen; }
            catch (Exception e) { MagiaLog.Site("MagiaKeyBar.Panels", e); }
            return MagiaKeyBarRules.PanelsVisible(PanelNoCover == null || PanelNoCover.Value, pillar, altar);
        }

        /// <summary>The bar's rectangle from its last draw, if it was drawn in the last 0.3 s.</summary>
        internal static bool LastRect(out Rect r)
        {
            r = s_lastRect;
            // A zero-width rect means no draw has stored one.
            return Time.unscaledTime - s_drawnAt < 0.3f && r.width > 0f;
        }

        /// <summary>
        /// The game's own panel at the bottom of the screen while the crafting window is open: its
        /// lower half, which other bars keep clear of. No window, no panel.
        /// </summary>
        internal static bool VanillaPanel(out Rect r)
        {
            r = new Rect(0f, 0f, 0f, 0f);
            bool open = false;
            try { open = InventoryGui.IsVisible(); } catch (Exception e) { MagiaLog.Site("MagiaKeyBar.Vanilla", e); }
            if (!open) return false;
            r = new Rect(0f, Screen.height * 0.5f, Screen.width, Screen.height * 0.5f);
            return true;
        }

        internal static void OnGUI()
        {
            try
            {
                // Only the Repaint pass draws and stamps s_drawnAt.
                if (!s_wants || Event.current == null || Event.current.type != EventType.Repaint) return;
                if (!StationBarVisible() || !PanelBarVisible() || (Hud.instance != null && Hud.IsUserHidden())) return;
                float sw = Screen.width, sh = Screen.height, sc = MagiaKeyBarRules.BarScale(sh);
                // Styles are made on the first draw, since GUI.skin is usable only inside OnGUI.
                // Font sizes are reset on every draw to follow the scale.
                if (s_key == null)
                {
                    s_key = new GUIStyle(GUI.skin.label) { richText = true, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false };
                    s_text = new GUIStyle(GUI.skin.label) { richText = true, alignment = TextAnchor.MiddleLeft, wordWrap = false };
                    s_head = new GUIStyle(GUI.skin.label) { richText = true, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
                }
                s_key.fontSize = s_text.fontSize = Mathf.RoundToInt(15f * sc);
                s_head.fontSize = Mathf.RoundToInt(16f * sc);
                float pad = 10f * sc, gap = 14f * sc, h = 34f * sc;
                var sizes = new List<Vector2>();
                // The width is padding on both sides plus the title and a gap. Each row then adds
                // its key box (key width + 8), 6, its text width and a gap, all times the scale;
                // at scale 1 a 40 px key with 100 px of text adds 168 px.
                float w = pad * 2f + s_head.CalcSize(new GUIContent(s_title)).x + gap;
                foreach (Hint hint in s_hints)
                {
                    Vector2 k = s_key.CalcSize(new GUIContent(hint.Key)), t = s_text.CalcSize(new GUIContent(hint.Text));
                    sizes.Add(new Vector2(k.x + 8f * sc, t.x));
                    w += k.x + 8f * sc + 6f * sc + t.x + gap;
                }
                // The width is capped to the screen minus 20 px, and rows stop being drawn once
                // the cursor passes the bar's right edge.
                w = Mathf.Min(w, sw - 20f);
                float x, y;
                MagiaKeyBarRules.BarRect(sw, sh, sc, w, h, out x, out y);
                // The bar's y is then moved by the gap rule, using the hint HUD's current offset.
                y = MagiaKeyBarGap4205Rules.BarY(y, h, sh, MagiaHintHud.CurrentOffsetY(), sc);
                var rect = new Rect(x, y, w, h);
                Color old = GUI.color;
                // A tinted white texture draws the dark translucent background, and GUI.color is
                // restored before the labels.
                GUI.color = new Color(0.06f, 0.05f, 0.04f, 0.78f);
                GUI.DrawTexture(rect, Texture2D.whiteTexture);
                GUI.color = old;
                float cx = x + pad;
                Vector2 hs = s_head.CalcSize(new GUIContent(s_title));
                GUI.Label(new Rect(cx, y, hs.x, h), "<color=#E8C96A>" + s_title + "</color>", s_head);
                cx += hs.x + gap;
                for (int i = 0; i < s_hints.Count && cx < x + w; i++)
                {
                    float kw = sizes[i].x;
                    GUI.color = new Color(0.9f, 0.75f, 0.45f, 0.25f);
                    // Each key sits on a faint box inset 5 px at top and bottom, as wide as
                    // measured above.
                    GUI.DrawTexture(new Rect(cx, y + 5f * sc, kw, h - 10f * sc), Texture2D.whiteTexture);
                    GUI.color = old;
                    GUI.Label(new Rect(cx, y, kw, h), "<color=#FFE8B0>" + s_hints[i].Key + "</color>", s_key);
                    cx += kw + 6f * sc;
                    GUI.Label(new Rect(cx, y, sizes[i].y, h), MagiaLang.Tr(s_hints[i].Text), s_text);
                    cx += sizes[i].y + gap;
                }
                // The stored rect has the capped width, and the time stamp feeds LastRect's 0.3 s
                // window.
                s_lastRect = rect;
                s_drawnAt = Time.unscaledTime;
            }
            catch (Exception e) { MagiaLog.Site("MagiaKeyBar.OnGUI", e); }
        }

        // ---------- sprawdzenia ----------

        /// <summary>Every placement rune shows "naciśnij E" on its bar.</summary>
        internal static bool PlaceWithE()
        {
            foreach (MagiaRuneId r in s_placeRunes)
            {
                string m;
                // Built in the default context, where placement runes add the PlaceKey row.
                List<Hint> l = Build(r, Ctx.None, r, false, out m);
                if (!l.Exists(h => h.Key == PlaceKey)) return false;
            }
            return true;
        }

        /// <summary>
        /// At the helm the bar carries exactly the helm rows of MagiaShipFlightRules (start, or the
        /// four flight keys) and nothing without a hint state.
        /// </summary>
        internal static bool HelmAudit()
        {
            string up = MagiaShipFlight.UpKey != null ? MagiaShipFlight.UpKey.DefaultValue.ToString() : MagiaShipFlightRules.DefaultUpKeyName;
            string down = MagiaShipFlight.DownKey != null ? MagiaShipFlight.DownKey.DefaultValue.ToString() : MagiaShipFlightRules.DefaultDownKeyName;
            // Hint states 1 and 2 must give exactly the rule rows in order, and HelmHintLines for
            // state 0 must return null.
            for (int st = 1; st <= 2; st++)
            {
                string[] rows = MagiaShipFlightRules.HelmHintLines(st, up, down);
                string m;
                List<Hint> l = Build(MagiaRuneId.Raidho, Ctx.Helm, MagiaRuneId.Raidho, false, out m, -1, st);
                if (rows == null || l.Count != rows.Length) return false;
                for (int i = 0; i < rows.Length; i++) if (l[i].Entry != rows[i]) return false;
            }
            return MagiaShipFlightRules.HelmHintLines(0, up, down) == null;
        }

        internal static bool Smoke()
        {
            string m;
            List<Hint> poz = Build(MagiaRuneId.Kenaz, Ctx.None, MagiaRuneId.Kenaz, false, out m, MagiaBindrune.PozogaId);
            // With a bindrune and no context the bar is a single LPM row, while at a pillar the
            // same bindrune is ignored and the pillar rows appear. A plain rune must have a cast
            // row, and Carries with mode "nic" must be false.
            bool bind = poz.Count == 1 && poz[0].Key == "LPM" && poz[0].Text == BindAction(MagiaBindrune.PozogaId);
            bool pillar = Build(MagiaRuneId.Kenaz, Ctx.Pillar, MagiaRuneId.Kenaz, false, out m, MagiaBindrune.PozogaId).Count >= 2;
            bool plain = Build(MagiaRuneId.Tiwaz, Ctx.None, MagiaRuneId.Tiwaz, false, out m).Exists(h => h.Text == "rzuć runę");
            return bind && pillar && plain && PlaceWithE() && HelmAudit() && !Carries("nic", "", new[] { "x|y" });
        }
    }
}
