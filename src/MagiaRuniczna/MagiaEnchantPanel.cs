/*
 * Shows a panel of the local player's equipped enchanted items and charges a held item from energy
 * or station flow. A single hidden instance is created on first Open and survives scene loads.
 * Open and Close flip a static flag and save and restore the cursor. Awake hooks DrawGui into
 * MagiaGuiGate, so drawing happens only while the flag is set. Update refreshes the list four
 * times a second and advances charging every frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMP_Text = TMPro.TextMeshProUGUI;
using TMP_Font = TMPro.TMP_FontAsset;

namespace MagiaRuniczna
{
    public class MagiaEnchantPanel : MonoBehaviour
    {
        private static MagiaEnchantPanel s_inst;
        private static bool s_open;
        /// <summary>
        /// Starts far in the past so that BlocksMenu is false before any close.
        /// </summary>
        private static int s_closedFrame = -10;

        /// <summary>
        /// Unscaled time of the next list refresh; zero forces one on the next Update.
        /// </summary>
        private float _listAt;
        /// <summary>
        /// Charge paid during the current hold, logged and reset by EndCharge.
        /// </summary>
        private float _acc;
        internal static float Rate; // pasek doładunku
        private ItemDrop.ItemData _hold;
        private int _openedFrame;
        private bool _cursorSaved;
        private bool _prevVisible;
        private UnityEngine.CursorLockMode _prevLock;
        private Vector2 _scroll;
        private int _uTab;

        private GUIStyle _box, _title, _cell, _sub, _btn, _center, _small, _tabOn, _tabOff;
        private Texture2D _bg, _rowBg, _barBg, _barFill, _barOff;

        public static bool IsOpen => s_inst != null && s_open;

        /// <summary>
        /// Also true on the frame Close ran and the next one, so input in those two frames still
        /// counts as blocked.
        /// </summary>
        public static bool BlocksMenu => IsOpen || s_closedFrame >= Time.frameCount - 1;

        private static MagiaEnchantPanel Inst()
        {
            if (s_inst == null)
            {
                var go = new GameObject("MagiaEnchantPanel");
                DontDestroyOnLoad(go);
                s_inst = go.AddComponent<MagiaEnchantPanel>();
            }

            return s_inst;
        }

        /// <summary>
        /// Without the belt item only a centered message appears. Opening while already open does
        /// nothing. The cursor is saved only if none is saved, so Close restores the state from
        /// before the first Open.
        /// </summary>
        internal static void Open()
        {
            var p = Player.m_localPlayer;
            if (p == null || !MagiaPasItem.IsEquipped(p))
            {
                try { p?.Message(MessageHud.MessageType.Center, MagiaPasItem.NeedMessage()); }
                catch (Exception e) { MagiaLog.Site("MagiaEnchantPanel.Open", e); }
                return;
            }
            var i = Inst();
            if (s_open) return;
            s_open = true;
            i._openedFrame = Time.frameCount;
            i._listAt = 0f; // wymuś odczyt przy pierwszym klatkach
            i._scroll = Vector2.zero;
            i._uTab = 1;
            MagiaBeltPanel.OnPanelOpen();
            if (!i._cursorSaved)
            {
                i._prevLock = Cursor.lockState;
                i._prevVisible = Cursor.visible;
                i._cursorSaved = true;
            }
            GrimuarUI.EnsureCursorFree();
        }

        /// <summary>
        /// Records the closing frame for BlocksMenu and ends any charge before restoring the
        /// cursor. If ZCursor throws, Unity's Cursor is set directly.
        /// </summary>
        internal static void Close()
        {
            if (s_inst == null || !s_open) return;
            s_open = false;
            s_closedFrame = Time.frameCount;
            s_inst.EndCharge();
            if (!s_inst._cursorSaved) return;
            s_inst._cursorSaved = false;
            try { ZCursor.LockState = s_inst._prevLock; if (s_inst._prevVisible) ZCursor.Show(); else ZCursor.Hide(); }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaEnchantPanel.Close", e);
                Cursor.lockState = s_inst._prevLock; Cursor.visible = s_inst._prevVisible;
            }
        }

        // Kolejność widoków: broń, zbroja, amulet, pierścień.
        internal static int Order(int scope, bool jewel, bool ring) =>
            !jewel ? (scope == 1 ? 0 : 1) : !ring ? 3 : 4;

        /// <summary>
        /// Keeps equipped items that have an amulet rune (RuneOf &gt;= 0) or an enchant, sorted
        /// weapon 0, other gear 1, amulet 3, ring 4. List.Sort is unstable, so items with equal
        /// keys have no fixed order.
        /// </summary>
        internal static void Collect(Player p, List<ItemDrop.ItemData> list)
        {
            list.Clear();
            var inv = p != null ? p.GetInventory() : null;
            if (inv == null) return;
            foreach (var it in inv.GetAllItems())
                if (it != null && it.m_equipped && (MagiaAmulet.IsAmulet(it)
                        ? MagiaAmulet.RuneOf(it) >= 0
                        : MagiaEnchant.Has(it)))
                    list.Add(it);
            list.Sort((a, b) => OrderOf(a).CompareTo(OrderOf(b)));
        }

        private static int OrderOf(ItemDrop.ItemData it) => Order(MagiaEnchant.Scope(it),
            MagiaAmulet.IsAmulet(it), MagiaAmuletWear.IsRingItem(it));

        private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>(10);

        private void Update()
        {
            if (!s_open) return;
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead()) { Close(); return; }
            if (MagiaPanelClose.Now(_openedFrame)) { Close(); return; }
            GrimuarUI.EnsureCursorFree();

            if (Time.unscaledTime >= _listAt)
            {
                // Every collected item passes through EnsureMigrated each time the list is
                // rebuilt.
                _listAt = Time.unscaledTime + 0.25f;
                Collect(p, _items);
                foreach (var it in _items) MagiaEnchantLevels.EnsureMigrated(it);
            }

            ChargeTick(p);
        }

        private float _holdAt = -10f;

        /// <summary>
        /// A hold counts only within 0.15 s of unscaled time after _holdAt, so charging stops
        /// unless _holdAt keeps being refreshed.
        /// </summary>
        private bool Holding => _hold != null && Time.unscaledTime - _holdAt < 0.15f;

        /// <summary>
        /// want is the gap to the cap: cap 100 with charge 97.5 gives 2.5, and a gap at or below
        /// 0.0005 ends the hold. With station flow on, the flow grants the step and Rate follows
        /// its last rate. Otherwise the step is limited by the player's current energy and paid as
        /// station use. The amount paid goes onto the item and into _acc.
        /// </summary>
        private void ChargeTick(Player p)
        {
            if (!Holding) { EndCharge(); return; }
            if (!p.GetInventory().ContainsItem(_hold)) { EndCharge(); return; }
            float gotowosc = MagiaChargeable.Cap(_hold);
            float act = MagiaChargeable.Of(_hold);
            float want = gotowosc - act;
            if (want <= 0.0005f) { EndCharge(); return; }

            float paid;
            if (MagiaStationFlow.On)
            {
                float offer = MagiaFlowChargeStep.Want(Time.deltaTime, want);
                paid = offer > 0f ? MagiaStationFlow.Grant(StationFlowRules.Ask(offer, 0f)) : 0f;
                Rate = MagiaFlowChargeStep.LastRate;
            }
            else
            {
                paid = Mathf.Min(MagiaRuneStationPanel.ChargeStep(
                    Time.deltaTime, float.MaxValue, want), MagiaEnergy.Peek(p));
                if (paid > 0f) MagiaEnergy.Pay(p, paid, EnergyUse.Station);
            }
            if (paid > 0f)
            {
                MagiaChargeable.Set(_hold, act + paid);
                _acc += paid;
            }
        }

        /// <summary>
        /// Logs the total if anything was paid, releases the station flow if it was in use, and
        /// clears the hold.
        /// </summary>
        private void EndCharge()
        {
            if (_hold != null && _acc > 0f)
                MagiaRunicznaPlugin.Log?.LogInfo(
                    $"Panel zaklęć (0.40.513): doładowano {MagiaChargeable.Label(_hold)} o {_acc:0.#}{MagiaEnchantPolicy.Unit}");
            if (_hold != null && MagiaStationFlow.On) MagiaStationFlow.End();
            _hold = null;
            _acc = 0f;
        }

        private void Awake()
        {
            MagiaGuiGate.Attach(gameObject, "PanelZaklec", () => s_open, DrawGui);
        }

        /// <summary>
        /// The textures use HideAndDontSave, so they must be destroyed here by hand.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var t in new[] { _bg, _rowBg, _barBg, _barFill, _barOff })
                if (t != null) Destroy(t);
        }

        private static Texture2D Solid(Color c)
        {
            var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        private void Styles(float k)
        {
            int Sz(float u) => Mathf.RoundToInt(u * k);

            // Textures are made once. Styles are rebuilt when missing or reading StyleNotFound,
            // and skipped while GUI.skin is incomplete; the _title check then returns early.
            if (_bg == null)
            {
                _bg = Solid(new Color(0.11f, 0.09f, 0.07f, 0.96f));
                _rowBg = Solid(new Color(1f, 1f, 1f, 0.05f));
                _barBg = Solid(new Color(0f, 0f, 0f, 0.55f));
                _barFill = Solid(new Color(0.45f, 0.72f, 1f, 0.95f));
                _barOff = Solid(new Color(0.5f, 0.5f, 0.5f, 0.8f));
            }
            if (_box == null || (_box != null && _box.name == "StyleNotFound"))
            {
                if (GUI.skin == null || GUI.skin.label == null || GUI.skin.box == null || GUI.skin.button == null)
                    return;
                _box = new GUIStyle(GUI.skin.box) { normal = { background = _bg } };
                _title = new GUIStyle(GUI.skin.label)
                    { fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.97f, 0.80f, 0.45f) } };
                _cell = new GUIStyle(GUI.skin.label)
                    { richText = true, wordWrap = true, normal = { textColor = new Color(0.95f, 0.92f, 0.85f) } };
                _sub = new GUIStyle(GUI.skin.label)
                    { richText = true, wordWrap = true, normal = { textColor = new Color(0.78f, 0.75f, 0.68f) } };
                _small = new GUIStyle(_sub) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
                _btn = new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold };
                _center = new GUIStyle(GUI.skin.label)
                    { alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(0.78f, 0.75f, 0.68f) } };
                _tabOn = new GUIStyle(GUI.skin.button)
                    { fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.97f, 0.80f, 0.45f) } };
                _tabOff = new GUIStyle(GUI.skin.button)
                    { fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.78f, 0.75f, 0.68f) } };
            }
            if (_title == null) return;
            // Sizes follow k on every call: for k = 1.5 the title is 54, cell and button text 30,
            // smaller text 27.
            _title.fontSize = Sz(36);
            _cell.fontSize = Sz(20);
            _sub.fontSize = _small.fontSize = _center.fontSize = Sz(18);
            _btn.fontSize = Sz(20);
            _tabOn.fontSize = _tabOff.fontSize = Sz(20);
            // Gra używa własnego fontu; IMGUI rysuje swoją bitmapę, co daje
            // „inny font niż w grze”. Bierzemy ten z UI gry, z
            // degradacją gdy go nie znajdzie.
            var body = GamePanelSkin.BodyFont;
            var title = GamePanelSkin.TitleFont;
            if (title != null) _title.font = title;
            if (body != null) _cell.font = _sub.font = _small.font = _btn.font = _center.font = _tabOn.font = _tabOff.font = body;
        }

        private void DrawGui()
        {
            if (!s_open) return;
            // Outside the game the flag is only cleared. An exception in Draw is logged and closes
            // the panel, so it does not repeat on every GUI pass.
            if (!MagiaHudGate.InGame)
            {
                s_open = false;
                return;
            }
            try { Draw(); }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantPanel.Draw", e); Close(); }
        }

        internal static string SlotName(ItemDrop.ItemData it)
        {
            if (MagiaAmulet.IsAmulet(it))
                return MagiaAmuletWear.IsRingItem(it) ? "Pierścień" : "Amulet / naszyjnik";
            // The shield test comes before the scope test, so a shield is always named as one.
            return it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? "Tarcza"
                : MagiaEnchant.Scope(it) != 1 ? "Zbroja" : "Broń";
        }

        private void Draw()
        {
            // Lower GUI.depth draws on top. The window is capped at 92% of the screen and at
            // 1600×940 scaled by k, centred, then adjusted by FitPasAboveHud2. For example, k = 1
            // on 1920×1080 gives 1600×940 at (160, 70) before that fit.
            float k = MagiaUiScaleRules.Panel(Screen.height);
            Styles(k);
            GUI.depth = -1000;
            _uTab = 1; // zaklęcia

            float w = Mathf.Min(Screen.width * 0.92f, 1600f * k);
            float h = Mathf.Min(Screen.height * 0.92f, 940f * k);
            float x = (Screen.width - w) / 2f;
            float y = (Screen.height - h) / 2f;
            MagiaHud2PanelRules.FitPasAboveHud2(Screen.width, Screen.height, 0f, ref y, ref h);
            var all = new Rect(x, y, w, h);

            var p = Player.m_localPlayer;
            // The belt panel needs a player, but the footer is drawn even without one.
            if (p != null) MagiaBeltPanel.Draw(all, k, p, null);
            MagiaBeltPanel.DrawPourFooter(all, k);
        }
    }
}
