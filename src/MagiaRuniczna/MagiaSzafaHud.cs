/*
 * Opens wardrobe pieces and moves items between a user's inventory and a wardrobe cell through
 * MagiaSzafaNet. EnsureGui registers a persistent object whose GUI callback is gated on _show and
 * on being in game. Open hands each request to MagiaSzafaCellBox and leaves this class's own panel
 * state cleared. Deposits and takes share the _busy flag, so only one request is in flight at a
 * time. Their callbacks change the inventory only after the reply reports an accepted count. Item
 * icons, localized names, cell renaming and lazily built GUI styles support drawing.
 */
using System;
using UnityEngine;
using TMPro;
using Jotunn.Managers;

namespace MagiaRuniczna
{
    internal static class MagiaSzafaHud
    {
        /// <summary>
        /// Guards EnsureGui; it stays false after a failed setup, so a later call retries.
        /// </summary>
        static bool s_gui;
        static MagiaSzafaPiece _open;
        static Humanoid _user;
        /// <summary>
        /// Visibility flag read by IsOpen and by the predicate passed to MagiaGuiGate.
        /// </summary>
        static bool _show;
        static int _sel;

        static GUIStyle _head, _body, _small;
        static bool _skin;
        static Vector2 _invScroll;
        /// <summary>
        /// True while a deposit or take request awaits its callback; new requests are ignored until
        /// the callback, its catch block, or Close clears it.
        /// </summary>
        static bool _busy;
        static int _openedFrame;

        internal static bool IsOpen { get { return _show; } }

