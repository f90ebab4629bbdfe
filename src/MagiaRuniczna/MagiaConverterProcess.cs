/*
 * Runs an item-to-essence converter station over the network. Clients pull a lever or ask to take
 * output and send RPCs. The owner of the station's ZDO decides, times and carries out the work,
 * and all shared state lives in ZDO keys. A start goes from Request to OnStart on the owner, which
 * writes the start time, a delay and state 1 and arms the piece; Tick later runs Execute, which
 * consumes accepted container items as points and deposits essence into two output slots. Taking
 * output goes through RequestTake, OnTake, OnReceive on the taker and OnReturn for what did not
 * fit, with a per-slot pending record that bounds returns. Most steps catch and log their own
 * exceptions rather than throwing.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Everything here is static, so the two fields below are shared by every converter piece on
    /// this client.
    /// </summary>
    internal static class MagiaConverterProcess
    {
        /// <summary>
        /// Counts start requests this client has sent; only Request increments it, and it does so
        /// even if the owner later refuses.
        /// </summary>
        internal static int Requests;
        /// <summary>
        /// Unscaled-time deadline before which RequestEnergy ignores calls; RequestEnergyPaid sets
        /// it 0.05 s ahead and OnEnergyNack clears it to 0.
        /// </summary>
        private static float s_energyBusyUntil;

        /// <summary>
        /// Network time in milliseconds, the clock used for every stored start, delay and finish
        /// value; it is 0 while there is no ZNet instance.
        /// </summary>
        internal static double NowMs()
        {
            ZNet net = ZNet.instance;
            return net != null ? net.GetTimeSeconds() * 1000.0 : 0.0;
        }

        /// <summary>
        /// Switch use callback: forwards to the converter piece above the lever and always reports
        /// the use as handled, even when Request then returns early or the owner refuses.
        /// </summary>
        internal static bool Pull(Switch caller, Humanoid user, ItemDrop.ItemData item)
        {
            Request(caller != null ? caller.GetComponentInParent<MagiaConverterPiece>() : null);
            return true;
        }

        /// <summary>
        /// Builds the lever hover text for the station under the local player's cursor: a busy line
        /// while Working reports a running job, otherwise the use prompt.
        /// </summary>
        internal static string LeverHover()
        {
            try
            {
                Player player = Player.m_localPlayer;
                GameObject hover = player != null ? player.GetHoverObject() : null;
                MagiaConverterPiece piece = hover != null ? hover.GetComponentInParent<MagiaConverterPiece>() : null;
                string text = piece != null && Working(piece.Nview)
                    ? "Przetwarzanie…"
                    : "[<color=yellow><b>$KEY_Use</b></color>] Przetwórz na Esencję";
                // Localize resolves the $KEY_Use token to the bound key; without a Localization
                // instance the raw text is returned.
                return Localization.instance != null ? Localization.instance.Localize(text) : text;
            }
            catch (Exception exception)
            {
                MagiaLog.Site("MagiaConverterProcess.LeverHover", exception);
                // On any failure the hover shows nothing rather than breaking the hover UI.
                return "";
            }
        }

        /// <summary>
        /// Client side of a start: it checks the feature switch and ward access locally, then asks
        /// the ZDO owner to start; nothing in the ZDO changes here.
        /// </summary>
        internal static void Request(MagiaConverterPiece piece)
        {
            try
            {
                if (piece == null || piece.Nview == null || !piece.Nview.IsValid())
                {
                    return;
                }
                if (!MagiaConverter.Enabled)
                {
                    MagiaLog.Throttled("przetwornik.dzwignia.wylaczony",
                        "Przetwornik: dźwignia odrzucona, PrzetwornikEsencjiV1 = fałsz", 30f, LogLevel.Info);
                    return;
                }
                // mine is true when the ward rule is off; otherwise it is the ward access result
                // at the piece's position, and MayOpen combines it with the ward setting.
                bool mine = !MagiaConverter.Ward || PrivateArea.CheckAccess(
                    piece.transform.position, 0f, false, false);
                if (!MagiaConverterRules.MayOpen(true, MagiaConverter.Ward, mine))
                {
                    MagiaLog.Throttled("przetwornik.dzwignia.straznik",
                        "Przetwornik: dźwignia odrzucona, cudzy kamień ochronny", 30f, LogLevel.Info);
                    return;
                }
                // Sent to the ZDO owner by name; the sound and the Requests counter follow whether
                // or not the owner accepts the request.
                piece.Nview.InvokeRPC("MR_PrzetwornikStart");
                MagiaConverterSound.Play(piece.transform.position, true);
                Requests++;
                MagiaLog.Throttled("przetwornik.prosba",
                    "Przetwornik (0.40.602): prośba o przetworzenie wysłana do właściciela danych", 5f,
                    LogLevel.Info);
            }
            catch (Exception exception)
            {
                MagiaLog.Site("MagiaConverterProcess.Request", exception);
            }
        }

        /// <summary>
        /// Charges one 1000 Y batch from the local player and hands it to RequestEnergyPaid; there
        /// is no charge when the piece is invalid, the feature is off, there is no local player or
        /// the busy window is open.
        /// </summary>
        internal static void RequestEnergy(MagiaConverterPiece piece)
        {
            try
            {
                if (piece == null || piece.Nview == null || !piece.Nview.IsValid())
                {
                    return;
                }
                if (!MagiaConverter.Enabled)
                {
                    return;
                }
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    return;
                }
                // Drops repeated calls inside the short busy window so rapid clicks do not charge
                // twice.
                if (Time.unscaledTime < s_energyBusyUntil)
                {
                    return;
                }
                // One batch is 1000 raw Y, the same amount OnEnergy treats as the price of one
                // essence.
                const long batchRaw = 1000L;
                float raw = batchRaw;
                if (!MagiaEnergy.HaveRaw(player, raw))
                {
                    player.Message(MessageHud.MessageType.Center,
                        MagiaLang.Tr("Za mało energii (trzeba 1000 Y)."));
                    return;
                }
                // Payment is taken first; every path of RequestEnergyPaid past its validity check
                // ends in OnEnergyNack, which refunds it.
                MagiaEnergy.Pay(player, raw, EnergyUse.Station);
                RequestEnergyPaid(piece, batchRaw);
            }
            catch (Exception exception)
            {
                MagiaLog.Site("MagiaConverterProcess.RequestEnergy", exception);
            }
        }

        /// <summary>
        /// Takes an amount already paid and sends all of it back through OnEnergyNack, whether the
        /// feature is off, the amount is under 1000, the normal path runs or an exception is
        /// thrown; no essence is granted here.
        /// </summary>
        internal static void RequestEnergyPaid(MagiaConverterPiece piece, long paid)
        {
            try
            {
                if (piece == null || piece.Nview == null || !piece.Nview.IsValid())
                {
                    return;
                }
                if (!MagiaConverter.Enabled)
                {
                    OnEnergyNack(paid);
                    return;
                }
                if (paid < 1000L)
                {
                    OnEnergyNack(paid);
                    return;
                }
                // The busy window set here lasts only if the refund below leaves early (no local
                // player), because OnEnergyNack resets it to 0 once it refunds.
                s_energyBusyUntil = Time.unscaledTime + 0.05f;
                MagiaRunicznaPlugin.Log?.LogWarning(
                    "Przetwornik: RequestEnergyPaid przestarzałe – użyj cyklu Ładuj 1 Esencję");
                OnEnergyNack(paid);
            }
            catch (Exception exception)
            {
                MagiaLog.Site("MagiaConverterProcess.RequestEnergyPaid", exception);
                // Nested try so that a failing refund is logged under its own site instead of
                // escaping the handler.
                try { OnEnergyNack(paid); }
                catch (Exception exception2) { MagiaLog.Site("MagiaConverterProcess.RequestEnergyPaid.Nack", exception2); }
            }
        }

        /// <summary>
        /// Refunds paid Y to the local player as a station refund and tells them; nothing happens
        /// for paid of zero or less, or without a local player, and then the busy window is not
        /// cleared either.
        /// </summary>
        internal static void OnEnergyNack(long paid)
        {
            try
            {
                if (paid <= 0)
                {
                    return;
                }
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    return;
                }
                MagiaEnergy.RefundFor(player, paid, RefundKind.Station);
                player.Message(MessageHud.MessageType.Center,
                    MagiaLang.Tr("Przetwornik: zwrot energii (brak przyznania Esencji)."));
                s_energyBusyUntil = 0f;
            }
            catch (Exception exception)
            {
                MagiaLog.Site("MagiaConverterProcess.OnEnergyNack", exception);
            }
        }

        /// <summary>
        /// Owner-side handler that turns paid Y into essence in the output slots, keeping Y below
        /// one essence's price in mr_prz_ergy between calls.
        /// </summary>
        internal static void OnEnergy(MagiaConverterPiece piece, long sender, long paid)
        {
            // Refusal helper: refunds directly when the payer is this peer, otherwise sends
            // RpcEnergyNack with the amount back to the payer so it can refund itself.
            void nack()
            {
                try { if (sender == ZNet.GetUID()) OnEnergyNack(paid); else piece.Nview.InvokeRPC(sender, MagiaConverterProcessRules.RpcEnergyNack, paid); }
                catch (Exception exception) { MagiaLog.Site("MagiaConverterProcess.EnergyNackSend", exception); }
            }
            try
            {
                ZNetView nview = piece != null ? piece.Nview : null;
                // Non-owners return silently without a refusal, so only the owner answers a
                // payment.
                if (nview == null || !nview.IsValid() || !nview.IsOwner())
                {
                    return;
                }
                if (!MagiaConverter.Enabled)
                {
                    nack();
                    return;
                }
                if (paid < 1000L)
                {
                    nack();
                    return;
                }
                // Caps one payment at 20000 Y, at most 20 essence per call; Y above the cap is
                // neither used nor refunded here.
                if (paid > 20000L)
                {
                    paid = 20000L;
                }
                ZDO zdo = nview.GetZDO();
                // Example: a stored 400 plus a paid 2500 gives 2900, so granted is 2 and the
                // stored remainder becomes 900.
                long reserve = zdo.GetLong("mr_prz_ergy", 0L) + paid;
                long per = 1000L;
                long granted = reserve / per;
                reserve %= per;
                zdo.Set("mr_prz_ergy", reserve);
                // With less than 1000 accumulated, only the remainder is stored and the output
                // slots are left alone.
                if (granted <= 0)
                {
                    return;
                }
                int out0 = zdo.GetInt("mr_prz_wy0", 0);
                int out1 = zdo.GetInt("mr_prz_wy1", 0);
                // Deposit spreads granted over the two slot counts, capped by the essence stack
                // size, and returns what did not fit.
                long leftover = MagiaConverterProcessRules.Deposit(
                    out0, out1, granted, MagiaEssence.Stack,
                    out int new0, out int new1);
                zdo.Set("mr_prz_wy0", new0);
                zdo.Set("mr_prz_wy1", new1);
                zdo.Set("mr_prz_suma", zdo.GetLong("mr_prz_suma", 0L) + granted);
                // Clamps the leftover so the multiplication below stays within long range.
                int over = leftover > int.MaxValue ? int.MaxValue : (int)leftover;
                if (over > 0)
                {
                    // Essence that did not fit is turned back into Y: with remainder 900 and 1
                    // essence left over, mr_prz_ergy becomes 1900, so nothing is dropped or lost.
                    zdo.Set("mr_prz_ergy", reserve + (long)over * per);
                    MagiaRunicznaPlugin.Log?.LogWarning(
                        "Przetwornik: overflow Esencji zatrzymany w reszcie Y (bez dropu).");
                }
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "Przetwornik: energia +" + paid + " Y → Esencja " + granted + ", reszta Y " + reserve + ".");
            }
            catch (Exception exception)
            {
                MagiaLog.Site("MagiaConverterProcess.OnEnergy", exception);
            }
        }

        /// <summary>
        /// Owner-side handling of a start request: it gathers the inputs, lets Decide accept or
        /// refuse, and on acceptance records the job and arms the piece for Tick.
        /// </summary>
        internal static void OnStart(MagiaConverterPiece piece, long sender)
        {
            try
            {
                ZNetView nview = piece.Nview;
                Container container = piece.Container;
                if (nview == null || !nview.IsValid() || container == null)
                {
                    return;
                }
                ZDO zdo = nview.GetZDO();
                double now = NowMs();
                // A job counts as running from state 1, the stored start and delay, judged against
                // the current network time.
                bool working = MagiaConverterProcessRules.IsWorking(
                    zdo.GetInt("mr_prz_stan", 0), now,
                    zdo.GetLong("mr_prz_start", 0L),
                    zdo.GetLong("mr_prz_czas", 0L));
                // Distance from the requester, not from the owner; it is infinite when the
                // requester's position cannot be found.
                float distance = DistanceOf(piece, sender);
                // Counts inventory entries the filter accepts, one per entry whatever its stack
                // size.
                int points = 0;
                Inventory inv = container.GetInventory();
                if (inv != null)
                {
                    foreach (ItemDrop.ItemData item in inv.GetAllItems())
                    {
                        if (MagiaConverterFilter.Accepts(item))
                        {
                            points++;
                        }
                    }
                }
                // Decide gets every condition at once (feature switch, ownership, container in
                // use, running job, last finish time with the configured Gap, range, item count)
                // and returns Ok or one refusal reason.
                MagiaConverterProcessRules.Refusal refusal = MagiaConverterProcessRules.Decide(
                    MagiaConverter.Enabled, nview.IsOwner(), InUse(container, zdo),
                    working, now, zdo.GetLong("mr_prz_koniec", 0L),
                    MagiaConverterConfig.Gap,
                    distance, MagiaConverterConfig.Range, points);
                if (refusal != MagiaConverterProcessRules.Refusal.Ok)
                {
                    MagiaLog.Throttled("przetwornik.odmowa." + refusal,
                        "Przetwornik: prośba odrzucona (" + refusal + ")", 10f, LogLevel.Info);
                    try
                    {
                        // Only a requester that is this same peer gets the on-screen reason;
                        // remote requesters see nothing.
                        if (Player.m_localPlayer != null && sender == ZNet.GetUID())
                        {
                            Player.m_localPlayer.Message(
                                MessageHud.MessageType.Center,
                                MagiaConverterProcessRules.RefusalText(refusal));
                        }
                    }
                    catch (Exception exception)
                    {
                        MagiaLog.Site("MagiaConverterProcess.RefuseMsg", exception);
                    }
                    return;
                }
                // Delay before the conversion runs, picked from the configured mode and min/max
                // bounds using a random draw in [0, 1].
                long eventMs = MagiaConverterLightRules.DelayMs(
                    MagiaConverterConfig.Mode, MagiaConverterConfig.DelayMin,
                    MagiaConverterConfig.DelayMax, UnityEngine.Random.value);
                // Start, delay and state 1 together form the job that Tick reads, and Arm gets the
                // same truncated time so Tick's ArmedStart comparison matches.
                zdo.Set("mr_prz_start", (long)now);
                zdo.Set("mr_prz_czas", eventMs);
                zdo.Set("mr_prz_stan", 1);
                piece.Arm((long)now);
            }
            catch (Exception exception)
            {
                MagiaLog.Site("MagiaConverterProcess.OnStart", exception);
            }
        }

        /// <summary>
        /// Finds where the sender stands: the local player for this peer, else the peer's reference
        /// position, else, if the flag allows, a player whose ZDOID user id equals the sender.
        /// </summary>
        internal static float DistanceOf(MagiaConverterPiece piece, long sender)
        {
            try
            {
                Vector3 refPos;
                if (Player.m_localPlayer != null && sender == ZNet.GetUID())
                {
                    refPos = Player.m_localPlayer.transform.position;
                }
                else
                {
                    ZNetPeer peer = ZNet.instance != null
                        ? ZNet.instance.GetPeer(sender)
                        : null;
                    if (peer != null)
                    {
                        refPos = peer.m_refPos;
                    }
                    else if (MagiaConverterDistanceRules.PreferPlayerListWhenPeerNull_NEW)
                    {
                        // Fallback scan of loaded players when no peer object exists for the
                        // sender; one player that throws is logged and skipped.
                        Player avatar = null;
                        foreach (Player player in Player.GetAllPlayers())
                        {
                            if (player == null)
                            {
                                continue;
                            }
                            try
                            {
                                if (player.GetZDOID().UserID == sender)
                                {
                                    avatar = player;
                                    break;
                                }
                            }
                            catch (Exception exception)
                            {
                                MagiaLog.Site("MagiaConverterProcess.Distance#pid", exception);
                            }
                        }
                        if (avatar == null)
                        {
                            // Infinity makes every range comparison fail, so an unlocated
                            // requester is treated as out of range.
                            return float.PositiveInfinity;
                        }
                        refPos = avatar.transform.position;
                    }
                    else
                    {
                        return float.PositiveInfinity;
                    }
                }
                // Plain 3D distance to the piece's own position.
                return Vector3.Distance(refPos, piece.transform.position);
            }
            catch (Exception exception)
            {
                // Errors also yield infinity, so a failure never reads as in range.
                MagiaLog.Site("MagiaConverterProcess.Distance", exception);
                return float.PositiveInfinity;
            }
        }

        /// <summary>
        /// Container is busy if it is open here or the ZDO's shared in-use flag is nonzero; the
        /// second part catches other clients holding it open.
        /// </summary>
        internal static bool InUse(Container ct, ZDO zdo)
        {
            return ct.IsInUse() || (zdo != null && zdo.GetInt(ZDOVars.s_inUse, 0) != 0);
        }

        /// <summary>
        /// Read-only check used for the hover text; an invalid view or an error counts as not
        /// working.
        /// </summary>
        internal static bool Working(ZNetView nv)
        {
            try
            {
                if (nv == null || !nv.IsValid())
                {
                    return false;
                }
                ZDO zdo = nv.GetZDO();
                return MagiaConverterProcessRules.IsWorking(
                    zdo.GetInt("mr_prz_stan", 0), NowMs(),
                    zdo.GetLong("mr_prz_start", 0L),
                    zdo.GetLong("mr_prz_czas", 0L));
            }
            catch (Exception exception)
            {
                MagiaLog.Site("MagiaConverterProcess.Working", exception);
                return false;
            }
        }

        /// <summary>
        /// Called repeatedly on the piece: it runs the armed job once its delay passes and clears
        /// jobs that have gone stale.
        /// </summary>
        internal static void Tick(MagiaConverterPiece piece)
        {
            try
            {
                ZNetView nv = piece.Nview;
                // Losing ownership disarms, so only the current owner can run Execute.
                if (nv == null || !nv.IsValid() || !nv.IsOwner())
                {
                    piece.Disarm();
                    return;
                }
                ZDO zdo = nv.GetZDO();
                int state = zdo.GetInt("mr_prz_stan", 0);
                // Any state other than 1 (idle 0 or finished 2) has nothing to run.
                if (state != 1)
                {
                    piece.Disarm();
                    return;
                }
                double now = NowMs();
                long start = zdo.GetLong("mr_prz_start", 0L);
                long delay = zdo.GetLong("mr_prz_czas", 0L);
                // Runs only when this piece was armed for exactly the stored start and start plus
                // delay has passed; disarming first keeps later ticks from running it again.
                if (piece.ArmedStart == start && now >= start + delay)
                {
                    piece.Disarm();
                    Execute(piece);
                    return;
                }
                // A job this piece was not armed for, or one left by a previous owner, is reset to
                // 0 once IsStale says so, without touching the items.
                if (MagiaConverterProcessRules.IsStale(state, now, start, delay))
                {
                    zdo.Set("mr_prz_stan", 0);
                    piece.Disarm();
                    MagiaLog.Throttled("przetwornik.porzucony",
                        "Przetwornik: porzucony stan przetwarzania wyzerowany (przedmioty nietknięte)",
                        10f, LogLevel.Info);
                }
            }
            catch (Exception exception)
            {
                MagiaLog.Site("MagiaConverterProcess.Tick", exception);
            }
        }

        /// <summary>
        /// Performs the conversion on the owner: it checks again, consumes accepted stacks, grants
        /// essence into the output slots and records the result with Finish; on an exception it
        /// rebuilds the container from a backup.
        /// </summary>
        private static void Execute(MagiaConverterPiece piece)
        {
            ZNetView nv = piece.Nview;
            Container container = piece.Container;
            ZDO zdo = nv.GetZDO();
            Inventory inv = container.GetInventory();
            // The stored point remainder is read before the try so Restore can put it back on
            // failure.
            long stored = zdo.GetLong("mr_prz_reszta", 0L);
            List<ItemDrop.ItemData> backup = new List<ItemDrop.ItemData>();
            try
            {
                // Rechecks ownership, container use and the feature switch, since any of them may
                // have changed during the delay; the job finishes unsuccessfully with items
                // untouched.
                if (!nv.IsOwner() || InUse(container, zdo) || !MagiaConverter.Enabled)
                {
                    Finish(zdo, false);
                    MagiaLog.Throttled("przetwornik.przerwane",
                        "Przetwornik: przetwarzanie przerwane przed zmianą " +
                        "(okno otwarte, zmiana właściciela albo klucz wyłączony)",
                        10f, LogLevel.Info);
                    return;
                }
                // Tries to deposit a single essence into the current slot counts; any leftover
                // means the output is full, so the job is refused before items are touched.
                if (MagiaConverterProcessRules.Deposit(
                        zdo.GetInt("mr_prz_wy0", 0), zdo.GetInt("mr_prz_wy1", 0),
                        1, Mathf.Max(1, MagiaEssence.Stack), out _, out _) > 0)
                {
                    Finish(zdo, false);
                    MagiaLog.Throttled("przetwornik.wyjscie_pelne",
                        "Przetwornik: wyjście pełne — przetwarzanie odrzucone (przedmioty nietknięte)",
                        8f, LogLevel.Info);
                    return;
                }
                List<ItemDrop.ItemData> consumed = new List<ItemDrop.ItemData>();
                long points = 0;
                // Every entry is cloned, not just the consumed ones, so Restore can rebuild the
                // whole grid as it was.
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    backup.Add(item.Clone());
                    int each = MagiaConverterFilter.PointsPerPiece(item);
                    if (each > 0)
                    {
                        consumed.Add(item);
                        // Points add up per stack from the filter's per-piece value and the stack
                        // count; entries worth 0 stay in the container.
                        points += MagiaConverterPoints.StackPoints(each, item.m_stack);
                    }
                }
                // Nothing convertible ends the job as a negative result without changing anything.
                if (consumed.Count == 0)
                {
                    Finish(zdo, false);
                    return;
                }
                // Convert adds the stored remainder to the new points and splits the total into
                // whole essence and a new remainder, at PerEssence points per essence.
                MagiaConverterPoints.Convert(stored, points, MagiaConverterConfig.PerEssence,
                    out long granted, out long reserve);
                GameObject prefab = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab("MagiaRuniczna_Esencja")
                    : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // The essence prefab is only needed when something is granted; without it the job
                // is refused before any item is removed.
                if (granted > 0 && drop == null)
                {
                    Finish(zdo, false);
                    MagiaLog.Throttled("przetwornik.brak_esencji",
                        "Przetwornik: brak przedmiotu Esencja w bazie przedmiotów, " +
                        "przetwarzanie odrzucone (przedmioty nietknięte)",
                        30f, LogLevel.Warning);
                    return;
                }
                // Bypass is held during the removals and reset in finally, so it cannot stay set
                // if a removal throws.
                MagiaConverterFilter.Bypass = true;
                try
                {
                    foreach (ItemDrop.ItemData item in consumed)
                    {
                        inv.RemoveItem(item);
                    }
                }
                finally
                {
                    MagiaConverterFilter.Bypass = false;
                }
                int out0 = zdo.GetInt("mr_prz_wy0", 0);
                int out1 = zdo.GetInt("mr_prz_wy1", 0);
                // Output is written only after the removals succeed, so an exception before this
                // point leaves the ZDO slots unchanged for Restore.
                long leftover = MagiaConverterProcessRules.Deposit(out0, out1, granted,
                    MagiaEssence.Stack, out int new0, out int new1);
                zdo.Set("mr_prz_wy0", new0);
                zdo.Set("mr_prz_wy1", new1);
                zdo.Set("mr_prz_reszta", reserve);
                zdo.Set("mr_prz_suma", zdo.GetLong("mr_prz_suma", 0L) + granted);
                // A positive result needs at least one essence; points that only grew the
                // remainder still finish as a negative result.
                Finish(zdo, granted > 0);
                int over = leftover > int.MaxValue ? int.MaxValue : (int)leftover;
                if (over > 0)
                {
                    // Essence that did not fit goes back into points: with PerEssence 100,
                    // remainder 30 and 2 essence over, the remainder becomes 230.
                    reserve += (long)over * MagiaConverterConfig.PerEssence;
                    zdo.Set("mr_prz_reszta", reserve);
                    MagiaRunicznaPlugin.Log?.LogWarning(
                        "Przetwornik: overflow Esencji zatrzymany w reszcie punktów (bez dropu).");
                }
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "Przetwornik: przetworzono " + consumed.Count + " stosów, " + points +
                    " punktów, Esencja " + granted + " → wyjście " + new0 + "+" + new1 +
                    (over > 0 ? " (overflow→reszta)" : "") + ", reszta " + reserve + ".");
            }
            catch (Exception exception)
            {
                MagiaLog.Site("MagiaConverterProcess.Execute", exception);
                // Any exception after items may have been removed puts back the grid and the old
                // remainder.
                Restore(inv, backup, zdo, stored);
            }
        }

        /// <summary>
        /// Marks the job finished (state 2) with the current network time, which OnStart passes to
        /// Decide with Gap, and a 1 or 0 result.
        /// </summary>
        private static void Finish(ZDO zdo, bool positive)
        {
            zdo.Set("mr_prz_koniec", (long)NowMs());
            zdo.Set("mr_prz_wynik", positive ? 1 : 0);
            zdo.Set("mr_prz_stan", 2);
        }

        /// <summary>
        /// Empties the inventory and re-adds the cloned backup at each item's saved grid position,
        /// then restores the point remainder and sets the state to idle rather than finished.
        /// </summary>
        private static void Restore(Inventory inv, List<ItemDrop.ItemData> backup,
            ZDO zdo, long stored)
        {
            try
            {
                MagiaConverterFilter.Bypass = true;
                // Iterates a copy because RemoveItem changes the inventory's own list.
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                {
                    inv.RemoveItem(item);
                }
                foreach (ItemDrop.ItemData item in backup)
                {
                    inv.AddItem(item, item.m_gridPos);
                }
                zdo.Set("mr_prz_reszta", stored);
                zdo.Set("mr_prz_stan", 0);
                MagiaRunicznaPlugin.Log?.LogWarning(
                    "Przetwornik: błąd przy przetwarzaniu, siatka przywrócona z kopii zapasowej.");
            }
            catch (Exception exception)
            {
                MagiaLog.Site("MagiaConverterProcess.Restore", exception);
            }
            finally
            {
                MagiaConverterFilter.Bypass = false;
            }
        }

        /// <summary>
        /// Spawns essence in front of and above the piece in stacks no larger than the essence
        /// stack size: 45 with a stack size of 20 drops 20, 20 and 5.
        /// </summary>
        private static void DropOnGround(MagiaConverterPiece piece, GameObject prefab,
            ItemDrop drop, int amount)
        {
            try
            {
                int stackMax = Mathf.Max(1, MagiaEssence.Stack);
                Vector3 pos = piece.transform.position + piece.transform.forward * 1.1f +
                    Vector3.up * 0.8f;
                while (amount > 0)
                {
                    int chunk = Mathf.Min(stackMax, amount);
                    ItemDrop.ItemData data = drop.m_itemData.Clone();
                    data.m_dropPrefab = prefab;
                    data.m_stack = chunk;
                    data.m_worldLevel = (byte)Game.m_worldLevel;
                    ItemDrop.DropItem(data, chunk, pos, Quaternion.identity);
                    amount -= chunk;
                }
            }
            catch (Exception exception)
            {
                MagiaLog.Site("MagiaConverterProcess.Drop", exception);
            }
        }

        /// <summary>
        /// Client side of taking output: it checks the slot index and asks the ZDO owner to hand
        /// over that slot.
        /// </summary>
        internal static void RequestTake(MagiaConverterPiece piece, int slot)
        {
            try
            {
                if (piece == null || piece.Nview == null || !piece.Nview.IsValid())
                {
                    return;
                }
                if (slot < 0 || slot >= 2)
                {
                    return;
                }
                piece.Nview.InvokeRPC("MR_PrzetwornikWez", slot);
            }
            catch (Exception exception)
            {
                MagiaLog.Site("MagiaConverterProcess.RequestTake", exception);
            }
        }

        /// <summary>
        /// Owner side of a take: it empties the slot into the taker and, for remote takers, records
        /// how much is pending so only that much may come back.
        /// </summary>
        internal static void OnTake(MagiaConverterPiece piece, long sender, int slot)
        {
            try
            {
                ZNetView nview = piece != null ? piece.Nview : null;
                if (nview == null || !nview.IsValid() || !nview.IsOwner())
                {
                    return;
                }
                if (slot < 0 || slot >= 2)
                {
                    return;
                }
                float distance = DistanceOf(piece, sender);
                // NaN, negative or beyond-range distances, including the infinity from an
                // unlocated sender, refuse the take silently.
                if (float.IsNaN(distance) || distance < 0f ||
                    distance > MagiaConverterConfig.Range)
                {
                    return;
                }
                ZDO zdo = nview.GetZDO();
                string key = MagiaConverterProcessRules.OutKey(slot);
                // ClaimSlot splits the slot count into what is taken now and what stays; nothing
                // taken means nothing to do.
                int taken = MagiaConverterProcessRules.ClaimSlot(
                    zdo.GetInt(key, 0), out int remaining);
                if (taken <= 0)
                {
                    return;
                }
                // The slot is lowered before anything is given, so a second take cannot claim the
                // same essence.
                zdo.Set(key, remaining);
                if (sender == ZNet.GetUID())
                {
                    // GiveLocal returns the part that did not fit in the owner's own inventory,
                    // and that part goes straight back into the slot.
                    int gotMine = GiveLocal(taken);
                    if (gotMine > 0)
                    {
                        zdo.Set(key, MagiaConverterProcessRules.ReturnToSlot(
                            zdo.GetInt(key, 0), gotMine, MagiaEssence.Stack));
                    }
                }
                else
                {
                    string amtKey = MagiaConverterShared818.PendAmtKey(slot);
                    string peerKey = MagiaConverterShared818.PendPeerKey(slot);
                    string atKey = MagiaConverterShared818.PendAtKey(slot);
                    long nowMs = ZNet.instance != null
                        ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0)
                        : 0L;
                    // Pending adds up only for the same peer while the record is fresh; otherwise
                    // the new amount replaces the old one.
                    int existing = zdo.GetLong(peerKey, 0L) == sender &&
                        MagiaConverterShared818.PendFresh(zdo.GetLong(atKey, 0L), nowMs)
                        ? zdo.GetInt(amtKey, 0) : 0;
                    zdo.Set(amtKey, existing + taken);
                    zdo.Set(peerKey, sender);
                    zdo.Set(atKey, nowMs);
                    // The remote taker receives the amount and slot in OnReceive and may send back
                    // what it could not hold.
                    nview.InvokeRPC(sender, "MR_PrzetwornikDaj", taken, slot);
                }
            }
            catch (Exception exception)
            {
                MagiaLog.Site("MagiaConverterProcess.OnTake", exception);
            }
        }

        /// <summary>
        /// Runs on the taker: it adds the essence to its inventory and returns any part that did
        /// not fit to the owner, naming the slot it came from.
        /// </summary>
        internal static void OnReceive(MagiaConverterPiece piece, int amount, int slot)
        {
            try
            {
                if (amount <= 0)
                {
                    return;
                }
                int gave = GiveLocal(amount);
                if (gave > 0 && piece != null && piece.Nview != null && piece.Nview.IsValid())
                {
                    piece.Nview.InvokeRPC("MR_PrzetwornikZwrot", gave, slot);
                }
            }
            catch (Exception exception)
            {
                MagiaLog.Site("MagiaConverterProcess.OnReceive", exception);
            }
        }

        /// <summary>
        /// Owner side of a return: it puts back into the slot only what AcceptReturn_NEW allows
        /// from the pending record, then lowers the pending amount.
        /// </summary>
        internal static void OnReturn(MagiaConverterPiece piece, long sender, int amount, int slot)
        {
            try
            {
                ZNetView nview = piece != null ? piece.Nview : null;
                if (nview == null || !nview.IsValid() || !nview.IsOwner())
                {
                    return;
                }
                if (slot < 0 || slot >= 2 || amount <= 0)
                {
                    return;
                }
                ZDO zdo = nview.GetZDO();
                string amtKey = MagiaConverterShared818.PendAmtKey(slot);
                string peerKey = MagiaConverterShared818.PendPeerKey(slot);
                int pending = zdo.GetInt(amtKey, 0);
                long nowMs = ZNet.instance != null
                    ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0)
                    : 0L;
                // A pending record that is no longer fresh counts as zero, so late returns have
                // nothing to draw on.
                if (!MagiaConverterShared818.PendFresh(zdo.GetLong(MagiaConverterShared818.PendAtKey(slot), 0L), nowMs))
                {
                    pending = 0;
                }
                // The accepted count is decided from the returned amount, the pending amount, the
                // recorded peer and the actual sender.
                int accepted = MagiaConverterShared818.AcceptReturn_NEW(amount, pending,
                    zdo.GetLong(peerKey, 0L), sender);
                if (accepted <= 0)
                {
                    MagiaLog.Throttled("przetwornik.return.deny",
                        "[Przetwornik] zwrot odrzucony: nic nie wydano temu graczowi (amount=" + amount + ")",
                        10f, LogLevel.Warning);
                    return;
                }
                // Lowering pending by the accepted amount keeps repeated returns from exceeding
                // what was handed out.
                zdo.Set(amtKey, pending - accepted);
                string key = MagiaConverterProcessRules.OutKey(slot);
                int current = zdo.GetInt(key, 0);
                // ReturnToSlot adds the accepted essence to the slot's current count, bounded by
                // the essence stack size.
                zdo.Set(key, MagiaConverterProcessRules.ReturnToSlot(current, accepted,
                    MagiaEssence.Stack));
            }
            catch (Exception exception)
            {
                MagiaLog.Site("MagiaConverterProcess.OnReturn", exception);
            }
        }

        /// <summary>
        /// Sums essence stacks by prefab name, matching either the raw name or Utils.GetPrefabName
        /// of it; negative stacks count as 0 and a null inventory gives 0.
        /// </summary>
        internal static int CountEssence(Inventory inv)
        {
            if (inv == null)
            {
                return 0;
            }
            int total = 0;
            try
            {
                const string pref = "MagiaRuniczna_Esencja";
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    if (item == null || item.m_dropPrefab == null)
                    {
                        continue;
                    }
                    if (string.Equals(item.m_dropPrefab.name, pref, StringComparison.Ordinal) ||
                        string.Equals(Utils.GetPrefabName(item.m_dropPrefab), pref, StringComparison.Ordinal))
                    {
                        total += Math.Max(0, item.m_stack);
                    }
                }
            }
            catch (Exception exception)
            {
                MagiaLog.Site("MagiaConverterProcess.CountEssence", exception);
            }
            return total;
        }

        /// <summary>
        /// Adds essence to the local player's inventory in stack-sized chunks and returns how much
        /// was not delivered.
        /// </summary>
        private static int GiveLocal(int amount)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || amount <= 0)
                {
                    // With no player or no prefab the whole amount is reported as undelivered so
                    // the caller puts it back.
                    return amount;
                }
                GameObject prefab = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab("MagiaRuniczna_Esencja")
                    : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    return amount;
                }
                Inventory inv = player.GetInventory();
                int before = CountEssence(inv);
                int remaining = amount;
                int perStack = Mathf.Max(1, MagiaEssence.Stack);
                while (remaining > 0)
                {
                    int chunk = Mathf.Min(perStack, remaining);
                    ItemDrop.ItemData data = drop.m_itemData.Clone();
                    data.m_dropPrefab = prefab;
                    data.m_stack = chunk;
                    data.m_worldLevel = (byte)Game.m_worldLevel;
                    // The first failed add stops the loop; the count below, not the loop, decides
                    // what was delivered.
                    if (!inv.AddItem(data))
                    {
                        break;
                    }
                    remaining -= chunk;
                }
                // Delivery is measured as the change in the essence count, clamped to 0 through
                // amount: 50 requested with stack size 20 and a failed third add gives 40 gained
                // and 10 returned.
                int gained = CountEssence(inv) - before;
                if (gained < 0)
                {
                    gained = 0;
                }
                if (gained > amount)
                {
                    gained = amount;
                }
                return amount - gained;
            }
            catch (Exception exception)
            {
                MagiaLog.Site("MagiaConverterProcess.GiveLocal", exception);
                return amount;
            }
        }

        /// <summary>
        /// On the owner, empties both output slots onto the ground as essence drops; it does
        /// nothing without the essence prefab.
        /// </summary>
        internal static void SpillOutput(MagiaConverterPiece piece)
        {
            try
            {
                ZNetView nview = piece != null ? piece.Nview : null;
                if (nview == null || !nview.IsValid() || !nview.IsOwner())
                {
                    return;
                }
                ZDO zdo = nview.GetZDO();
                if (zdo == null)
                {
                    return;
                }
                GameObject prefab = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab("MagiaRuniczna_Esencja")
                    : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    return;
                }
                for (int s = 0; s < 2; s++)
                {
                    string key = MagiaConverterProcessRules.OutKey(s);
                    int amount = zdo.GetInt(key, 0);
                    if (amount <= 0)
                    {
                        continue;
                    }
                    // Each slot is zeroed before its drop, so a failing drop cannot give the same
                    // essence twice.
                    zdo.Set(key, 0);
                    DropOnGround(piece, prefab, drop, amount);
                }
            }
            catch (Exception exception)
            {
                MagiaLog.Site("MagiaConverterProcess.SpillOutput", exception);
            }
        }

        /// <summary>
        /// Sends a cycle command to the station after MagiaConverterCycle.EnsureZdoOwner runs for
        /// the piece.
        /// </summary>
        internal static void RequestCyCmd(MagiaConverterPiece piece, int cmd)
        {
            try
            {
                if (piece == null || piece.Nview == null || !piece.Nview.IsValid())
                {
                    return;
                }
                MagiaConverterCycle.EnsureZdoOwner(piece);
                piece.Nview.InvokeRPC("MR_PrzetwornikCyCmd", cmd);
            }
            catch (Exception exception)
            {
                MagiaLog.Site("MagiaConverterProcess.RequestCyCmd", exception);
            }
        }

        /// <summary>
        /// Sends a cycle payment with its cycle id, amount and sequence number (0 by default) after
        /// the same owner step.
        /// </summary>
        internal static void RequestCyPay(MagiaConverterPiece piece, long cycleId, long paid, long seq = 0)
        {
            try
            {
                if (piece == null || piece.Nview == null || !piece.Nview.IsValid())
                {
                    return;
                }
                MagiaConverterCycle.EnsureZdoOwner(piece);
                piece.Nview.InvokeRPC("MR_PrzetwornikCyPay", cycleId, paid, seq);
            }
            catch (Exception exception)
            {
                MagiaLog.Site("MagiaConverterProcess.RequestCyPay", exception);
            }
        }

        /// <summary>
        /// Reads one output slot's essence count from the ZDO; a null ZDO reads as 0.
        /// </summary>
        internal static int OutOf(ZDO zdo, int slot)
        {
            if (zdo == null)
            {
                return 0;
            }
            return zdo.GetInt(MagiaConverterProcessRules.OutKey(slot), 0);
        }
    }
}
