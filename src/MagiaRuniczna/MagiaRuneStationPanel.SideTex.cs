/*
 * Draws the right-hand info column of the rune station panel and runs the hold-to-pay flow for the
 * "Przemiana" action. DrawSideTex chooses content by `_tab`: 3 is enchanting, with a ward
 * sub-mode; 2 is transformation; 1 is infusion rates; any other value is crafting. Each layout
 * fills the same three boxes (top, mid, bot), and crafting adds take and create buttons at the
 * bottom. TransFlowHold builds up granted flow across repaint frames while the left button is
 * held, and on completion raises `_tfGo`. TransFlowGo consumes that flag once, and TransFlowEnd
 * resets the hold and releases the flow key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MagiaRuniczna
{
    public partial class MagiaRuneStationPanel : MonoBehaviour
    {
        float _sc = 1f;
        float _chargeHeldAt = -10f;
        float _expect = -1f, _disp = -1f;
        readonly string[] _orb = new string[3];

        /// <summary>
        /// Working text of the crafting name field; a null value is treated as empty when drawn.
        /// </summary>
        string _nameField = "";
        /// <summary>
        /// Time the current craft started; any negative value means no craft is running, which
        /// enables the take and create buttons.
        /// </summary>
        float _craftStart = -1f;

        /// <summary>
        /// Rune selected for enchanting, or -1 for none; material costs are looked up only when it
        /// is 0 or above.
        /// </summary>
        int _enchRune = -1;
        float _enchFlashAt = -99f;
        readonly Dictionary<string, FitHit> _fit = new Dictionary<string, FitHit>();
        float _fitSc = -1f;
        bool _fullWas = true;
        float _fullAt = -99f;
        string _enchName = "";
        /// <summary>
        /// Rune chosen for transformation, or -1; with -1 the properties box shows only a selection
        /// prompt.
        /// </summary>
        int _transRune = -1;
        float _transFlashAt = -99f;
        string _transName = "";
        /// <summary>
        /// Selected ward rune, or -1, which makes WardProps return the generic rune list.
        /// </summary>
        int _wardRune = -1;
        /// <summary>
        /// Frame of the last repaint tick during a flow hold; a gap of more than 3 frames ends the
        /// hold.
        /// </summary>
        int _tfTick = -10;
        /// <summary>
        /// Frame in which flow was last granted, so Grant runs at most once per frame; -1 forces a
        /// grant on the first repaint.
        /// </summary>
        int _tfGrantFrame = -1;
        /// <summary>
        /// Rune the hold started with; if the selection changes mid-hold, the hold is ended.
        /// </summary>
        int _tfRune = -1;

        static readonly Dictionary<string, Texture2D> s_discCache = new Dictionary<string, Texture2D>();
        static readonly Texture2D[] s_ringIcon = new Texture2D[6];
        static int s_closedFrame = -100;
        internal static readonly Color OrbFill = new Color(0.11f, 0.1f, 0.09f, 0.92f);
        internal static readonly string[] AllTabs = { "Tworzenie", "Nasycanie", "Przemiana", "Zaklinanie" };
        /// <summary>
        /// Indices into AllTabs for the tabs actually shown; entries 0 and 3 give the same strings
        /// as Tabs.
        /// </summary>
        internal static readonly int[] UiTabs = { 0, 3 };
        internal static readonly string[] Tabs = { "Tworzenie", "Zaklinanie" };
        static readonly Color Gold = new Color(0.9f, 0.75f, 0.45f, 1f);
        static readonly Color Track = new Color(0.33f, 0.3f, 0.26f, 1f);
        static readonly Color Dim = new Color(0.45f, 0.4f, 0.32f, 1f);
        static readonly RectOffset s_noPad = new RectOffset(0, 0, 0, 0);
        internal static readonly Color GeboBlue = new Color(0.55f, 0.65f, 0.92f);

        internal sealed class Layout
        {
            internal Rect Panel, Header, Left, Right, Side, Hint;
            internal float Sc;
        }

        internal sealed class CircleGeo
        {
            internal Vector2 C;
            internal float Rune, Sep, OrbC, OrbR, DotR, LineW;
            internal Rect Btn;
            internal float LineH;
            internal readonly Vector2[] Orb = new Vector2[3];
            internal readonly Vector2[] Dot = new Vector2[3];
            internal readonly Rect[] Label = new Rect[3];
            internal readonly TextAnchor[] Align = new TextAnchor[3];
        }

        internal sealed class EnchGeo
        {
            internal Vector2 C;
            internal float Ring, Cell, Medal;
            internal Rect Head, Block, Btn1, Btn2, Missing;
            internal float OrbAxis;
            internal Rect[] Orb = new Rect[3];
            internal Rect[] OrbText = new Rect[3];
        }

        struct FitHit
        {
            internal int Size;
            internal string Text;
            internal string Name;
        }

        /// <summary>
        /// Draws nothing unless a station target, a player and the `_lblName` style all exist.
        /// </summary>
        void DrawSideTex(MagiaKragTexRules.Geo t, float sc, Player p)
        {
            MagiaRuneStationPiece station = Target;
            if (station == null || p == null || _lblName == null)
            {
                return;
            }
            // The three boxes come from the texture geometry, scaled by `sc` through Inner.
            Rect top = Inner(t.Top, sc);
            Rect mid = Inner(t.Mid, sc);
            Rect bot = Inner(t.Bot, sc);
            // The ward sub-mode of tab 3 has its own fixed layout and skips item validation and
            // material costs entirely.
            if (_tab == 3 && _enchWard)
            {
                SideWardTex(top, mid, bot, sc);
                return;
            }
            float y;
            if (_tab == 3)
            {
                bool valid = EnchItemValid(p);
                y = top.y;
                if (valid)
                {
                    // The label is reloaded only when the selected item changes, so the user's
                    // edits to `_enchName` survive later frames; picking another item discards
                    // them.
                    if (_enchNameFor != _enchItem)
                    {
                        _enchNameFor = _enchItem;
                        _enchName = MagiaChargeable.Label(_enchItem);
                    }
                    // Amulets allow 40 characters and other items 60; the game's own item name is
                    // passed in as the hint line.
                    NameFieldTex(top, "Nazwa", "MagiaEnchName", ref _enchName, MagiaChargeable.VanillaName(_enchItem), MagiaAmulet.IsAmulet(_enchItem) ? 40 : 60, sc);
                }
                else
                {
                    BoxTitle(top, ref y, "Nazwa", sc);
                    BoxLines(top, ref y, new[] { "wybierz przedmiot po lewej" }, sc);
                }
                y = mid.y;
                BoxTitle(mid, ref y, "Materiały", sc);
                // With no rune selected the cost is null, and the prompt depends on validity: a
                // valid item asks for a rune, otherwise for an item.
                List<KeyValuePair<string, int>> cost = _enchRune >= 0 ? MagiaEnchant.CostFor(_enchRune) : null;
                if (cost == null)
                {
                    BoxLines(mid, ref y, new[] { valid ? "wybierz runę na kręgu" : "wybierz przedmiot po lewej" }, sc);
                }
                else
                {
                    // Lists of more than three materials pass the tighter 0.42 factor instead of
                    // SideCompact so the rows fit the box.
                    SideMaterials(mid.x, ref y, mid.width, sc, p, cost, cost.Count > 3 ? 0.42f : SideCompact);
                }
                y = bot.y;
                SideRuneProps(bot.x, ref y, bot.width, sc, p);
                return;
            }
            if (_tab == 2)
            {
                bool valid = TransItemValid(p);
                // This uses the same change-only caching as the enchant name, but only while the
                // item is valid.
                if (valid && _transNameFor != _transItem)
                {
                    _transNameFor = _transItem;
                    _transName = MagiaChargeable.Label(_transItem);
                }
                y = top.y;
                if (valid)
                {
                    // Amulets pass null as the game name, so the hint shows only the generic "you
                    // may rename" line.
                    NameFieldTex(top, "Nazwa po przemianie", "MagiaTransName", ref _transName, MagiaAmulet.IsAmulet(_transItem) ? null : MagiaChargeable.VanillaName(_transItem), 40, sc);
                }
                else
                {
                    BoxTitle(top, ref y, "Nazwa po przemianie", sc);
                    BoxLines(top, ref y, new[] { "wybierz amulet lub przedmiot po lewej" }, sc);
                }
                y = mid.y;
                BoxTitle(mid, ref y, "Przemiana", sc);
                // The cost unit depends on TransOn: it is paid from the player's flow in Y, or
                // otherwise from eitr; either way it is rounded to a whole number.
                string costLine = MagiaCastFlow.TransOn
                    ? "Koszt: " + Mathf.RoundToInt(TransCost) + " Y z Twojego przepływu"
                    : "Koszt: " + Mathf.RoundToInt(TransCost) + " eitru (płacisz Ty)";
                BoxLines(mid, ref y, new[] { costLine, "Po lewej przedmiot, na kręgu nowa runa" }, sc);
                y = bot.y;
                BoxTitle(bot, ref y, "Właściwości runy", sc);
                string[] props;
                if (_transRune >= 0)
                {
                    // An invalid item yields -1 and an empty second line; a valid item with no
                    // rune shows "brak".
                    int current = valid ? MagiaChargeable.RuneOf(_transItem) : -1;
                    props = new[]
                    {
                        "Nowa runa: " + MagiaAmulet.RuneName(_transRune),
                        valid ? "Obecna runa: " + (current >= 0 ? MagiaAmulet.RuneName(current) : "brak") : ""
                    };
                }
                else
                {
                    props = new[] { "wybierz runę na kręgu" };
                }
                BoxLines(bot, ref y, props, sc);
                return;
            }
            if (_tab == 1)
            {
                y = top.y;
                BoxTitle(top, ref y, "Nasycanie", sc);
                // The rates are fixed literals (30 per second from the player, 3 per second from
                // Gebo); only the source wording switches on StationY.
                BoxLines(top, ref y, new[]
                {
                    MagiaEnergyLabels.StationY
                        ? "Z Twojego przepływu: +" + Mathf.RoundToInt(30f) + " Y/s"
                        : "Z Twojego eitru: +" + Mathf.RoundToInt(30f) + "/s",
                    "Z Gebo Dawcy: +" + 3f.ToString("0") + "/s"
                }, sc);
                y = mid.y;
                BoxTitle(mid, ref y, "Pojemność", sc);
                BoxLines(mid, ref y, new[]
                {
                    "Amulet: " + Mathf.FloorToInt(MagiaAmulet.CapacityFor(0)) + " " + StationUnit,
                    "Wisior z brązu: " + Mathf.FloorToInt(MagiaAmulet.CapacityFor(1)) + " " + StationUnit,
                    MagiaAmulet.KindName(3) + ": " + Mathf.FloorToInt(MagiaAmulet.CapacityFor(3)) + " " + StationUnit
                }, sc);
                y = bot.y;
                BoxTitle(bot, ref y, "Pierścienie i zaklęte przedmioty", sc);
                BoxLines(bot, ref y, new[]
                {
                    MagiaAmulet.KindName(4) + ": " + Mathf.FloorToInt(MagiaAmulet.CapacityFor(4)) + " " + StationUnit,
                    MagiaAmulet.KindName(5) + ": " + Mathf.FloorToInt(MagiaAmulet.CapacityFor(5)) + " " + StationUnit,
                    "Zaklęty przedmiot: " + Mathf.FloorToInt(EnchMissMin) + " " + StationUnit
                }, sc);
                return;
            }

            // CraftBlockNow returns a blocking message, or null when crafting may start, and
            // outputs the material list, which may be null.
            string block = CraftBlockNow(p, out List<KeyValuePair<string, int>> needs);
            y = top.y;
            // Mode 0 gets an editable name; other modes show a fixed fitted label, "Runiczne
            // Serce" for mode 1 and WardTargetName otherwise.
            if (_craftMode == 0)
            {
                BoxTitle(top, ref y, "Nazwa", sc);
                Rect field = new Rect(top.x, y, top.width, EnchActH * sc);
                MagiaUiSkin.Slice(field, MagiaUiSkin.Card(MagiaUiSkin.FieldTop, MagiaUiSkin.FieldBottom, MagiaUiSkin.Edge, 10), 10f * sc, 12);
                GUI.SetNextControlName("MagiaAmuletName");
                _nameField = GUI.TextField(field, _nameField ?? "", 40, _field);
                MagiaTextEntry.Mark("MagiaAmuletName");
            }
            else
            {
                EnsureEnchTextStyles();
                Rect row = new Rect(top.x, y, top.width, KindRowH * sc);
                FitLabel(row, _craftMode == 1 ? "Runiczne Serce" : WardTargetName, _section, MagiaTextFitRules.TextSizes);
                y = row.yMax + 10f * sc;
            }
            y = mid.y;
            BoxTitle(mid, ref y, "Materiały", sc);
            // With no material list, the materials box shows only its title.
            if (needs != null)
            {
                SideMaterials(mid.x, ref y, mid.width, sc, p, needs, needs.Count > 3 ? 0.42f : SideCompact);
            }
            y = bot.y;
            BoxTitle(bot, ref y, _craftMode == 0 ? "Po stworzeniu" : "Uwaga", sc);
            if (_craftMode == 0)
            {
                BoxLines(bot, ref y, new[]
                {
                    "Pojemność: " + Mathf.FloorToInt(MagiaAmulet.CapacityFor(_kind)) + " " + StationUnit,
                    "Nasycanie: +" + Mathf.RoundToInt(30f) + "/s (Ty), +" + 3f.ToString("0") + "/s (Gebo)",
                    "Przemiana: " + Mathf.RoundToInt(TransCost) + " " + TransUnit
                }, sc);
            }
            else
            {
                BoxLines(bot, ref y, new[] { _craftMode == 1 ? "Tylko Krąg – bez stołu rzemieślnika." : "Potem Zaklinanie: wyryj Moc Strażnika." }, sc);
            }
            // The create button is pinned to the bottom of the bot box, and the take button and
            // block message stack above it. For example, at sc 1 with take offered: the take
            // button spans btn.y-44 to btn.y-8, and the message spans btn.y-94 to btn.y-50.
            Rect btn = new Rect(bot.x, bot.yMax - SideBtnH * sc, bot.width, SideBtnH * sc);
            // Whether to offer taking depends on the station holding a pending rune (PendingRune ≥
            // 0) and on the current tab.
            bool offerTake = MagiaRuneStationCraftRules.OfferSocketTake(station.PendingRune >= 0, _tab);
            float takeH = 36f * sc;
            float takeGap = 8f * sc;
            float takeOff = offerTake ? takeH + takeGap : 0f;
            if (block != null)
            {
                EnsureEnchTextStyles();
                Color prev = GUI.color;
                GUI.color = new Color(1f, 0.55f, 0.5f);
                FitLabel(new Rect(bot.x, btn.y - takeOff - 50f * sc, bot.width, 44f * sc), block, _ed16, MagiaTextFitRules.SmallSizes);
                GUI.color = prev;
            }
            if (offerTake)
            {
                // Taking is disabled while a craft is running.
                GUI.enabled = TakeButtonEnabled818(_craftStart);
                if (GamePanelSkin.Button(new Rect(bot.x, btn.y - takeGap - takeH, bot.width, takeH), MagiaLang.En ? "Take from circle" : "Zabierz z kręgu", _btnText, _sc, false))
                {
                    station.RequestTake();
                    Hint(p, MagiaLang.En ? "Taking from circle..." : "Zabieram z kręgu...");
                }
                // GUI.enabled is restored so that later controls are not drawn disabled.
                GUI.enabled = true;
            }
            // The glow appears under exactly the same condition that enables the create button
            // below.
            if (block == null && _craftStart < 0f)
            {
                MagiaUiSkin.GlowAt(btn.center, btn.width * 0.45f, new Color(Gold.r, Gold.g, Gold.b, 0.25f));
            }
            GUI.enabled = block == null && _craftStart < 0f;
            if (GamePanelSkin.Button(btn, "Twórz", _btnText, _sc, false))
            {
                StartCraft();
            }
            GUI.enabled = true;
        }

        /// <summary>
        /// Returns true only when no craft has started, i.e. the timestamp is negative.
        /// </summary>
        internal static bool TakeButtonEnabled818(float craftStart)
        {
            return craftStart < 0f;
        }

        /// <summary>
        /// Draws a title, a framed single-line text field with a length counter, and one or two
        /// hint lines; edits are written back through `val` on every call.
        /// </summary>
        void NameFieldTex(Rect box, string title, string ctl, ref string val, string vanilla, int max, float sc)
        {
            float y = box.y;
            BoxTitle(box, ref y, title, sc);
            Rect field = new Rect(box.x, y, box.width, EnchActH * sc);
            MagiaUiSkin.Slice(field, MagiaUiSkin.Card(MagiaUiSkin.FieldTop, MagiaUiSkin.FieldBottom, MagiaUiSkin.Edge, 10), 10f * sc, 12);
            GUI.SetNextControlName(ctl);
            // `_fieldN` is cloned once, then resynced from `_field` on every call so changes to
            // the base style carry over.
            if (_fieldN == null)
            {
                _fieldN = new GUIStyle(_field);
            }
            _fieldN.font = _field.font;
            _fieldN.fontSize = _field.fontSize;
            _fieldN.fontStyle = _field.fontStyle;
            _fieldN.alignment = _field.alignment;
            _fieldN.clipping = TextClipping.Clip;
            _fieldN.wordWrap = false;
            // Right padding reserves room for the counter so the typed text is clipped before
            // reaching it; a new RectOffset is assigned only when a value differs.
            int counterPad = Mathf.RoundToInt(NameCounterW * sc);
            if (_fieldN.padding.left != _field.padding.left || _fieldN.padding.right != counterPad
                || _fieldN.padding.top != _field.padding.top || _fieldN.padding.bottom != _field.padding.bottom)
            {
                _fieldN.padding = new RectOffset(_field.padding.left, counterPad, _field.padding.top, _field.padding.bottom);
            }
            string typed = GUI.TextField(field, val ?? "", max, _fieldN);
            // Line breaks become spaces and angle brackets are removed, so the stored name is
            // single-line and bracket-free; the counter shows this cleaned length.
            val = (typed ?? "").Replace("\n", " ").Replace("\r", " ").Replace("<", "").Replace(">", "");
            MagiaTextEntry.Mark(ctl);
            // The counter reads, for example, "12 / 40" when 12 characters are typed with a limit
            // of 40.
            GamePanelSkin.Label(new Rect(field.xMax - 70f * sc, field.y, 62f * sc, field.height), val.Length + " / " + max, _pickNum);
            y = field.yMax + 6f * sc;
            PickLine(new Rect(box.x, y, box.width, EnchGap * sc), vanilla != null ? "Przedmiot gry: " + vanilla : "Nazwę możesz zmienić albo zostawić.");
            y += EnchGap * sc;
            // The second hint appears only under a game name, and only if it fits inside the box
            // (with 0.5 px tolerance).
            if (vanilla != null && y + EnchGap * sc <= box.yMax + 0.5f)
            {
                PickLine(new Rect(box.x, y, box.width, EnchGap * sc), "Nazwę możesz zmienić albo zostawić.");
            }
        }

        /// <summary>
        /// All text is fixed except the properties box, which depends on the selected ward rune.
        /// </summary>
        void SideWardTex(Rect top, Rect mid, Rect bot, float sc)
        {
            float y = top.y;
            BoxTitle(top, ref y, WardTargetName, sc);
            Color prev = GUI.color;
            GUI.color = Gold;
            PickLine(new Rect(top.x, y, top.width, EnchGap * sc), WardTargetLine);
            GUI.color = prev;
            y += EnchRowH * sc;
            BoxLines(top, ref y, new[] { "Wytwórz zaklęty kamień: Tworzenie (materiały) + tu runa, potem młotek." }, sc);
            y = mid.y;
            BoxTitle(mid, ref y, "Materiały", sc);
            BoxLines(mid, ref y, new[] { "W Tworzeniu: FineWood 10, GreydwarfEye 5, SurtlingCore 1." }, sc);
            y = bot.y;
            BoxTitle(bot, ref y, "Właściwości runy", sc);
            BoxLines(bot, ref y, WardProps(_wardRune >= 0 ? MagiaWardGunRules.Find(_wardRune) : null), sc);
        }

        /// <summary>
        /// Returns one of three line sets: a selection prompt when `g` is null, combat stats, or
        /// support stats. Integer stats are truncated by the cast, so a range of 12.9 shows as 12.
        /// </summary>
        internal static string[] WardProps(MagiaWardGunRules.Gun g)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            string store = "Zapas: do " + 400 + " Y (ładuj przytrzymanym E)";
            const string note = "Uwaga: 1 runa na kamień, najwyżej 5 kamieni z Mocą na gracza. Rozbiórka oddaje kamień (z runą, jeśli była) – pełny koszt craftu.";
            if (g == null)
            {
                return new[]
                {
                    "Wybierz jedną z 12 podświetlonych run.",
                    "Runy Mocy Strażnika – bojowe: Kenaz, Isaz, Thurisaz, Sowilo, Hagalaz, Laguz, Tiwaz, Naudiz, Uruz, Ansuz; wsparcie: Eihwaz, Berkano, Algiz, Wunjo, Dagaz, Fehu, Othala, Jeran, Mannaz, Ingwaz, Ehwaz, Pertho, Raidho, Gebo",
                    store
                };
            }
            if (!g.Support)
            {
                return new[]
                {
                    "Rodzaj: bojowa – strzela do wrogich potworów",
                    "Koszt: " + ((int)g.Cost).ToString(inv) + " Y za strzał",
                    "Odnowienie: " + ((int)g.Cooldown).ToString(inv) + " s",
                    "Zasięg: " + ((int)g.Range).ToString(inv) + " m (najwyżej promień kamienia)",
                    store,
                    note
                };
            }
            return new[]
            {
                "Rodzaj: wsparcie – pomaga graczom w " + 15.ToString(inv) + " m",
                "Koszt: " + g.Upkeep.ToString("0.0#", inv).Replace('.', ',') + (g.Rune == 4 ? " Y/s tylko podczas leczenia" : " Y/s na gracza w zasięgu"),
                store,
                note
            };
        }

        /// <summary>
        /// Forwards the panel's current transformation item and rune.
        /// </summary>
        void TransFlowHold(Player p, Rect btn, bool can)
        {
            TransFlowHold(p, btn, can, _transItem, _transRune);
        }

        void TransFlowHold(Player p, Rect btn, bool can, ItemDrop.ItemData item, int rune)
        {
            // With flow payment off, any hold in progress is ended and its accumulated flow
            // cancelled.
            if (!MagiaCastFlow.TransOn)
            {
                if (_tfHeld)
                {
                    TransFlowEnd(true);
                }
                return;
            }
            Event ev = Event.current;
            if (_tfHeld)
            {
                // A hold is dropped when its button stopped repainting for more than 3 frames,
                // when the item or rune changed, or when the action is no longer allowed.
                if (Time.frameCount - _tfTick > 3 || _tfItem != item || _tfRune != rune || !can)
                {
                    TransFlowEnd(true);
                }
            }
            if (!_tfHeld)
            {
                // A hold starts only on a left-button press inside the button while the action is
                // allowed; that MouseDown event then returns at the Repaint check below.
                if (!can || ev.type != EventType.MouseDown || ev.button != 0 || !btn.Contains(ev.mousePosition))
                {
                    return;
                }
                _tfHeld = true;
                _tfE = 0f;
                _tfItem = item;
                _tfRune = rune;
                _tfTick = Time.frameCount;
                _tfGrantFrame = -1;
            }
            // Releasing the button before completion cancels the flow gathered so far.
            if (ev.type == EventType.MouseUp && ev.button == 0)
            {
                TransFlowEnd(true);
                return;
            }
            if (ev.type != EventType.Repaint)
            {
                return;
            }
            _tfTick = Time.frameCount;
            // Ends the hold if the mouse button is no longer down, even when no MouseUp reached
            // this control.
            if (!Input.GetMouseButton(0))
            {
                TransFlowEnd(true);
                return;
            }
            if (Time.frameCount != _tfGrantFrame)
            {
                _tfGrantFrame = Time.frameCount;
                // Grant receives the amount gathered so far and the target cost; the return is
                // added only when positive.
                float granted = MagiaCastFlow.Grant("Przemiana", _tfE, TransCost);
                if (granted > 0f)
                {
                    _tfE = CastFlowRules.Add(_tfE, granted);
                }
            }
            Color prev = GUI.color;
            GUI.color = new Color(Gold.r, Gold.g, Gold.b, 0.85f);
            // The progress strip is 8 px (scaled by `_sc`) tall along the button's bottom, with
            // its width set to the fraction of TransCost gathered.
            GUI.DrawTexture(new Rect(btn.x, btn.yMax - 8f * _sc, btn.width * CastFlowRules.Progress(_tfE, TransCost), 8f * _sc), Texture2D.whiteTexture);
            GUI.color = prev;
            GamePanelSkin.Label(new Rect(btn.x, btn.y - EnchGap * _sc, btn.width, 22f * _sc), "przepływ " + _tfE.ToString("0") + " / " + Mathf.RoundToInt(TransCost) + " Y", _mutedCenter);
            // On completion the flag is raised and the hold ends without scatter, so the gathered
            // flow is not cancelled.
            if (CastFlowRules.Complete(_tfE, TransCost))
            {
                _tfGo = true;
                TransFlowEnd(false);
            }
        }

        /// <summary>
        /// Consumes the completion flag once; even when `can` is false the flag is cleared.
        /// </summary>
        bool TransFlowGo(bool can)
        {
            if (!_tfGo)
            {
                return false;
            }
            _tfGo = false;
            return can;
        }

        /// <summary>
        /// When `scatter` is true, gathered flow is handed to Cancel; in every case the state is
        /// cleared and the "Przemiana" key used by Grant is released.
        /// </summary>
        void TransFlowEnd(bool scatter)
        {
            if (scatter && _tfE > 0f)
            {
                MagiaCastFlow.Cancel(_tfE);
            }
            _tfHeld = false;
            _tfE = 0f;
            _tfItem = null;
            MagiaCastFlow.Release("Przemiana");
        }
    }
}
