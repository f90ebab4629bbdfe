/*
 * Gives a ward carrying a particular rune a shared three-slot chest that players can open and
 * edit. A secondary-attack press near the ward opens one static 3×1 Container, filled from the
 * slot data stored on the vault host's ZDO. When the GUI closes, the items left in the UI are
 * compared with the snapshot taken at open, and the changes are turned into a batch of ops. If the
 * local peer owns the chest ZDO, it applies the batch directly. Otherwise the batch goes through
 * MR_GeboOps, and the owner applies it atomically under a revision check, bumps the rev, appends
 * to the journal and acks. A rejected or failed batch is reverted into the player's backpack. The
 * UI inventory, container and open marker are static, so every gate shares them, while
 * pending-batch state lives on the chest host's gate.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Runa Geba – współdzielona skrzynia uczestników, szukana po twórcy (MagiaWardGeboChest.FindVaultHost).
    /// Zapis tylko MR_GeboOps na ZDO skrzyni (single-writer); clienci nie inkrementują revu sami.
    /// </summary>
    internal sealed class MagiaWardGeboGate : MonoBehaviour
    {
        /// <summary>
        /// Sibling gun component: its GunRune decides whether this gate reacts to input at all, and
        /// its Creator selects which vault host holds the shared slots.
        /// </summary>
        MagiaWardGun _gun;
        ZNetView _nv;
        /// <summary>
        /// Time.time before which another open attempt is ignored; each accepted press moves it 0.4
        /// s ahead.
        /// </summary>
        float _uiAt;
        // pending „Nie” – dopóki serwer nie odeśle rozstrzygnięcia, zwrot z UI jest odroczony
        readonly List<long> _pendingReq = new List<long>();
        /// <summary>
        /// Shared by every gate: the one UI inventory and container, plus the gate whose snapshot
        /// is currently shown.
        /// </summary>
        static Inventory s_inv;
        static MagiaWardGeboGate s_open;
        static Container s_box;
        int _openRev;                      // rev skrzyni z chwili otwarcia = lokalny wzorzec do diffa
        /// <summary>
        /// Normalised copy of the three vault slots read at open; it stays null until the first
        /// open, in which case the flush diffs against an array of default Slot values.
        /// </summary>
        MagiaGeboOpJournalRules.Slot[] _openSlots;
        long _reqSeq;                      // lokalny monotoniczny licznik reqId
        int _pendingUiStacks;              // łączny stack przedmiotów z ostatnio wysłanej paczki
        List<MagiaGeboOpJournalRules.Op> _pendingOps;   // ostatnio wysłana paczka – do ewentualnego cofnięcia po Nie
        int _pendingExpected;              // oczekiwana suma dla ostatniej paczki

        /// <summary>
        /// Registers the four chest RPCs, but only if the ZNetView is already valid here; a view
        /// that becomes valid later gets no handlers from this method.
        /// </summary>
        void Awake()
        {
            _gun = GetComponent<MagiaWardGun>();
            _nv = GetComponent<ZNetView>();
            try
            {
                if (_nv != null && _nv.IsValid())
                {
                    _nv.Register<ZPackage>("MR_GeboOps", RPC_Ops);
                    _nv.Register<long, int>("MR_GeboOpsAck", RPC_OpsAck);
                    _nv.Register<long>("MR_GeboOpQuery", RPC_OpQuery);
                    _nv.Register<long, int>("MR_GeboOpQueryAck", RPC_OpQueryAck);
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.AwakeRpc", ex); }
        }

        void Update()
        {
            try
            {
                // Only a gun with rune id 21 drives this gate; any other rune leaves Update idle.
                if (_gun == null || _gun.GunRune != 21)
                    return;
                Player lp = Player.m_localPlayer;
                if (lp == null)
                    return;
                // The value 36 is a squared distance, so the player must stand within 6 units of
                // the ward.
                if ((lp.transform.position - transform.position).sqrMagnitude > 36f)
                    return;
                bool atk = false;
                try
                {
                    atk = ZInput.GetButtonDown("SecondaryAttack") || ZInput.GetButtonDown("JoySecondaryAttack");
                }
                catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.Atk", ex); }
                // Needs a fresh button press and an expired cooldown, so holding the button or
                // double-tapping inside 0.4 s opens the chest only once.
                if (!atk || Time.time < _uiAt)
                    return;
                // Ignored while any inventory GUI is up, which also stops the open chest from
                // reopening on itself.
                if (InventoryGui.IsVisible())
                    return;
                _uiAt = Time.time + 0.4f;
                TryOpen(lp);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.Update", ex); }
        }

        /// <summary>
        /// Checks access, resolves which gun hosts the vault for this ward's creator, and opens the
        /// UI on that host's ZDO.
        /// </summary>
        void TryOpen(Player lp)
        {
            long pid = lp.GetPlayerID();
            long h = _gun.Creator;
            PrivateArea pa = GetComponent<PrivateArea>();
            // A ward with no PrivateArea component refuses everyone, its creator included;
            // otherwise the creator always passes and others need IsPermitted.
            if (pa == null || (h != pid && !IsPermitted(pa, pid)))
            {
                lp.Message(MessageHud.MessageType.Center,
                    MagiaLang.Tr("Gebo: brak uprawnienia"), 0, null);
                return;
            }
            // Every ward of one creator shares a single vault: FindVaultHost picks its host,
            // falling back to this gun when it finds none.
            MagiaWardGun chestHost = MagiaWardGeboChest.FindVaultHost(h) ?? _gun;
            if (chestHost == null)
                return;
            ZNetView nv = chestHost.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid())
                return;
            OpenLocal(chestHost, nv.GetZDO());
        }

        /// <summary>
        /// Calls PrivateArea.IsPermitted through reflection; a missing method or any exception
        /// counts as not permitted.
        /// </summary>
        static bool IsPermitted(PrivateArea a, long pid)
        {
            try
            {
                MethodInfo mi = AccessTools.Method(typeof(PrivateArea), "IsPermitted", null, null);
                if (mi != null)
                    return (bool)mi.Invoke(a, new object[] { pid });
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.Perm", ex); }
            return false;
        }

        /// <summary>
        /// Snapshots the vault (rev and normalised slots) and copies its items into the shared UI
        /// inventory before showing it.
        /// </summary>
        void OpenLocal(MagiaWardGun host, ZDO z)
        {
            EnsureBox();
            string[] pref; int[] count, qual, variant; string[] pay;
            MagiaWardGeboChest.ReadSlots(z, out pref, out count, out qual, out variant, out pay);
            // This rev goes out with the batch at flush time, so the owner can tell whether the
            // vault changed after this snapshot.
            _openRev = z != null ? z.GetInt(MagiaWardGeboChest.KRev, 0) : 0;
            _openSlots = new MagiaGeboOpJournalRules.Slot[3];
            // A slot counts as empty when its prefab name is blank or its count is zero or
            // negative; quality is raised to at least 1 and variant to at least 0. The owner
            // applies the same rules, so both sides diff like-for-like data.
            for (int k = 0; k < 3; k++)
                _openSlots[k] = string.IsNullOrEmpty(pref[k]) || count[k] <= 0
                    ? MagiaGeboOpJournalRules.Slot.Empty
                    : new MagiaGeboOpJournalRules.Slot
                    {
                        Prefab = pref[k],
                        Count = count[k],
                        Quality = Math.Max(1, qual[k]),
                        Variant = Math.Max(0, variant[k]),
                        Payload = pay[k] ?? ""
                    };
            // Whatever the shared UI inventory still holds is removed before refilling it.
            s_inv.RemoveAll();
            for (int k = 0; k < 3; k++)
            {
                if (string.IsNullOrEmpty(pref[k]) || count[k] <= 0)
                    continue;
                // Looks the name up as an item prefab first, then as a scene prefab; a slot that
                // resolves to nothing, or to a prefab without an ItemDrop, is not shown.
                GameObject prefab = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(pref[k])
                    : null;
                if (prefab == null && ZNetScene.instance != null)
                    prefab = ZNetScene.instance.GetPrefab(pref[k]);
                if (prefab == null)
                    continue;
                ItemDrop id = prefab.GetComponent<ItemDrop>();
                if (id == null)
                    continue;
                // Clones the template item data, so setting the stack and payload does not touch
                // the prefab's own ItemData.
                ItemDrop.ItemData it = id.m_itemData.Clone();
                it.m_stack = count[k];
                MagiaWardGeboChest.ApplyPayload(it, pay[k], qual[k], variant[k]);
                s_inv.AddItem(it);
            }
            // s_open must be set before Show; LateUpdate uses it to detect when this gate's GUI
            // closes.
            s_open = this;
            s_box.m_name = MagiaLang.Tr("Gebo – wspólna skrzynia");
            InventoryGui.instance.Show(s_box, 1);
        }

        /// <summary>
        /// Builds the shared container once and keeps it across scene loads; later calls return at
        /// once.
        /// </summary>
        static void EnsureBox()
        {
            if (s_box != null && s_inv != null)
                return;
            GameObject bxGo = new GameObject("MR_GeboVaultUI");
            UnityEngine.Object.DontDestroyOnLoad(bxGo);
            s_box = bxGo.AddComponent<Container>();
            s_box.m_width = 3;
            s_box.m_height = 1;
            s_box.m_name = "Gebo";
            // A 3×1 grid matches the three vault slots.
            s_inv = new Inventory("Gebo", null, 3, 1);
            // The container's private inventory field is swapped for s_inv via reflection; if the
            // field is missing, only a single warning is logged and the UI shows no items.
            FieldInfo fi = AccessTools.Field(typeof(Container), "m_inventory");
            if (fi != null)
                fi.SetValue(s_box, s_inv);
            else
                MagiaLog.Once(MagiaRunicznaPlugin.Log, "gebo.inv",
                    "Gebo: brak Container.m_inventory", LogLevel.Warning);
        }

        /// <summary>
        /// If this gate's chest UI is open when the component is disabled, the current UI contents
        /// are flushed to the vault first.
        /// </summary>
        void OnDisable()
        {
            if (s_open != this)
                return;
            FlushOpenToVault();
        }

        /// <summary>
        /// Same flush on destroy, so removing the ward while the chest is open still commits or
        /// reverts the player's changes.
        /// </summary>
        void OnDestroy()
        {
            if (s_open != this)
                return;
            FlushOpenToVault();
        }

        /// <summary>
        /// Runs on the first LateUpdate after the GUI hides while this gate owns the UI, and
        /// commits the edits.
        /// </summary>
        void LateUpdate()
        {
            if (s_open != this)
                return;
            if (InventoryGui.IsVisible())
                return;
            FlushOpenToVault();
        }

        /// <summary>
        /// Owner skrzyni stosuje paczkę operacji na ZDO skrzyni atomowo, z kontrolą revu.
        /// pkg: Int rev, Int n, n×{Long req, Int kind (znak), Int slot, String prefab, Int count, Int quality, Int variant, String payload}
        /// ack: Long req (pierwszy z paczki), Int accepted (0 gdy paczka odrzucona)
        /// </summary>
        void RPC_Ops(long uid, ZPackage pkg)
        {
            try
            {
                // Only the ZDO owner applies batches; on other peers the RPC is ignored and no ack
                // is sent.
                if (_nv == null || !_nv.IsOwner() || pkg == null)
                    return;
                ZDO z = _nv.GetZDO();
                if (z == null)
                    return;
                int expRev = pkg.ReadInt();
                int cur = z.GetInt(MagiaWardGeboChest.KRev, 0);
                long reqOut = 0;
                int accepted = 0;
                // A failed rev check is nacked before any op is read, with request id 0 and
                // accepted 0.
                if (!MagiaGeboOpJournalRules.RevAllows(expRev, cur))
                {
                    try { if (uid != 0L) _nv.InvokeRPC(uid, "MR_GeboOpsAck", reqOut, 0); } catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.OpsNack", ex); }
                    return;
                }
                string[] pref; int[] cnt, quality, variant; string[] pay;
                MagiaWardGeboChest.ReadSlots(z, out pref, out cnt, out quality, out variant, out pay);
                MagiaGeboOpJournalRules.Slot[] slots = new MagiaGeboOpJournalRules.Slot[3];
                for (int i = 0; i < 3; i++)
                    slots[i] = string.IsNullOrEmpty(pref[i]) || cnt[i] <= 0
                        ? MagiaGeboOpJournalRules.Slot.Empty
                        : new MagiaGeboOpJournalRules.Slot
                        {
                            Prefab = pref[i],
                            Count = cnt[i],
                            Quality = Math.Max(1, quality[i]),
                            Variant = Math.Max(0, variant[i]),
                            Payload = pay[i] ?? ""
                        };
                string opsCsv = z.GetString(MagiaWardGeboChest.KOps, "");
                int n = pkg.ReadInt();
                // An op count outside 0..12 is treated as 0, which reads no ops and ends in a
                // rejection with accepted 0.
                if (n < 0 || n > 12)
                    n = 0;
                List<MagiaGeboOpJournalRules.Op> opsIn = new List<MagiaGeboOpJournalRules.Op>(n);
                for (int k = 0; k < n; k++)
                {
                    MagiaGeboOpJournalRules.Op o = new MagiaGeboOpJournalRules.Op
                    {
                        ReqId = pkg.ReadLong(),
                        Kind = (char)pkg.ReadInt(),
                        Slot = pkg.ReadInt(),
                        Prefab = pkg.ReadString() ?? "",
                        Count = pkg.ReadInt(),
                        Quality = pkg.ReadInt(),
                        Variant = pkg.ReadInt(),
                        Payload = pkg.ReadString() ?? ""
                    };
                    // The ack echoes the first op's request id.
                    if (reqOut == 0L) reqOut = o.ReqId;
                    opsIn.Add(o);
                }
                // ApplyBatchAtomic edits the slot copy and journal in memory. Only on success are
                // all three slots, the journal and the rev written, e.g. rev 4 becomes 5, so a
                // later batch built on rev 4 faces the rev check again.
                if (opsIn.Count > 0
                    && MagiaGeboOpJournalRules.ApplyBatchAtomic(slots, opsIn, ref opsCsv, out accepted))
                {
                    for (int i = 0; i < 3; i++)
                        MagiaWardGeboChest.WriteSlot(z, i,
                            slots[i].Prefab, slots[i].Count,
                            Math.Max(1, slots[i].Quality),
                            Math.Max(0, slots[i].Variant),
                            slots[i].Payload);
                                        z.Set(MagiaWardGeboChest.KOps, opsCsv ?? "");
                    z.Set(MagiaWardGeboChest.KRev, cur + 1);
                }
                else
                    accepted = 0;
                // The ack goes only to the sender; a uid of 0 gets no reply.
                try { if (uid != 0L) _nv.InvokeRPC(uid, "MR_GeboOpsAck", reqOut, accepted); } catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.OpsAck", ex); }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.RPC_Ops", ex); }
        }

        /// <summary>
        /// Client side of the batch reply: it compares the accepted sum with the expected sum of
        /// the pending batch and reverts the player's changes on a mismatch.
        /// </summary>
        void RPC_OpsAck(long uid, long firstReq, int acceptedSum)
        {
            try
            {
                if (_pendingReq.Count == 0)
                    return;
                // Only acceptedSum and _pendingExpected decide the outcome; the request id in the
                // reply is not compared here.
                if (!MagiaGeboOpJournalRules.AckMeansDone(acceptedSum, _pendingExpected))
                {
                    MagiaLog.Throttled("gebo.ops.nack",
                        "Gebo818: paczka odrzucona (" + acceptedSum + "/" + _pendingExpected + ") – cofam zmiany gracza",
                        3f, LogLevel.Warning);
                    // The revert clears the UI only when no chest is open, so a late ack does not
                    // wipe a chest the player has already reopened.
                    RevertOpsForPlayer(_pendingOps, s_open == null);
                }
                // Pending state is reset on success and on failure alike, so each batch is settled
                // at most once by this ack.
                _pendingReq.Clear();
                _pendingOps = null;
                _pendingExpected = 0;
                _pendingUiStacks = 0;
                try
                {
                    if (s_inv != null && s_open == null)
                        s_inv.RemoveAll();
                }
                catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.ClearInv", ex); }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.RPC_OpsAck", ex); }
        }

        /// <summary>Owner odpowiada wynikiem reqa zapisanym w dzienniku skrzyni (-1 gdy reqa w dzienniku nie ma).</summary>
        void RPC_OpQuery(long uid, long reqId)
        {
            try
            {
                // Answers from the journal on the owner's ZDO; -1 means the request id is not
                // recorded there.
                if (_nv == null || !_nv.IsOwner())
                    return;
                ZDO z = _nv.GetZDO();
                string opsCsv = z != null ? z.GetString(MagiaWardGeboChest.KOps, "") : "";
                int accepted = -1;
                int v;
                if (MagiaGeboOpJournalRules.TryGet(opsCsv, reqId, out v))
                    accepted = v;
                try { if (uid != 0L) _nv.InvokeRPC(uid, "MR_GeboOpQueryAck", reqId, accepted); } catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.OpQueryAck", ex); }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.RPC_OpQuery", ex); }
        }

        /// <summary>Odpowiedź na OpQuery: accepted > 0 zdejmuje req z pending, a gdy pending pusty – czyści UI skrzyni;
        /// accepted == 0 cofa pending klienta; accepted &lt; 0 nic nie zmienia.</summary>
        void RPC_OpQueryAck(long uid, long reqId, int accepted)
        {
            try
            {
                // Replies for request ids that are not pending are ignored, as are "unknown"
                // replies (-1), which leave the batch waiting.
                if (!_pendingReq.Contains(reqId))
                    return;
                if (accepted < 0)
                    return;
                if (accepted == 0)
                {
                    // An explicit zero rejects the whole pending batch, not just the queried op,
                    // so every op in it is reverted.
                    RevertOpsForPlayer(_pendingOps, s_open == null);
                    _pendingReq.Clear();
                    _pendingOps = null;
                }
                else
                {
                    // A positive result settles only this request id; the UI inventory is cleared
                    // once the last pending id is gone and no chest is open.
                    _pendingReq.Remove(reqId);
                    if (_pendingReq.Count == 0)
                    {
                        _pendingUiStacks = 0;
                        try { if (s_inv != null && s_open == null) s_inv.RemoveAll(); }
                        catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.ClearInv", ex); }
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.RPC_OpQueryAck", ex); }
        }

        /// <summary>Cofa u gracza zmiany z paczki ops (lub null): dodatnie saldo prefabu wraca do plecaka
        /// (albo na ziemię), ujemne jest z plecaka zdejmowane. Payload/jakość/wariant z ostatniej operacji 'P' danego prefabu.
        /// clearUi = false (spóźniony ack przy ponownie otwartej skrzyni) zostawia otwarte UI w spokoju.</summary>
        void RevertOpsForPlayer(List<MagiaGeboOpJournalRules.Op> ops, bool clearUi = true)
        {
            try
            {
                Player lp = Player.m_localPlayer;
                Inventory inv = lp != null ? lp.GetInventory() : null;
                // The ops are netted per prefab: a positive balance is given back to the player
                // and a negative one is taken from the backpack.
                Dictionary<string, int> net = MagiaGeboRevertRules818F.NetByPrefab(ops);
                Dictionary<string, MagiaGeboOpJournalRules.Op> refera =
                    new Dictionary<string, MagiaGeboOpJournalRules.Op>(StringComparer.Ordinal);
                // For each prefab, the last 'P' op wins as the source of payload, quality and
                // variant; a prefab with no 'P' op uses a default Op.
                if (ops != null)
                    foreach (MagiaGeboOpJournalRules.Op o in ops)
                        if (o.Kind == 'P' && !string.IsNullOrEmpty(o.Prefab))
                            refera[o.Prefab] = o;
                foreach (KeyValuePair<string, int> kv in net)
                {
                    if (kv.Value == 0) continue;
                    GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(kv.Key) : null;
                    ItemDrop id = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (id == null)
                    {
                        MagiaLog.Throttled("gebo.revert.prefab", "Gebo818: brak prefabu " + kv.Key,
                            5f, LogLevel.Warning);
                        continue;
                    }
                    if (kv.Value > 0)
                    {
                        MagiaGeboOpJournalRules.Op refOp;
                        refera.TryGetValue(kv.Key, out refOp);
                        int left = kv.Value;
                        // Returned items are split into max-size stacks, e.g. a balance of 120
                        // with a max stack of 50 gives stacks of 50, 50 and 20.
                        int maxStack = Math.Max(1, id.m_itemData.m_shared.m_maxStackSize);
                        while (left > 0)
                        {
                            int ns = Math.Min(left, Math.Max(maxStack, 1));
                            ItemDrop.ItemData it = id.m_itemData.Clone();
                            it.m_dropPrefab = prefab;
                            it.m_stack = ns;
                            MagiaWardGeboChest.ApplyPayload(it, refOp.Payload, refOp.Quality, refOp.Variant);
                            bool added = false;
                            // An item goes into the backpack only if CanAddItem accepts it;
                            // otherwise it is dropped just in front of the player, or above the
                            // ward when there is no local player.
                            try { added = inv != null && inv.CanAddItem(it, ns) && inv.AddItem(it); }
                            catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.Revert#add", ex); }
                            if (!added)
                            {
                                Vector3 pos = lp != null
                                    ? lp.transform.position + lp.transform.forward * 0.4f + Vector3.up * 0.2f
                                    : transform.position + Vector3.up * 0.5f;
                                try { ItemDrop.DropItem(it, ns, pos, Quaternion.identity); }
                                catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.Revert#drop", ex); }
                            }
                            left -= ns;
                        }
                    }
                    else if (inv != null)
                    {
                        // Removes at most what the backpack holds (counted by shared name), then
                        // logs any shortfall, e.g. a balance of -5 with 3 in the backpack removes
                        // 3 and warns about 2.
                        int n = -kv.Value;
                        string sn = id.m_itemData.m_shared.m_name;
                        int before = inv.CountItems(sn, -1, true);
                        try { inv.RemoveItem(sn, Math.Min(n, before), -1, true); }
                        catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.Revert#rm", ex); }
                        int took = before - inv.CountItems(sn, -1, true);
                        if (took < n)
                            MagiaRunicznaPlugin.Log?.LogWarning("Gebo818: cofnięcie wyjęcia – brak "
                                + (n - took) + "× " + kv.Key + " w plecaku");
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.RevertOps", ex); }
            // Runs outside the try block above, so the UI is still cleared, when clearUi is true,
            // even if the revert itself threw.
            try { if (s_inv != null && clearUi) s_inv.RemoveAll(); }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.ClearInv", ex); }
            _pendingUiStacks = 0;
        }

        /// <summary>
        /// Moves every item in the UI inventory back into the player's backpack, dropping it on the
        /// ground when it does not fit.
        /// </summary>
        void ReturnOpenInvToPlayer()
        {
            try
            {
                if (s_inv == null)
                    return;
                Player lp = Player.m_localPlayer;
                // Works on a copy, because items are removed from s_inv inside the loop.
                List<ItemDrop.ItemData> all = new List<ItemDrop.ItemData>(s_inv.GetAllItems());
                foreach (ItemDrop.ItemData it in all)
                {
                    if (it == null)
                        continue;
                    int n = Math.Max(1, it.m_stack);
                    bool ok = false;
                    try
                    {
                        if (lp != null)
                        {
                            ItemDrop.ItemData c = it.Clone();
                            c.m_stack = n;
                            Inventory inv = lp.GetInventory();
                            if (inv != null && inv.AddItem(c))
                                ok = true;
                        }
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.ReturnOpen#add", ex); }
                    if (!ok)
                    {
                        try
                        {
                            ItemDrop.ItemData drop = it.Clone();
                            drop.m_stack = n;
                            Vector3 pos = transform.position + Vector3.up * 0.5f;
                            if (lp != null)
                                pos = lp.transform.position + lp.transform.forward * 0.4f + Vector3.up * 0.2f;
                            ItemDrop.DropItem(drop, n, pos, Quaternion.identity);
                        }
                        catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.ReturnOpen#drop", ex); }
                    }
                    // The item is removed from the UI whether it went to the backpack or to the
                    // ground.
                    try { s_inv.RemoveItem(it, n); }
                    catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.ReturnOpen#rm", ex); }
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.ReturnOpenInv", ex); }
        }

        /// <summary>
        /// Runs when the GUI closes: it turns the UI contents into a batch and either applies it
        /// locally (as the ZDO owner) or sends it to the owner. The finally block clears s_open on
        /// every path, including the early returns.
        /// </summary>
        void FlushOpenToVault()
        {
            try
            {
                // When this gate is not the open one, or its state is missing, the method only
                // releases s_open and sends nothing.
                if (s_open != this || s_inv == null || _gun == null)
                {
                    s_open = null;
                    return;
                }
                // Resolves the host the same way TryOpen did, so the diff is applied to the ZDO
                // that was snapshotted.
                MagiaWardGun chestHost = MagiaWardGeboChest.FindVaultHost(_gun.Creator) ?? _gun;
                ZNetView nv = chestHost != null ? chestHost.GetComponent<ZNetView>() : null;
                if (nv == null || !nv.IsValid())
                {
                    s_open = null;
                    return;
                }
                // Ack przychodzi na bramę hosta skrzyni – tam trzymamy pending.
                MagiaWardGeboGate pg = chestHost.GetComponent<MagiaWardGeboGate>();
                if (pg == null) pg = this;
                // Skan skrzyni na momencie zamkniecia UI (autorytatywna kopia gracza).
                MagiaGeboOpJournalRules.Slot[] newSlots = new MagiaGeboOpJournalRules.Slot[3];
                for (int i = 0; i < 3; i++) newSlots[i] = MagiaGeboOpJournalRules.Slot.Empty;
                // Items fill newSlots in inventory-list order, so slot indices follow this order
                // and not grid position. Items without a drop prefab are skipped, and a null entry
                // ends the scan.
                List<ItemDrop.ItemData> all = s_inv.GetAllItems();
                int cnt = 0;
                int totalStack = 0;
                if (all != null)
                    foreach (ItemDrop.ItemData it in all)
                    {
                        if (it == null || cnt >= 3) break;
                        if (it.m_dropPrefab == null) continue;
                        newSlots[cnt] = new MagiaGeboOpJournalRules.Slot
                        {
                            Prefab = Utils.GetPrefabName(it.m_dropPrefab),
                            Count = it.m_stack,
                            Quality = Math.Max(1, it.m_quality),
                            Variant = Math.Max(0, it.m_variant),
                            Payload = MagiaWardGeboChest.EncodeItem(it)
                        };
                        totalStack += Math.Max(1, it.m_stack);
                        cnt++;
                    }
                // Stan skrzyni z chwili otwarcia – baza do diffa.
                MagiaGeboOpJournalRules.Slot[] baseline = _openSlots ?? new MagiaGeboOpJournalRules.Slot[3];
                // Seeded once per gate from the tick count, masked to non-negative, times 1000,
                // plus a random 1..998; e.g. a tick count of 5000 gives a seed from 5,000,001 to
                // 5,000,998.
                if (_reqSeq == 0L)
                    _reqSeq = ((Environment.TickCount & 0x7fffffff) * 1000L) + UnityEngine.Random.Range(1, 999);
                List<MagiaGeboOpJournalRules.Op> ops = MagiaGeboOpJournalRules.Diff(baseline, newSlots, _reqSeq);
                // The last op's request id becomes the seed for the next diff.
                if (ops.Count > 0)
                    _reqSeq = ops[ops.Count - 1].ReqId;
                if (nv.IsOwner())
                {
                    // Owner skrzyni stosuje paczkę bezpośrednio na ZDO, z tą samą kontrolą revu co RPC_Ops.
                    ZDO z = nv.GetZDO();
                    int cur = z.GetInt(MagiaWardGeboChest.KRev, 0);
                    // The rev check runs against the rev seen at open; a failure returns
                    // everything to the player and clears the UI, and the ZDO stays untouched.
                    if (!MagiaGeboOpJournalRules.RevAllows(_openRev, cur))
                    {
                        MagiaLog.Throttled("gebo.rev.local",
                            "Gebo818: local flush rejected rev – cofam zmiany gracza",
                            3f, LogLevel.Warning);
                        RevertOpsForPlayer(ops);
                        return;
                    }
                    // Jedna atomowa epoka na paczki z UI
                    string[] sn; int[] ck; int[] qa; int[] va; string[] py;
                    MagiaWardGeboChest.ReadSlots(z, out sn, out ck, out qa, out va, out py);
                    MagiaGeboOpJournalRules.Slot[] slots = new MagiaGeboOpJournalRules.Slot[3];
                    for (int i = 0; i < 3; i++)
                        slots[i] = string.IsNullOrEmpty(sn[i]) || ck[i] <= 0
                            ? MagiaGeboOpJournalRules.Slot.Empty
                            : new MagiaGeboOpJournalRules.Slot
                            {
                                Prefab = sn[i], Count = ck[i], Quality = Math.Max(1, qa[i]),
                                Variant = Math.Max(0, va[i]), Payload = py[i] ?? ""
                            };
                    string opsCsv = z.GetString(MagiaWardGeboChest.KOps, "");
                    // An empty diff writes nothing and leaves the rev as it is.
                    if (ops.Count > 0)
                    {
                        int acceptedBatch;
                        if (MagiaGeboOpJournalRules.ApplyBatchAtomic(slots, ops, ref opsCsv, out acceptedBatch))
                        {
                            for (int i = 0; i < 3; i++)
                                MagiaWardGeboChest.WriteSlot(z, i,
                                    slots[i].Prefab, slots[i].Count,
                                    Math.Max(1, slots[i].Quality),
                                    Math.Max(0, slots[i].Variant),
                                    slots[i].Payload);
                        z.Set(MagiaWardGeboChest.KOps, opsCsv ?? "");
                            z.Set(MagiaWardGeboChest.KRev, cur + 1);
                        }
                        else
                        {
                            // Paczka nie mieści się – zmiany gracza wracają do ekwipunku
                            MagiaLog.Throttled("gebo.batch.local",
                                "Gebo818: paczka nie mieści się w skrytce – cofam zmiany gracza",
                                3f, LogLevel.Warning);
                            RevertOpsForPlayer(ops);
                            return;
                        }
                    }
                    // After a local commit, the UI copy is dropped, because the ZDO now holds the
                    // items.
                    try { if (s_inv != null) s_inv.RemoveAll(); } catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.ClearInv", ex); }
                    return;
                }
                // A non-owner with no changes sends nothing and just clears the UI.
                if (ops.Count == 0)
                {
                    // Bez delta – zamknij snap, nic do wysłania.
                    try { if (s_inv != null) s_inv.RemoveAll(); } catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.ClearInv", ex); }
                    return;
                }
                // The write order must match the read order in RPC_Ops exactly: rev, count, then
                // eight fields per op.
                ZPackage op = new ZPackage();
                op.Write(_openRev);
                op.Write(ops.Count);
                // Pending state is stored on the host's gate, because the owner's ack is invoked
                // on the host's ZNetView and lands in that gate's handler.
                pg._pendingReq.Clear();
                for (int i = 0; i < ops.Count; i++)
                {
                    MagiaGeboOpJournalRules.Op o = ops[i];
                    pg._pendingReq.Add(o.ReqId);
                    op.Write(o.ReqId);
                    op.Write((int)o.Kind);
                    op.Write(o.Slot);
                    op.Write(o.Prefab ?? "");
                    op.Write(o.Count);
                    // Quality and variant are clamped as on the owner, so the batch carries the
                    // same values that ApplyBatchAtomic sees.
                    op.Write(Math.Max(1, o.Quality));
                    op.Write(Math.Max(0, o.Variant));
                    op.Write(o.Payload ?? "");
                }
                pg._pendingUiStacks = totalStack;
                pg._pendingOps = ops;
                // The ack handler compares the owner's accepted sum with this value to decide
                // between success and revert.
                pg._pendingExpected = MagiaGeboOpJournalRules.ExpectedSum(ops);
                try
                {
                    // Called without a target peer, so the package goes to the chest ZDO's owner.
                    nv.InvokeRPC("MR_GeboOps", op);
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("MagiaWardGeboGate.FlushOpsRpc", ex);
                    // RPC odpadł – cofamy do plecaka to, co do skrzyni nie dotarło.
                    RevertOpsForPlayer(ops);
                    pg._pendingReq.Clear();
                    pg._pendingOps = null;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGeboGate.Flush", ex); }
            finally { s_open = null; }
        }
    }
}