        internal static void EnsureGui()
        {
            if (s_gui) return;
            try
            {
                // DontDestroyOnLoad keeps the host object across scene loads, so one object serves
                // the whole session.
                var go = new GameObject("MagiaSzafaHud");
                UnityEngine.Object.DontDestroyOnLoad(go);
                // MagiaGuiGate receives a predicate that is true only while this panel is shown
                // and MagiaHudGate reports in-game, together with OnGUI as the draw callback.
                MagiaGuiGate.Attach(go, "Szafa", () => _show && MagiaHudGate.InGame, OnGUI);
                s_gui = true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaHud.EnsureGui", e); }
        }

        internal static void Open(MagiaSzafaPiece piece, Humanoid user)
        {
            Open(piece, user, 0);
        }

        internal static void Open(MagiaSzafaPiece piece, Humanoid user, int cellIndex)
        {
            // The cell box takes over the request; this class then clears its own target and user,
            // so IsOpen reports false afterwards.
            MagiaSzafaCellBox.RequestOpen(piece, user, cellIndex);
            _show = false;
            _open = null;
            _user = null;
            return;
        }

        internal static void Close()
        {
            // Also clears _busy, so a request whose callback never arrives no longer blocks later
            // deposits or takes.
            _show = false;
            _open = null;
            _user = null;
            _busy = false;
        }

        internal static void OnGUI()
        {
        }

        static void DepositFromInv(MagiaSzafaPiece piece, Humanoid user, int cellIdx, ItemDrop.ItemData item)
        {
            // The whole stack is offered at once, and its quality and variant are sent with the
            // prefab name.
            if (piece == null || user == null || item?.m_dropPrefab == null || _busy) return;
            var prefab = item.m_dropPrefab.name;
            int want = item.m_stack;
            if (want <= 0) return;
            // _busy is set before sending, so a second click during the round trip is dropped by
            // the guard above.
            _busy = true;
            MagiaSzafaNet.RequestDepositCell(piece, cellIdx, prefab, item.m_quality, item.m_variant, want, (int accepted) =>
            {
                try
                {
                    _busy = false;
                    if (accepted <= 0) { user.Message(MessageHud.MessageType.Center, "Nie włożono."); return; }
                    // Items leave the inventory only after the reply and only in the accepted
                    // amount: accepting 30 of 50 leaves 20 in the inventory.
                    user.GetInventory()?.RemoveItem(item, accepted);
                    user.Message(MessageHud.MessageType.Center, "−" + accepted);
                    MagiaBookInventory.InvalidateCounts();
                }
                catch (Exception e) { MagiaLog.Site("MagiaSzafaHud.Deposit#ack", e); _busy = false; }
            });
        }

        static void TakeType(MagiaSzafaPiece piece, Humanoid user, int idx, string prefab)
        {
            if (user == null || piece == null || string.IsNullOrEmpty(prefab) || _busy) return;
            // Fallback cap when the prefab or its shared data cannot be found; otherwise the
            // prefab's max stack size, at least 1, limits one take to a single stack.
            int maxStack = 100;
            try
            {
                var prefabObj = PrefabManager.Instance.GetPrefab(prefab);
                var drop = prefabObj != null ? prefabObj.GetComponent<ItemDrop>() : null;
                if (drop?.m_itemData?.m_shared != null) maxStack = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaHud.maxStack", e); }
            _busy = true;
            // The callback carries a request id; ConfirmTake reports how many items actually
            // reached the user, which is 0 when giving failed.
            MagiaSzafaNet.RequestTake(piece, idx, prefab, maxStack, null, (long reqId, int accepted) =>
            {
                try
                {
                    _busy = false;
                    if (accepted <= 0) { user.Message(MessageHud.MessageType.Center, "Nie wzięto."); return; }
                    int given = GivePrefabToUserCount(user, prefab, accepted);
                    try { MagiaSzafaNet.ConfirmTake(piece, reqId, given); } catch (Exception e) { MagiaLog.Site("MagiaSzafaHud.ConfirmTake", e); }
                    MagiaBookInventory.InvalidateCounts();
                }
                catch (Exception e) { MagiaLog.Site("MagiaSzafaHud.Take#ack", e); _busy = false; }
            });
        }

        /// <summary>
        /// Returns count when the items were added to the inventory or dropped on the ground, and 0
        /// for empty input, a missing prefab or an exception.
        /// </summary>
        static int GivePrefabToUserCount(Humanoid user, string prefab, int count)
        {
            if (user == null || count <= 0 || string.IsNullOrEmpty(prefab)) return 0;
            try
            {
                var prefabObj = PrefabManager.Instance.GetPrefab(prefab);
                var drop = prefabObj != null ? prefabObj.GetComponent<ItemDrop>() : null;
                if (drop == null) return 0;
                var inv = user.GetInventory();
                var item = drop.m_itemData.Clone();
                item.m_stack = count;
                if (inv != null && inv.AddItem(item))
                {
                    user.Message(MessageHud.MessageType.Center, "+" + count);
                    return count;
                }
                // When there is no inventory or AddItem fails, the stack is dropped 0.4 units
                // ahead of the user and 0.2 up, and it still counts as given.
                var spawnPos = user.transform.position + user.transform.forward * 0.4f + Vector3.up * 0.2f;
                ItemDrop.DropItem(item, count, spawnPos, Quaternion.identity);
                user.Message(MessageHud.MessageType.Center, "+" + count + " (na ziemię)");
                return count;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaHud.GiveCount", e); return 0; }
        }

        /// <summary>
        /// Same path as GivePrefabToUserCount, without reporting the count.
        /// </summary>
        static void GivePrefabToUser(Humanoid user, string prefab, int count)
        {
            if (user == null || count <= 0 || string.IsNullOrEmpty(prefab)) return;
            try
            {
                var prefabObj = PrefabManager.Instance.GetPrefab(prefab);
                var drop = prefabObj != null ? prefabObj.GetComponent<ItemDrop>() : null;
                if (drop == null) return;
                var inv = user.GetInventory();
                var item = drop.m_itemData.Clone();
                item.m_stack = count;
                if (inv != null && inv.AddItem(item))
                {
                    user.Message(MessageHud.MessageType.Center, "+" + count);
                    return;
                }
                var spawnPos = user.transform.position + user.transform.forward * 0.4f + Vector3.up * 0.2f;
                ItemDrop.DropItem(item, count, spawnPos, Quaternion.identity);
                user.Message(MessageHud.MessageType.Center, "+" + count + " (na ziemię)");
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaHud.Give", e); }
        }

        static void SaveName(MagiaSzafaPiece piece, int idx, string raw)
        {
            // Proceeds only when ClaimOwnerPublic succeeds; the cells are then read, renamed and
            // written back as one list.
            if (!piece.ClaimOwnerPublic()) return;
            var cells = piece.ReadCellsPublic();
            string err;
            // A rejected name leaves the cells unwritten and the edit fields unchanged, and the
            // error text is discarded.
            if (!MagiaSzafaRules.TrySetCustomName(cells, idx, raw, out err)) return;
            piece.WriteCellsPublic(cells);
            // The edit buffer takes the stored name, which can differ from raw if TrySetCustomName
            // changed it.
            _nameEdit = cells[idx].CustomName ?? "";
            _nameEditFor = idx;
        }
        static void DrawIcon(Rect r, string prefab, int count)
        {
            var spr = IconOf(prefab);
            if (spr == null || spr.texture == null) return;
            Rect uv = spr.textureRect;
            // textureRect is in pixels; dividing by the texture size gives normalized UVs for an
            // atlas region, so x=64 and width=64 on a 256-wide texture give 0.25 and 0.25.
            Rect coords = new Rect(uv.x / spr.texture.width, uv.y / spr.texture.height,
                uv.width / spr.texture.width, uv.height / spr.texture.height);
            Color prev = GUI.color;
            // Empty entries (count 0 or less) get a dimmed, translucent tint, and the previous GUI
            // colour is restored after drawing.
            if (count <= 0) GUI.color = new Color(0.45f, 0.45f, 0.45f, 0.55f);
            GUI.DrawTextureWithTexCoords(r, spr.texture, coords);
            GUI.color = prev;
        }
        static Sprite IconOf(string prefab)
        {
            // Returns null without ObjectDB, for an empty name, for a name that is not an item
            // prefab, or on an exception.
            if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) return null;
            try
            {
                var go = ObjectDB.instance.GetItemPrefab(prefab);
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                return drop != null ? drop.m_itemData.GetIcon() : null;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaHud.IconOf", e); return null; }
        }
        static string LocalName(string prefab)
        {
            try
            {
                var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop != null && Localization.instance != null)
                    return Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaHud.LocalName", e); }
            // Falls back to the prefab name itself, or to an empty string for null, when no item
            // or localization is available.
            return prefab ?? "";
        }

        /// <summary>
        /// Text being edited and the cell it belongs to; -1 means no cell.
        /// </summary>
        static string _nameEdit = "";
        static int _nameEditFor = -1;

        static void EnsureSkin()
        {
            // _skin is set before the styles are built, so a failure here is not retried.
            if (_skin) return;
            _skin = true;
            GamePanelSkin.Ensure();
            // GUI.skin may only be read inside an OnGUI call, so this must run from one. Fonts
            // from GamePanelSkin replace the default label font only when they are present.
            _head = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(18f), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            _head.normal.textColor = GamePanelSkin.Head;
            if (GamePanelSkin.TitleFont != null) _head.font = GamePanelSkin.TitleFont;
            _body = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(14f), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            _body.normal.textColor = GamePanelSkin.ButtonText;
            if (GamePanelSkin.BodyFont != null) _body.font = GamePanelSkin.BodyFont;
            _small = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(11f), alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };
            _small.normal.textColor = GamePanelSkin.Text;
            if (GamePanelSkin.BodyFont != null) _small.font = GamePanelSkin.BodyFont;
        }
    }
}
