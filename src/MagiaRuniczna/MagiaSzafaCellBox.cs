/*
 * Routes the game's hover, interact, use-item, save and load calls on wardrobe containers to the
 * wardrobe piece or blocks them, and shows the wardrobe's compartments in a normal chest window.
 * When the window opens, LoadWardrobeIntoInv puts the first non-empty stack of each compartment
 * into one grid slot and keeps a snapshot of the compartments. When the window closes, or another
 * wardrobe takes it over, FlushInvToWardrobe compares each slot's window state with the snapshot
 * and with the current ZDO state. MagiaSzafaMergeRules decides what is written back and what goes
 * back to the player. All state is static, so only one wardrobe panel is tracked at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Configs;
using Jotunn.Utils;
using System.Reflection.Emit;
using UnityEngine.UI;
using TMPro;

using Jotunn;
namespace MagiaRuniczna
{
    /// <summary>
    /// Static class, so every field below is shared by all wardrobes; opening one wardrobe replaces
    /// the tracking of the previous one.
    /// </summary>
    internal static class MagiaSzafaCellBox {
        /// <summary>
        /// Counts installed patches: Patch adds one per patched method, and Apply adds one each for
        /// the Show postfix and the Hide prefix.
        /// </summary>
        internal static int Applied;
        /// <summary>
        /// Wardrobe whose panel is being tracked; RequestOpen sets it before the window opens and
        /// HidePrefix clears it.
        /// </summary>
        private static MagiaSzafaPiece _piece;
        // Numer snapshotu slotów szafy przy otwarciu panelu (z ZDO),
        // zapisany w LoadWardrobeIntoInv.
        private static int _snapSeq = 0;
        // Snapshot slotów po LoadWardrobeIntoInv (klon) — porównanie przy
        // flushu: slot zmieniony lokalnie vs w ZDO od otwarcia.
        private static MagiaSzafaRules.Cell[] _snapCells = null;
        /// <summary>
        /// True while LoadWardrobeIntoInv is filling the inventory; FlushInvToWardrobe returns at
        /// once while it is set, so a half-built window is never written back.
        /// </summary>
        private static bool _loading;
        /// <summary>
        /// Set only after the inventory has been loaded from the compartments; IsOpen also requires
        /// _piece to be non-null.
        /// </summary>
        private static bool _open;
        /// <summary>
        /// Time.frameCount at the moment the panel was marked open, written by both ShowPost and
        /// RequestOpen.
        /// </summary>
        private static int _openedFrame;
        /// <summary>
        /// Compartment indices whose stack could not be put into the window; the flush skips them,
        /// so an empty window slot there is not read as the player emptying the compartment.
        /// </summary>
        private static HashSet<int> _unplaced;

        /// <summary>
        /// Window size is derived from the wardrobe's columns and rows by MagiaSzafaRules;
        /// compartment i maps to slot (i % invW, i / invW).
        /// </summary>
        internal static void SlotGrid(int wardrobeCols, int wardrobeRows, out int invW, out int invH) { MagiaSzafaRules.CompartmentSlotGrid(wardrobeCols, wardrobeRows, out invW, out invH); }
        internal static int SlotCount(int wardrobeCols, int wardrobeRows) { return MagiaSzafaRules.CompartmentSlotCount(wardrobeCols, wardrobeRows); }

        // stan panelu
        internal static bool IsOpen { get { return _open && (UnityEngine.Object)_piece != (UnityEngine.Object)null; } }
        internal static MagiaSzafaPiece OpenPiece { get { return _piece; } }
        /// <summary>
        /// Always -1: the panel shows all compartments together and never reports a single open
        /// compartment.
        /// </summary>
        internal static int OpenCell { get { return -1; } }

        /// <summary>
        /// True only for containers that have MagiaSzafaPiece and no MagiaSzafaCollectorPiece; when
        /// it is false, every prefix below returns true and the game's own method runs unchanged.
        /// </summary>
        internal static bool Ours(Container c) { return c != null && (UnityEngine.Object)c.GetComponent<MagiaSzafaPiece>() != (UnityEngine.Object)null && (UnityEngine.Object)c.GetComponent<MagiaSzafaCollectorPiece>() == (UnityEngine.Object)null; }

        /// <summary>
        /// Each target is looked up by name, and lookups that return null are skipped. Any
        /// exception stops the remaining patches and is logged once as a warning, so Applied shows
        /// how far patching got.
        /// </summary>
        internal static void Apply(Harmony h) {
            try {
                Patch(h, AccessTools.Method(typeof(Container), "GetHoverText"), "HoverPrefix");
                Patch(h, AccessTools.Method(typeof(Container), "Interact"), "InteractPrefix");
                var a = AccessTools.Method(typeof(Container), "UseItem");
                if (a != null) Patch(h, a, "UseItemPrefix");
                var sav = AccessTools.Method(typeof(Container), "Save"); if (sav != null) Patch(h, sav, "SavePrefix");
                var lod = AccessTools.Method(typeof(Container), "Load"); if (lod != null) Patch(h, lod, "LoadPrefix");
                // Show is tried with the (Container, int) signature first, then with (Container)
                // alone; only one of the two gets the postfix.
                var sh = AccessTools.Method(typeof(InventoryGui), "Show", new[] { typeof(Container), typeof(int) });
                if (sh == null) sh = AccessTools.Method(typeof(InventoryGui), "Show", new[] { typeof(Container) });
                if (sh != null) { h.Patch((MethodBase)sh, postfix: new HarmonyMethod(typeof(MagiaSzafaCellBox), "ShowPost")); Applied++; }
                var hi = AccessTools.Method(typeof(InventoryGui), "Hide");
                if (hi != null) { h.Patch((MethodBase)hi, prefix: new HarmonyMethod(typeof(MagiaSzafaCellBox), "HidePrefix")); Applied++; }
                // limit stosu przedmiotów szafy
                MagiaSzafaStackCap.Apply(h);
            } catch (Exception ex) { MagiaRunicznaPlugin.Log?.LogWarning("Szafa CellBox: łatki " + ex.Message); }
        }
        /// <summary>
        /// A null method is skipped without counting; otherwise the named static method of this
        /// class becomes a prefix.
        /// </summary>
        private static void Patch(Harmony h, MethodBase m, string prefix) { if (m == null) return; h.Patch(m, prefix: new HarmonyMethod(typeof(MagiaSzafaCellBox), prefix)); Applied++; }

        /// <summary>
        /// Returning false skips the game's hover text and uses the piece's own text; after an
        /// exception it returns true, so the normal chest text appears.
        /// </summary>
        private static bool HoverPrefix(Container __instance, ref string __result) {
            try { if (!Ours(__instance)) return true; var piece = __instance.GetComponent<MagiaSzafaPiece>(); __result = (UnityEngine.Object)piece != (UnityEngine.Object)null ? piece.GetHoverText() : ""; return false; }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaCellBox.Hover", ex); return true; }
        }
        /// <summary>
        /// The piece handles the interaction itself; if the component has vanished, the result is
        /// false and the original is still skipped.
        /// </summary>
        private static bool InteractPrefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result) {
            try {
                if (!Ours(__instance)) return true;
                var piece = __instance.GetComponent<MagiaSzafaPiece>();
                if ((UnityEngine.Object)piece == (UnityEngine.Object)null) { __result = false; return false; }
                __result = piece.Interact(character, hold, alt);
                return false;
            } catch (Exception ex) { MagiaLog.Site("MagiaSzafaCellBox.Interact", ex); return true; }
        }
        /// <summary>
        /// Using an item on the wardrobe container is refused: the result is false and the original
        /// never runs.
        /// </summary>
        private static bool UseItemPrefix(Container __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result) {
            try { if (!Ours(__instance)) return true; __result = false; return false; } catch (Exception ex) { MagiaLog.Site("MagiaSzafaCellBox.UseItem", ex); return true; }
        }
        // ZDO szafy trzyma sloty (nie inwentarz) - zwykły zapis inwentarza
        // gubiłby ekwipunek; zapis własny w Flush.
        private static bool SavePrefix(Container __instance) { try { return !Ours(__instance); } catch (Exception ex) { MagiaLog.Site("MagiaSzafaCellBox.Save", ex); return true; } }
        /// <summary>
        /// The game never loads this inventory from the ZDO, because the ZDO holds compartments;
        /// window contents come only from LoadWardrobeIntoInv.
        /// </summary>
        private static bool LoadPrefix(Container __instance, ref bool __result) { try { if (!Ours(__instance)) return true; __result = false; return false; } catch (Exception ex) { MagiaLog.Site("MagiaSzafaCellBox.Load", ex); return true; } }

        /// <summary>
        /// Runs after InventoryGui.Show and acts only when the shown container belongs to the
        /// wardrobe already held in _piece. On the owner path, RequestOpen has already loaded the
        /// inventory and calls Show, so the load runs a second time here: the inventory is rebuilt
        /// and the snapshot is taken again.
        /// </summary>
        private static void ShowPost(Container container) {
            try {
                if (!Ours(container) || (UnityEngine.Object)_piece == (UnityEngine.Object)null) return;
                if ((UnityEngine.Object)container.GetComponent<MagiaSzafaPiece>() != (UnityEngine.Object)_piece) return;
                LoadWardrobeIntoInv(_piece, container); _open = true; _openedFrame = Time.frameCount; ShowCursorNow();
            } catch (Exception ex) { MagiaLog.Site("MagiaSzafaCellBox.ShowPost", ex); }
        }
        // Zamknięcie okna inwentarza: zapis slotów do szafy, opróżnienie
        // inwentarza kontenera i zwolnienie go (gdy jesteśmy ownerem).
        private static void HidePrefix() {
            try {
                // Closing any other window while no wardrobe panel is tracked does nothing.
                if (!_open || (UnityEngine.Object)_piece == (UnityEngine.Object)null) return;
                // Ownership is claimed before the flush; its result decides whether the inventory
                // is emptied here. The flush claims again and writes nothing if ownership fails.
                bool ownedH = _piece.ClaimOwnerPublic();
                FlushInvToWardrobe();
                try {
                    var ctH = _piece.GetComponent<Container>();
                    if (ctH != null) {
                        // Only the owner empties the container inventory; a failure there is
                        // logged on its own so the in-use flag is still released.
                        if (ownedH) try { ctH.GetInventory()?.RemoveAll(); } catch (Exception exTr) { MagiaLog.Site("MagiaSzafaCellBox.Hide#remove", exTr); }
                        // The in-use flag is cleared only by the container's owner.
                        if (ctH.IsOwner()) ctH.SetInUse(false);
                    }
                } catch (Exception exIn) { MagiaLog.Site("MagiaSzafaCellBox.Hide#inuse", exIn); }
                // Tracking is reset after the flush, so later Hide calls return at the first
                // check.
                _open = false; _piece = null; _unplaced = null;
            } catch (Exception ex) { MagiaLog.Site("MagiaSzafaCellBox.Hide", ex); }
        }

        // kontener z inwentarzem o siatce slotów szafy
        internal static Container Ensure(MagiaSzafaPiece piece) {
            // Returns the wardrobe's Container, adding or reshaping it so that its inventory
            // matches the slot grid; a null piece gives null.
            if ((UnityEngine.Object)piece == (UnityEngine.Object)null) return null;
            var ct = piece.GetComponent<Container>();
            int invW, invH;
            SlotGrid(piece.Cols, piece.Rows, out invW, out invH);
            // Kontener bez inwentarza przy ważnym ZDO jest usuwany
            // i tworzony od nowa.
            var zn = piece.GetComponent<ZNetView>();
            // A live ZDO means the ZNetView exists, is valid and has a ZDO; both the recreate rule
            // and the MUC_Ignore flag depend on it.
            bool hasLiveZdo = (UnityEngine.Object)zn != (UnityEngine.Object)null &&
                              zn.IsValid() && zn.GetZDO() != null;
            // A container with a live ZDO but no inventory is destroyed, and ct is set to null so
            // the branch below adds a fresh one.
            if (ct != null && hasLiveZdo && ct.GetInventory() == null) {
                try { UnityEngine.Object.Destroy(ct); }
                catch (Exception exRecreate) { MagiaLog.Site("MagiaSzafaCellBox.Ensure#destroy", exRecreate); }
                ct = null;
            }
            if (ct == null) {
                // A new container is public, skips the guard stone check and takes its size from
                // the slot grid.
                ct = piece.gameObject.AddComponent<Container>();
                ct.m_width = invW;
                ct.m_height = invH;
                ct.m_name = "Szafa sortująca";
                ct.m_privacy = Container.PrivacySetting.Public;
                ct.m_checkGuardStone = false;
            } else {
                // wymiary zawsze nadpisywane + EnsureInventory odtwarza
                // inwentarz o bieżącej siatce slotów.
                ct.m_width = invW;
                ct.m_height = invH;
                ct.m_name = "Szafa sortująca";
                ct.m_privacy = Container.PrivacySetting.Public;
                ct.m_checkGuardStone = false;
            }
            // The inventory is replaced only when it is missing or its size differs from the grid,
            // so an unchanged wardrobe keeps its current inventory object.
            EnsureInventory(ct, invW, invH, ct.m_name);
            try {
                // Whether to empty the inventory is left to MagiaSzafaForeignModRules, which is
                // told only whether this piece's panel is currently open.
                if (MagiaSzafaForeignModRules.ShouldClearInvOnEnsure_NEW(_open && (UnityEngine.Object)_piece == (UnityEngine.Object)piece)) {
                    var inv = ct.GetInventory();
                    if (inv != null && inv.NrOfItems() > 0) inv.RemoveAll();
                }
                // Writes the MUC_Ignore flag into the ZDO when the rules ask for it and the ZDO is
                // live.
                if (MagiaSzafaForeignModRules.ShouldSetMucIgnore_NEW() && hasLiveZdo && zn.GetZDO() != null) zn.GetZDO().Set("MUC_Ignore".GetStableHashCode(), true);
            } catch (Exception ex) { MagiaLog.Site("MagiaSzafaCellBox.Ensure#foreign", ex); }
            return ct;
        }

        /// <summary>
        /// Replaces the inventory when it is null, when its width or height differs, or when
        /// reading the size throws. For example, a grid change from 4×2 to 5×2 gives a new, empty
        /// inventory, so anything in the old one is no longer in the container. The new inventory
        /// is set through the private m_inventory field; if that field is not found, a warning is
        /// logged once and the old inventory stays.
        /// </summary>
        private static void EnsureInventory(Container ct, int w, int h, string name) {
            if ((UnityEngine.Object)ct == (UnityEngine.Object)null) return;
            var cur = ct.GetInventory();
            bool replace = cur == null;
            if (!replace) {
                try { if (cur.GetWidth() != w || cur.GetHeight() != h) replace = true; }
                catch (Exception ex) { MagiaLog.Site("MagiaSzafaCellBox.EnsureInv#sz", ex); replace = true; }
            }
            // The container's size fields are written even when the inventory is kept, so they
            // always match the grid.
            try { ct.m_width = w; ct.m_height = h; } catch (Exception ex) { MagiaLog.Site("MagiaSzafaCellBox.EnsureInv#wh", ex); }
            if (!replace) return;
            var inv = new Inventory(name ?? "Szafa sortująca", ct.m_bkg, w, h);
            var field = AccessTools.Field(typeof(Container), "m_inventory");
            if (field != null) field.SetValue(ct, inv);
            else MagiaLog.Once(MagiaRunicznaPlugin.Log, "szafa.cellbox.inv", "Szafa CellBox: brak Container.m_inventory", LogLevel.Warning);
        }

        // Otwarcie szafy w oknie skrzyni.
        internal static void RequestOpen(MagiaSzafaPiece piece, Humanoid user, int cellIndexIgnored = -1) {
            // Nothing happens without a piece, a user, or the wardrobe feature being enabled.
            if ((UnityEngine.Object)piece == (UnityEngine.Object)null || (UnityEngine.Object)user == (UnityEngine.Object)null || !MagiaSzafa.Enabled) return;
            try {
                // Ponowne otwarcie tej samej szafy przy widocznym oknie — bez zmian slotów.
                if (_open && (UnityEngine.Object)_piece == (UnityEngine.Object)piece && InventoryGui.IsVisible()) return;
                // Otwarta była inna szafa: najpierw flush jej slotów, potem przejęcie.
                if (_open) FlushInvToWardrobe();
                // A valid ZNetView is needed both for the ownership check and for the RPC.
                var zn = piece.GetComponent<ZNetView>();
                if ((UnityEngine.Object)zn == (UnityEngine.Object)null || !zn.IsValid()) return;
                var ct = Ensure(piece);
                if ((UnityEngine.Object)ct == (UnityEngine.Object)null) return;
                // _piece is set before the window opens, and _open stays false until the load is
                // done, so ShowPost can recognise this wardrobe.
                _piece = piece;
                _open = false;
                // nazwa wyświetlana kontenera i inwentarza
                string invDisplayName = "Szafa sortująca";
                // The display name is set on both the container and the inventory; the inventory's
                // m_name is private, so reflection is used.
                ct.m_name = invDisplayName;
                var inv = ct.GetInventory();
                var invName = AccessTools.Field(typeof(Inventory), "m_name");
                if (invName != null && inv != null) invName.SetValue(inv, invDisplayName);

                // Player ID sent with the RPC; it is 0 when no game or player profile exists.
                long pid = (Game.instance != null && Game.instance.GetPlayerProfile() != null) ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
                // The ZDO owner loads and shows the window locally. Anyone else only sends
                // RPC_RequestOpen with the player ID and leaves _piece set with _open false.
                if (zn.IsOwner()) {
                    // A container that is in use and not owned by this client refuses to open and
                    // shows the in-use message.
                    if (ct.IsInUse() && !ct.IsOwner()) { (Player.m_localPlayer as Character)?.Message(MessageHud.MessageType.Center, "$msg_inuse"); return; }
                    LoadWardrobeIntoInv(piece, ct);
                    _open = true;
                    _openedFrame = Time.frameCount;
                    // Show fires the ShowPost postfix, which reloads the inventory for this same
                    // piece.
                    if (InventoryGui.instance != (UnityEngine.Object)null) InventoryGui.instance.Show(ct);
                    // The container is marked in use after the window is shown; HidePrefix clears
                    // the flag.
                    try { ct.SetInUse(true); } catch (Exception ex) { MagiaLog.Site("MagiaSzafaCellBox.Open#inuse", ex); }
                    ShowCursorNow();
                } else zn.InvokeRPC("RPC_RequestOpen", (object)pid);
            } catch (Exception ex) { MagiaLog.Site("MagiaSzafaCellBox.RequestOpen", ex); }
        }

        // Odblokowanie i pokazanie kursora przez ZCursor, z fallbackiem na Unity.
        private static void ShowCursorNow() {
            // ZCursor is tried first; if it throws, the Unity cursor is unlocked and made visible
            // directly.
            try { ZCursor.LockState = CursorLockMode.None; ZCursor.Show(); }
            catch (Exception ex) {
                MagiaLog.Site("MagiaSzafaCellBox.Cursor", ex);
                try { UnityEngine.Cursor.lockState = CursorLockMode.None; UnityEngine.Cursor.visible = true; }
                catch (Exception ex2) { MagiaLog.Site("MagiaSzafaCellBox.Cursor#fb", ex2); }
            }
        }

        /// <summary>
        /// Fills the window from the compartments: clears it, resets _unplaced, optionally moves
        /// overflow stacks, then places stacks row by row. For example, with invW 4, compartment 6
        /// goes to slot (2,1). Only the first min(cells.Length, invW*invH) compartments are shown.
        /// </summary>
        private static void LoadWardrobeIntoInv(MagiaSzafaPiece piece, Container ct) {
            if ((UnityEngine.Object)piece == (UnityEngine.Object)null || (UnityEngine.Object)ct == (UnityEngine.Object)null) return;
            var inv = ct.GetInventory(); if (inv == null) return;
            // Marks the load as in progress; the finally block clears it on every exit, including
            // the early return when no cells are read.
            _loading = true;
            try {
                // The inventory is emptied first, so stacks left from an earlier open cannot stay
                // in the window.
                inv.RemoveAll();
                _unplaced = new HashSet<int>();
                var cells = piece.ReadCellsPublic();
                if (cells == null) return;
                // Nadmiarowe stacki w przegródce trafiają do pustych przegródek
                // albo są wyrzucane do gracza / na ziemię.
                if (piece.ClaimOwnerPublic() && MigrateOverflowIntoEmptyCells(cells)) piece.WriteCellsPublic(cells);
                int wardObjW = piece.Cols, wardObjH = piece.Rows;
                int invW, invH; SlotGrid(wardObjW, wardObjH, out invW, out invH);
                // Example: 10 compartments and a 4×2 window give n = 8; compartments 8 and 9 are
                // not shown.
                int n = cells.Length < invW * invH ? cells.Length : invW * invH;
                for (int i = 0; i < n; i++) {
                    var cell = cells[i];
                    if (cell.Slots == null)
                        continue;
                    // pierwszy niepusty slot przegródki trafia do okna
                    MagiaSzafaRules.Stack st = default(MagiaSzafaRules.Stack); bool has = false;
                    // Only the first stack with a prefab and a positive count is shown, and its
                    // count is clamped by ClampCount.
                    for (int si = 0; si < cell.Slots.Length; si++) { if (!string.IsNullOrEmpty(cell.Slots[si].Prefab) && cell.Slots[si].Count > 0) { st = cell.Slots[si]; st.Count = MagiaSzafaRules.ClampCount(st.Count); has = true; break; } }
                    if (!has) continue;
                    {
                        int ix = i % invW, iy = i / invW;
                        PlaceAt(inv, st, ix, iy);
                    }
                }
                // Snapshot po otwarciu: seq z ZDO + klon slotów —
                // porównywane przy flushu.
                try {
                    var zn = piece.GetComponent<ZNetView>();
                    var zd = (zn != (UnityEngine.Object)null && zn.IsValid()) ? zn.GetZDO() : null;
                    // The ZDO sequence number is stored with the snapshot; it is 0 when there is
                    // no valid ZDO.
                    _snapSeq = zd != null ? zd.GetInt("mr_sz_seq", 0) : 0;
                    // A clone keeps the snapshot fixed while cells is changed later. If this
                    // fails, the snapshot is null and the flush treats every slot as having no
                    // snapshot.
                    _snapCells = MagiaSzafaRules.CloneCells(cells);
                } catch (Exception ex) { MagiaLog.Site("MagiaSzafaCellBox.Snap", ex); _snapCells = null; }
                // The display name is set again after the reload.
                ct.m_name = "Szafa sortująca";
                var inv2 = ct.GetInventory();
                var invName2 = AccessTools.Field(typeof(Inventory), "m_name");
                if (invName2 != null) invName2.SetValue(inv2, "Szafa sortująca");
            } catch (Exception ex) { MagiaLog.Site("MagiaSzafaCellBox.LoadWardrobe", ex); } finally { _loading = false; }
        }

        /// <summary>
        /// Przenosi nadmiarowe stacki (każdy poza pierwszym w przegródce) do pustych przegródek.
        /// Co się nie zmieści, trafia do gracza lub na ziemię; źródło jest zerowane tylko po udanym przeniesieniu.
        /// </summary>
        private static bool MigrateOverflowIntoEmptyCells(MagiaSzafaRules.Cell[] cells) {
            // Keeps the first non-empty stack of each compartment and collects every later one
            // with its source position. The collected stacks fill compartments with TypeCount 0 in
            // order. For example, compartment 0 holds three stacks and compartments 4 and 7 are
            // free: the second stack goes to 4 and the third to 7. Returns true whenever any
            // overflow was found, even if some spills failed.
            if (cells == null) return false;
            var overflow = new List<MagiaSzafaRules.Stack>();
            var srcIdx = new List<int>();
            var srcSlot = new List<int>();
            for (int i = 0; i < cells.Length; i++) {
                // Called before Slots is indexed, so each compartment has a slot array to scan.
                MagiaSzafaRules.EnsureSlots(ref cells[i]);
                int nonEmpty = 0;
                for (int s = 0; s < cells[i].Slots.Length; s++) {
                    if (!string.IsNullOrEmpty(cells[i].Slots[s].Prefab) && cells[i].Slots[s].Count > 0) {
                        nonEmpty++;
                        if (nonEmpty == 1) continue;
                        overflow.Add(cells[i].Slots[s]);
                        srcIdx.Add(i);
                        srcSlot.Add(s);
                    }
                }
            }
            if (overflow.Count == 0) return false;
            var freeCells = new List<int>();
            for (int i = 0; i < cells.Length; i++) if (cells[i].TypeCount == 0) freeCells.Add(i);
            int fi = 0;
            // Overflow stack oi pairs with free compartment fi; the loop stops when either list
            // runs out, and fi is left at the first overflow stack not yet moved.
            for (int oi = 0; oi < overflow.Count && fi < freeCells.Count; oi++, fi++) {
                int dst = freeCells[fi];
                MagiaSzafaRules.EnsureSlots(ref cells[dst]);
                // Each free compartment receives one stack in Slots[0]; its source slot is then
                // cleared.
                cells[dst].Slots[0] = overflow[oi];
                int sc = srcIdx[oi], ss = srcSlot[oi];
                cells[sc].Slots[ss] = new MagiaSzafaRules.Stack { Prefab = null, Count = 0, Payload = null };
            }
            for (int oi = fi; oi < overflow.Count; oi++) {
                var st = overflow[oi];
                if (!SpillStack(st)) {
                    // nieudany spill: źródło zostaje, żeby stack nie zniknął
                    MagiaRunicznaPlugin.Log?.LogWarning("Szafa754 migrate: spill fail " + st.Prefab + " x" + st.Count + " – zostawione w źródle");
                    continue;
                }
                int sc = srcIdx[oi], ss = srcSlot[oi];
                cells[sc].Slots[ss] = new MagiaSzafaRules.Stack { Prefab = null, Count = 0, Payload = null };
            }
            return true;
        }
        /// <summary>
        /// An empty stack counts as success. The whole stack goes to the local player's inventory
        /// when AddItem accepts it. Otherwise it is dropped 0.4 above the wardrobe, or 0.5 above
        /// the player, or at the origin, in chunks of the max stack size. For example, 250 with a
        /// max of 100 drops 100, 100 and 50. Returns false on a failed build or drop.
        /// </summary>
        private static bool SpillStack(MagiaSzafaRules.Stack st) {
            if (st.Empty) return true;
            try {
                var lp = Player.m_localPlayer;
                var data = BuildItemData(st);
                if (data == null) return false;
                if (lp != (UnityEngine.Object)null) {
                    var inv = lp.GetInventory();
                    if (inv != null && inv.AddItem(data)) return true;
                }
                Vector3 pos = (UnityEngine.Object)_piece != (UnityEngine.Object)null ? _piece.transform.position + Vector3.up * 0.4f :
                              (lp != (UnityEngine.Object)null ? lp.transform.position + Vector3.up * 0.5f : Vector3.zero);
                int remaining = MagiaSzafaRules.ClampCount(st.Count);
                int chunk = 1;
                try {
                    // The chunk size comes from the drop prefab's shared data; otherwise it is the
                    // item's own max stack capped at 999. If either throws, the whole remainder
                    // drops at once.
                    var di = data.m_dropPrefab != null ? data.m_dropPrefab.GetComponent<ItemDrop>() : null;
                    if (di != null && di.m_itemData?.m_shared != null) chunk = Math.Max(1, di.m_itemData.m_shared.m_maxStackSize);
                    else if (data.m_shared != null) chunk = Math.Max(1, Math.Min(data.m_shared.m_maxStackSize, 999));
                } catch (Exception ex) { MagiaLog.Site("MagiaSzafaCellBox.Spill#max", ex); chunk = Math.Max(1, remaining); }
                while (remaining > 0) {
                    int drop = remaining > chunk ? chunk : remaining;
                    // Each chunk is a separate clone with its own copy of the custom data
                    // dictionary, so drops do not share one dictionary.
                    var spawn = data.Clone();
                    spawn.m_stack = drop;
                    spawn.m_dropPrefab = data.m_dropPrefab;
                    if (data.m_customData != null) spawn.m_customData = new Dictionary<string, string>(data.m_customData);
                    // A random offset within 0.15 keeps the chunks from spawning at exactly one
                    // point.
                    var drop2 = ItemDrop.DropItem(spawn, drop, pos + UnityEngine.Random.insideUnitSphere * 0.15f, Quaternion.identity);
                    if (drop2 == (UnityEngine.Object)null) return false;
                    remaining -= drop;
                }
                return true;
            } catch (Exception ex) { MagiaLog.Site("MagiaSzafaCellBox.Spill", ex); return false; }
        }
        /// <summary>
        /// Looks the prefab up in ObjectDB first, then in ZNetScene. It returns null for an empty
        /// stack, an unknown prefab, or a prefab without ItemDrop shared data. Otherwise it clones
        /// the prefab's item data, sets the clamped count, applies the wardrobe stack cap and
        /// restores the payload.
        /// </summary>
        internal static ItemDrop.ItemData BuildItemData(MagiaSzafaRules.Stack st) {
            if (st.Empty) return null;
            GameObject pref = null;
            try {
                if ((UnityEngine.Object)ObjectDB.instance != (UnityEngine.Object)null) pref = ObjectDB.instance.GetItemPrefab(st.Prefab);
                if ((UnityEngine.Object)pref == (UnityEngine.Object)null && (UnityEngine.Object)ZNetScene.instance != (UnityEngine.Object)null) pref = ZNetScene.instance.GetPrefab(st.Prefab);
            } catch (Exception ex) { MagiaLog.Site("MagiaSzafaCellBox.Build#prefab", ex); }
            if ((UnityEngine.Object)pref == (UnityEngine.Object)null) return null;
            var di = pref.GetComponent<ItemDrop>();
            if (di?.m_itemData?.m_shared == null) return null;
            var data = di.m_itemData.Clone();
            data.m_dropPrefab = pref;
            data.m_stack = MagiaSzafaRules.ClampCount(st.Count);
            MagiaSzafaStackCap.EnsureWardrobeShared(data);
            ApplyPayload(data, st.Payload);
            return data;
        }
        /// <summary>
        /// If decoding fails, the item keeps the prefab's default quality, durability and other
        /// values. The world level is clamped to fit a byte, so 300 becomes 255. A decoded
        /// dictionary replaces all custom data; a null dictionary leaves it as it is.
        /// </summary>
        private static void ApplyPayload(ItemDrop.ItemData data, string payload) {
            if (data == null) return;
            int quality; float durability; int variant, worldLevel; long crafter; string crafterName; Dictionary<string, string> cd;
            if (!MagiaSzafaItemDataRules.TryDecode(payload, out quality, out durability, out variant, out worldLevel, out crafter, out crafterName, out cd)) return;
            data.m_quality = quality;
            data.m_durability = durability;
            data.m_variant = variant;
            data.m_worldLevel = (byte)Math.Max(0, Math.Min(255, worldLevel));
            data.m_crafterID = crafter;
            data.m_crafterName = crafterName ?? "";
            if (cd != null) {
                if (data.m_customData == null) data.m_customData = new Dictionary<string, string>();
                else data.m_customData.Clear();
                foreach (var kv in cd) data.m_customData[kv.Key] = kv.Value;
            }
        }
        /// <summary>
        /// Encodes the same fields that ApplyPayload restores, so a stack keeps its quality,
        /// durability, variant, world level, crafter and custom data through the wardrobe.
        /// </summary>
        private static string PayloadOf(ItemDrop.ItemData it) {
            if (it == null) return null;
            return MagiaSzafaItemDataRules.Encode(it.m_quality, it.m_durability, it.m_variant, it.m_worldLevel, it.m_crafterID, it.m_crafterName, it.m_customData);
        }
        /// <summary>
        /// The index is row-major by inventory width, with width 0 treated as 1. The stack goes to
        /// (x,y) if possible, otherwise to any free slot. A missing prefab or a failed add records
        /// the index in _unplaced.
        /// </summary>
        private static void PlaceAt(Inventory inv, MagiaSzafaRules.Stack st, int x, int y) {
            if (inv == null || st.Empty) return;
            int idx = y * (inv.GetWidth() > 0 ? inv.GetWidth() : 1) + x;
            var data = BuildItemData(st);
            if (data == null) {
                if (_unplaced == null) _unplaced = new HashSet<int>();
                _unplaced.Add(idx);
                MagiaRunicznaPlugin.Log?.LogWarning("Szafa765: PlaceAt brak prefabu " + st.Prefab + " @" + x + "," + y);
                return;
            }
            // stacki bez payload dostają bieżący poziom świata
            if (!st.HasPayload) try { data.m_worldLevel = (byte)Game.m_worldLevel; } catch (Exception ex) { MagiaLog.Site("MagiaSzafaCellBox.Place#wl", ex); }
            bool ok = inv.AddItem(data, new Vector2i(x, y));
            if (!ok) ok = inv.AddItem(data);
            if (!ok) {
                if (_unplaced == null) _unplaced = new HashSet<int>();
                _unplaced.Add(idx);
                MagiaLog.Throttled("szafa.placeat", "Szafa765: PlaceAt fail " + st.Prefab + " @" + x + "," + y + " okno " + (inv.GetWidth()) + "×" + (inv.GetHeight()), 5f, LogLevel.Warning);
            }
        }
        /// <summary>
        /// Overload for a stack built from a prefab name and count, with no payload.
        /// </summary>
        private static void PlaceAt(Inventory inv, string prefab, int count, int x, int y) {
            PlaceAt(inv, new MagiaSzafaRules.Stack { Prefab = prefab, Count = count }, x, y);
        }

        // Zapis slotów z inwentarza do ZDO przy zamknięciu panelu lub
        // przejęciu okna przez inną szafę. Dla każdego slotu porównywany jest
        // stan okna, snapshot z otwarcia i bieżący stan ZDO; o zapisie,
        // zwrocie do gracza i deficycie decyduje MagiaSzafaMergeRules.
        private static void FlushInvToWardrobe() {
            // Nothing is written while no panel is tracked or while the load is still filling the
            // window.
            if ((UnityEngine.Object)_piece == (UnityEngine.Object)null || _loading) return;
            try {
                // Only the ZDO owner writes; otherwise the compartments and the window are left as
                // they are, and the snapshot is still cleared by finally.
                if (!_piece.ClaimOwnerPublic()) return;
                var ct = _piece.GetComponent<Container>();
                var inv = ct != (UnityEngine.Object)null ? ct.GetInventory() : null;
                var cells = _piece.ReadCellsPublic(); if (cells == null) return;
                int wObj = _piece.Cols, hObj = _piece.Rows;
                int invW, invH; SlotGrid(wObj, hObj, out invW, out invH);
                int n = Math.Min(cells.Length, invW * invH);
                Player lp = null; try { lp = Player.m_localPlayer; } catch (Exception ex) { MagiaLog.Site("MagiaSzafaCellBox.Flush#lp", ex); }
                for (int y = 0; y < invH; y++) {
                    for (int x = 0; x < invW; x++) {
                        // Slots are read row by row, with i = y*invW + x; slots beyond the last
                        // compartment are skipped.
                        int i = y * invW + x; if (i >= n) continue;
                        // Compartments that failed to load are left out of the merge, so their ZDO
                        // contents stay.
                        if (_unplaced != null && _unplaced.Contains(i)) continue;
                        var it = inv != null ? inv.GetItemAt(x, y) : null;
                        MagiaSzafaRules.Stack stMine = default(MagiaSzafaRules.Stack); bool hasMine = false;
                        // The window stack is read only from exactly (x,y), with its prefab name,
                        // clamped count and encoded payload.
                        if (it?.m_dropPrefab != (UnityEngine.Object)null) { if (it.m_stack > 0) { stMine = new MagiaSzafaRules.Stack { Prefab = it.m_dropPrefab.name, Count = MagiaSzafaRules.ClampCount(it.m_stack), Payload = PayloadOf(it) }; hasMine = !stMine.Empty; }; }
                        // stan slotu w snapshocie z otwarcia
                        MagiaSzafaRules.Stack stSnap = default(MagiaSzafaRules.Stack); bool hasSnap = false;
                        if (_snapCells != null && i < _snapCells.Length) {
                            MagiaSzafaRules.EnsureSlots(ref _snapCells[i]);
                            // The snapshot side is the first non-empty slot of the compartment as
                            // it was when the window opened.
                            for (int si = 0; si < _snapCells[i].Slots.Length; si++) { if (!_snapCells[i].Slots[si].Empty) { stSnap = _snapCells[i].Slots[si]; hasSnap = true; break; } }
                        }
                        // aktualny stan slotu w ZDO
                        MagiaSzafaRules.Stack stNow = default(MagiaSzafaRules.Stack); bool hasNow = false;
                        MagiaSzafaRules.EnsureSlots(ref cells[i]);
                        // The current side is read from the ZDO now, so changes made by others
                        // since opening take part in the merge.
                        for (int nIs = 0; nIs < cells[i].Slots.Length; nIs++) { if (!cells[i].Slots[nIs].Empty) { stNow = cells[i].Slots[nIs]; hasNow = true; break; } }
                        // A slot counts as changed when the window differs from the snapshot, and
                        // also when it is now empty while the snapshot held a stack.
                        bool changedSnapshot = !MagiaSzafaMergeRules.StackLooksEqual(stMine, hasMine, stSnap, hasSnap); if (stMine.Empty && hasSnap) changedSnapshot = true;
                        MagiaSzafaRules.Stack stToWrite = default(MagiaSzafaRules.Stack); int toReturn = 0, writeDeficit = 0;
                        // KeepTheirs leaves the ZDO compartment untouched, so a slot the player
                        // did not change never overwrites newer data.
                        var decision = MagiaSzafaMergeRules.Decide(stSnap, hasSnap, stMine, hasMine, stNow, hasNow, changedSnapshot, out stToWrite, out toReturn, out writeDeficit);
                        if (decision == MagiaSzafaMergeRules.Decision.KeepTheirs) continue;
                        string nm = cells[i].CustomName; string asg = cells[i].AssignedPrefab;
                        // Przypisanie prefabu przegródki brane ze snapshotu, gdy go brak,
                        // żeby opróżniona przegródka zachowała przypisanie.
                        if (string.IsNullOrEmpty(asg) && hasSnap && !string.IsNullOrEmpty(stSnap.Prefab)) asg = stSnap.Prefab;
                        // On a conflict, the window stack goes back to the player and the
                        // compartment is not changed.
                        if (decision == MagiaSzafaMergeRules.Decision.ConflictReturnMine) {
                            if (hasMine) ReturnStackToPlayer(lp, stMine);
                            continue;
                        }
                        // The compartment is emptied but keeps its name and assignment; then the
                        // stack to write goes into Slots[0], and its prefab becomes the assignment
                        // if there is none.
                        cells[i] = MagiaSzafaRules.ClearContentsKeepAssignment(cells[i]); cells[i].CustomName = nm; if (!string.IsNullOrEmpty(asg)) cells[i].AssignedPrefab = asg;
                        if (!stToWrite.Empty) { MagiaSzafaRules.EnsureSlots(ref cells[i]); cells[i].Slots[0] = stToWrite; if (string.IsNullOrEmpty(cells[i].AssignedPrefab)) cells[i].AssignedPrefab = stToWrite.Prefab; }
                        // The part Decide does not write is given back with the window stack's
                        // prefab and payload.
                        if (toReturn > 0 && hasMine) { var st = new MagiaSzafaRules.Stack { Prefab = stMine.Prefab, Count = MagiaSzafaRules.ClampCount(toReturn), Payload = stMine.Payload }; ReturnStackToPlayer(lp, st); }
                        // A deficit is only logged; no items are taken from the player to make it
                        // up.
                        if (writeDeficit > 0) MagiaRunicznaPlugin.Log?.LogWarning("Szafa765: flush deficit " + writeDeficit.ToString() + " " + (stNow.Prefab ?? stMine.Prefab) + " — brak w plecaku do wyrównania");
                    }
                }
                // All compartments are written once after the loop. The window is then emptied,
                // and cached book counts are invalidated.
                _piece.WriteCellsPublic(cells);
                try { inv?.RemoveAll(); } catch (Exception ex) { MagiaLog.Site("MagiaSzafaCellBox.Flush#remove", ex); }
                try { MagiaBookInventory.InvalidateCounts(); } catch (Exception ex) { MagiaLog.Site("MagiaSzafaCellBox.Flush#book", ex); }
            } catch (Exception ex) { MagiaLog.Site("MagiaSzafaCellBox.Flush", ex); } finally { _snapCells = null; }
        }
        /// <summary>
        /// Goes through SpillStack, so the stack goes to the player's inventory first and to the
        /// ground otherwise; a failure is only logged.
        /// </summary>
        private static void ReturnStackToPlayer(Player lp, MagiaSzafaRules.Stack st) {
            if (st.Empty) return;
            try { if (!SpillStack(st)) MagiaRunicznaPlugin.Log?.LogWarning("Szafa765: ReturnStack spill fail " + st.Prefab + " x" + st.Count); }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaCellBox.ReturnStack", ex); }
        }
        // test zgodności modelu przegródek i slotów
        internal static bool SelfTest(out string detail) {
            // Delegates to the compartment-and-slot check in MagiaSzafaRules and returns its
            // result and detail text.
            return MagiaSzafaRules.SelfTestCompartmentSlots(out detail);
        }
    }
}
