/*
 * Moves charge from a pillar into players' amulets and chargeable pack items, and shows that
 * charge on hover. PillarWorn splits one budget across players within a horizontal radius. It
 * gives carried items their share first, then the worn amulet. Each share is queued for supply
 * delivery, applied directly for the local player, or sent by routed RPC to the owner of the
 * player's ZDO. Receivers limit remote senders with per-peer token buckets, write the new charge
 * and stamp a short-lived charging flag on the player's ZDO. They also publish the carried need
 * and count that pillars read. EnsureRpc must register the handlers before any RPC is sent.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna;

internal static class MagiaAmuletCharge {
    /// <summary>
    /// Holds an expiry time in Now seconds. Charging is true until it passes.
    /// </summary>
    internal const string ZUntil = "mr_amulet_laduje_do";
    internal const string ZWornCharge = "mr_amulet_ladunek";
    /// <summary>
    /// Mark sets the expiry to Now + 1.2 s, so the flag lapses 1.2 s after the last feed unless it
    /// is fed again.
    /// </summary>
    internal const float FlagHold = 1.2f;
    private const string RpcWorn = "MR_AmuletNoszonyLaduj";
    /// <summary>
    /// The three limits for remote senders: at most 50 per call, a refill of 40 per second, and at
    /// most 80 banked.
    /// </summary>
    internal const float RemoteMaxPerCall = 50f;
    internal const float RemoteRatePerSec = 40f;
    internal const float RemoteBurst = 80f;
    /// <summary>
    /// The window in seconds in which FedRecently still reports an item as fed.
    /// </summary>
    internal const float FedHold = 2.5f;
    /// <summary>
    /// Published on the player's ZDO by WriteCarry, so that any pillar can size the carry gift
    /// without seeing the inventory.
    /// </summary>
    internal const string ZCarryNeed = "mr_amulet_plecak_brak";
    internal const string ZCarryCount = "mr_amulet_plecak_ile";
    private const string RpcCarry = "MR_AmuletPlecakLaduj";

    /// <summary>
    /// Remembers which ZRoutedRpc instance the handlers went onto. A new instance gets registered
    /// again.
    /// </summary>
    private static ZRoutedRpc s_reg;
    /// <summary>
    /// Keyed by sender peer ID. The map is capped by LimitRemote's clear-all once it holds more
    /// than 64 entries.
    /// </summary>
    private static readonly Dictionary<long, Bucket818> s_bucket818 = new Dictionary<long, Bucket818>();
    /// <summary>
    /// Stores a last-fed time for each item without keeping the item alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemDrop.ItemData, FedBox> s_fedAt = new ConditionalWeakTable<ItemDrop.ItemData, FedBox>();
    /// <summary>
    /// A shared buffer for WriteCarry and HandCarry. Each CarriedInto call overwrites it, so it
    /// must not be held across calls.
    /// </summary>
    private static readonly List<ItemDrop.ItemData> s_carryBuf = new List<ItemDrop.ItemData>();

    /// <summary>
    /// Uses network time when ZNet exists, otherwise local Time.time. Mark and Charging both read
    /// it, so their times match.
    /// </summary>
    internal static double Now {
        get {
            return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        }
    }

    /// <summary>
    /// A null ZDO or a missing key reads as 0, which gives false.
    /// </summary>
    internal static bool Charging(ZDO z) {
        return z != null && z.GetFloat(ZUntil, 0f) > (float)Now;
    }

    internal static void Mark(ZDO z) {
        if (z != null) {
            z.Set(ZUntil, (float)(Now + FlagHold));
        }
    }

    internal static void EnsureRpc() {
        if (ZRoutedRpc.instance == null || s_reg == ZRoutedRpc.instance) return;
        ZRoutedRpc.instance.Register<float>(RpcWorn, OnWorn);
        ZRoutedRpc.instance.Register<float>(RpcCarry, OnCarry);
        s_reg = ZRoutedRpc.instance;
    }

    /// <summary>
    /// Accepts only the room left in the worn amulet. For example, with capacity 100, charge 90 and
    /// give 25, it takes 10 and returns 10. NaN, zero, negative or infinite give returns 0, and so
    /// does having no worn amulet.
    /// </summary>
    internal static float ReceiveWorn(float give) {
        var p = Player.m_localPlayer;
        var amulet = MagiaAmuletWear.WornAmuletOf(p);
        if (amulet == null || !(give > 0f) || !MagiaTx.Finite(give)) return 0f;
        float charge = MagiaAmulet.ChargeOf(amulet);
        float taken = Mathf.Min(give, Mathf.Max(0f, MagiaAmulet.CapacityOf(amulet) - charge));
        if (taken > 0f) {
            MagiaAmulet.SetCharge(amulet, charge + taken);
            var nview = p.GetComponent<ZNetView>();
            // Only the owner of the player's ZDO may write the flag.
            if (nview != null && nview.IsValid() && nview.IsOwner()) {
                Mark(nview.GetZDO());
            }
        }
        return taken;
    }

    /// <summary>
    /// Spreads give over carried items that are not full, then republishes the remaining need. It
    /// returns the amount actually absorbed.
    /// </summary>
    internal static float ReceiveCarry(float give) {
        var p = Player.m_localPlayer;
        if (p == null || p.GetInventory() == null || !(give > 0f) || !MagiaTx.Finite(give)) return 0f;
        float spread = Spread(Carried(p.GetInventory().GetAllItems()), give);
        var nview = p.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid() && nview.IsOwner()) {
            WriteCarry(p, nview.GetZDO());
        }
        return spread;
    }

    /// <summary>
    /// Returns how much of give a sender may deliver. Sender 0 (a local call) and the own session
    /// ID pass unlimited.
    /// </summary>
    internal static float LimitRemote(long sender, float give) {
        if (!(give > 0f) || !MagiaTx.Finite(give)) return 0f;
        if (sender == 0L || sender == ZDOMan.GetSessionID()) return give;
        if (!s_bucket818.TryGetValue(sender, out var bucket)) {
            // Past 64 tracked peers, all buckets are dropped, so every peer starts again with a
            // full burst.
            if (s_bucket818.Count > 64) {
                s_bucket818.Clear();
            }
            // A new bucket starts full (80 tokens) as of now.
            bucket = new Bucket818 { At = Time.unscaledTime };
            s_bucket818[sender] = bucket;
        }
        // Example: a full bucket and give 100 grant 50, leaving 30. One second later the bucket
        // holds 70.
        float allowed = MagiaAmuletChargeRules818.Take(ref bucket.Tokens, ref bucket.At, Time.unscaledTime, give, RemoteMaxPerCall, RemoteRatePerSec, RemoteBurst);
        if (allowed < give) {
            MagiaLog.Throttled("amulet.limit818", "Amulet: ładunek z RPC od peer " + sender.ToString() + " przycięty " + give.ToString("0.##") + " → " + allowed.ToString("0.##") + " (limit 0.40.818)", 30f, BepInEx.Logging.LogLevel.Warning);
        }
        return allowed;
    }

    /// <summary>
    /// Remote counterpart of ReceiveWorn. The result is clamped to capacity, nothing is returned,
    /// and exceptions are logged instead of reaching the RPC layer.
    /// </summary>
    private static void OnWorn(long sender, float give) {
        try {
            var p = Player.m_localPlayer;
            var amulet = MagiaAmuletWear.WornAmuletOf(p);
            // Rejects bad input before LimitRemote, so rejected calls spend no tokens.
            if (amulet == null || give <= 0f || !MagiaTx.Finite(give)) return;
            give = LimitRemote(sender, give);
            if (give <= 0f) return;
            float charge = MagiaAmulet.ChargeOf(amulet);
            MagiaAmulet.SetCharge(amulet, Mathf.Min(MagiaAmulet.CapacityOf(amulet), charge + give));
            var nview = p.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && nview.IsOwner()) {
                Mark(nview.GetZDO());
            }
        } catch (Exception e) {
            MagiaLog.Site("MagiaAmuletCharge.OnWorn", e);
        }
    }

    internal static void MarkFed(ItemDrop.ItemData it, float now) {
        if (it != null) {
            s_fedAt.GetOrCreateValue(it).At = now;
        }
    }

    /// <summary>
    /// True only within 2.5 s of a recorded feed. For example, fed at 10 gives true at 12 and false
    /// at 12.6. A time of 0 counts as never fed.
    /// </summary>
    internal static bool FedRecently(ItemDrop.ItemData it, float now) {
        if (it == null || !s_fedAt.TryGetValue(it, out var box)) return false;
        return now - box.At <= FedHold && box.At > 0f;
    }

    internal static List<ItemDrop.ItemData> Carried(IEnumerable<ItemDrop.ItemData> items) {
        return CarriedInto(items, new List<ItemDrop.ItemData>());
    }

    /// <summary>
    /// Clears list and refills it in inventory order. It skips null items, items that cannot be
    /// charged, and equipped amulets, which are fed through the worn path. Items within 0.001 of
    /// their cap count as full and are left out.
    /// </summary>
    internal static List<ItemDrop.ItemData> CarriedInto(IEnumerable<ItemDrop.ItemData> items, List<ItemDrop.ItemData> list) {
        list.Clear();
        if (items == null) return list;
        foreach (var item in items) {
            if (item == null || !MagiaChargeable.Is(item)) continue;
            if (item.m_equipped && MagiaAmulet.IsAmulet(item)) continue;
            if (MagiaChargeable.Of(item) < MagiaChargeable.Cap(item) - 0.001f) {
                list.Add(item);
            }
        }
        return list;
    }

    /// <summary>
    /// Gives 3 per second per hungry item, capped by the published need and the budget left. For
    /// example, need 10, count 2, dt 0.5 and left 100 give 3. A count of 0 gives 0.
    /// </summary>
    internal static float CarryGift(float need, int count, float dt, float left) {
        return count > 0 ? Mathf.Max(0f, Mathf.Min(3f * dt * count, Mathf.Min(need, left))) : 0f;
    }

    /// <summary>
    /// Fills items in list order until give runs out, and records each fed item. For example, rooms
    /// of 5 and 20 with give 12 become +5 and +7, and it returns 12.
    /// </summary>
    internal static float Spread(List<ItemDrop.ItemData> carried, float give) {
        float left = give;
        foreach (var item in carried) {
            if (left <= 0.0001f) break;
            float charge = MagiaChargeable.Of(item);
            float room = Mathf.Min(MagiaChargeable.Cap(item) - charge, left);
            if (room <= 0f) continue;
            MagiaChargeable.Set(item, charge + room);
            MarkFed(item, Time.unscaledTime);
            left -= room;
        }
        return give - left;
    }

    /// <summary>
    /// Sums the missing charge of the carried items and publishes it with their count. The count is
    /// written only when it changes. The need is written only when it drifts by more than 0.05,
    /// which avoids a ZDO write every frame.
    /// </summary>
    internal static void WriteCarry(Player p, ZDO z) {
        if (p == null || z == null) return;
        var list = CarriedInto(p.GetInventory() != null ? p.GetInventory().GetAllItems() : null, s_carryBuf);
        float need = 0f;
        foreach (var item in list) {
            need += MagiaChargeable.Cap(item) - MagiaChargeable.Of(item);
        }
        if (z.GetInt(ZCarryCount, 0) != list.Count) {
            z.Set(ZCarryCount, list.Count);
        }
        if (Mathf.Abs(z.GetFloat(ZCarryNeed, 0f) - need) > 0.05f) {
            z.Set(ZCarryNeed, need);
        }
    }

    /// <summary>
    /// Charges carried items by a per-item step that depends on the player's position and the time
    /// step. It returns true if any item gained charge.
    /// </summary>
    internal static bool HandCarry(Player p, float dt) {
        if (p == null || dt <= 0f) return false;
        bool fed = false;
        foreach (var item in CarriedInto(p.GetInventory() != null ? p.GetInventory().GetAllItems() : null, s_carryBuf)) {
            float charge = MagiaChargeable.Of(item);
            float step = MagiaChargeable.GeboStep(p.transform.position, charge, MagiaChargeable.Cap(item), dt);
            if (step > 0f) {
                MagiaChargeable.Set(item, charge + step);
                MarkFed(item, Time.unscaledTime);
                fed = true;
            }
        }
        return fed;
    }

    private static void OnCarry(long sender, float give) {
        try {
            var p = Player.m_localPlayer;
            if (p == null || give <= 0f || !MagiaTx.Finite(give) || p.GetInventory() == null) return;
            give = LimitRemote(sender, give);
            if (give <= 0f) return;
            Spread(Carried(p.GetInventory().GetAllItems()), give);
            var nview = p.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && nview.IsOwner()) {
                WriteCarry(p, nview.GetZDO());
            }
        } catch (Exception e) {
            MagiaLog.Site("MagiaAmuletCharge.OnCarry", e);
        }
    }

    internal static float PillarWorn(Vector3 at, float radius, float budget, float dt) {
        return PillarWorn(at, radius, budget, dt, null, 0);
    }

    /// <summary>
    /// Returns the part of budget handed out. Players are visited in the order
    /// MagiaSupplyOrder.Index gives for offset, so the start point can rotate. Distance ignores
    /// height.
    /// </summary>
    internal static float PillarWorn(Vector3 at, float radius, float budget, float dt, ZNetView source, int offset = 0) {
        EnsureRpc();
        float left = budget;
        float radiusSq = radius * radius;
        var players = Player.GetAllPlayers();
        for (int i = 0; i < players.Count; i++) {
            var player = players[MagiaSupplyOrder.Index(offset, i, players.Count)];
            if (left <= 0.01f) break;
            if (player == null || player.IsDead()) continue;
            var nview = player.GetComponent<ZNetView>();
            var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null) continue;
            var delta = player.transform.position - at;
            delta.y = 0f;
            if (delta.sqrMagnitude > radiusSq) continue;

            // Carry is served before the worn amulet, and the worn amulet gets only what is left.
            float carry = CarryGift(zdo.GetFloat(ZCarryNeed, 0f), zdo.GetInt(ZCarryCount, 0), dt, left);
            if (carry >= 0.01f && MagiaTx.Finite(carry)) {
                // A queued delivery reduces the budget only if Queue accepts it. A direct delivery
                // always reduces it, even if the receiver then takes less.
                if (source != null && MagiaGeboSupply.On) {
                    if (MagiaSupplyDelivery.Queue(source, player.GetPlayerID(), 0, carry)) {
                        left -= carry;
                    }
                } else {
                    if (player == Player.m_localPlayer) {
                        // Sender 0 marks a local call, so LimitRemote lets it through unthrottled.
                        OnCarry(0L, carry);
                    } else {
                        ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), RpcCarry, new object[] { carry });
                    }
                    left -= carry;
                }
            }

            // The worn gift needs the player's ZDO flag for a worn amulet. The capacity defaults
            // to 100. A missing charge reads as full, so the gift is 0 unless AmuletGift treats a
            // full charge otherwise.
            if (left <= 0.01f || !zdo.GetBool("mr_amulet_noszony", false)) continue;
            float cap = zdo.GetFloat("mr_amulet_pojemnosc", 100f);
            float worn = RuneOfGebo.GeboFeed.AmuletGift(zdo.GetFloat(ZWornCharge, cap), cap, dt, left);
            if (worn >= 0.01f && MagiaTx.Finite(worn)) {
                if (source != null && MagiaGeboSupply.On) {
                    if (MagiaSupplyDelivery.Queue(source, player.GetPlayerID(), 1, worn)) {
                        left -= worn;
                    }
                } else {
                    if (player == Player.m_localPlayer) {
                        OnWorn(0L, worn);
                    } else {
                        ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), RpcWorn, new object[] { worn });
                    }
                    left -= worn;
                }
            }
        }
        return budget - left;
    }

    /// <summary>
    /// Adds HoverPostfix after ItemDrop.GetHoverText. If that method is missing, nothing is
    /// patched. Errors are logged.
    /// </summary>
    internal static void Apply(Harmony h) {
        try {
            var target = AccessTools.Method(typeof(ItemDrop), "GetHoverText");
            if (target != null) {
                h.Patch(target, postfix: new HarmonyMethod(typeof(MagiaAmuletCharge), "HoverPostfix"));
            }
        } catch (Exception e) {
            MagiaLog.Site("MagiaAmuletCharge.Apply", e);
        }
    }

    internal static string HoverLine(float charge, bool charging) {
        return HoverLine(charge, charging, 100f);
    }

    /// <summary>
    /// For example, charge 12.5, cap 100 and not charging give a new line with the label, then
    /// "12.5 / 100" and the unit. The label reads "Zapas" in flow mode. The suffix names the Gebo
    /// allotment when the enchant policy is on. Otherwise it shows the rate of 3 per second, the
    /// same rate CarryGift uses.
    /// </summary>
    internal static string HoverLine(float charge, bool charging, float cap) {
        return "\n<color=#ffe08a>" + (MagiaEnchantPolicy.FlowMode ? "Zapas" : "Ładunek") + ":</color> " + charge.ToString("0.###") + " / " + Mathf.FloorToInt(cap).ToString() + MagiaEnchantPolicy.Unit
            + (charging ? (MagiaEnchantPolicy.On ? "  <color=#e8c96a>ładuje się z przydziału Gebo</color>" : "  <color=#e8c96a>ładuje się +" + 3f.ToString("0") + "/s</color>") : "");
    }

    /// <summary>
    /// Appends the charge line to dropped chargeable items. The charging state comes from the flag
    /// on the item's own ZDO.
    /// </summary>
    private static void HoverPostfix(ItemDrop __instance, ref string __result) {
        try {
            if (__instance == null || !MagiaChargeable.Is(__instance.m_itemData)) return;
            var nview = __instance.GetComponent<ZNetView>();
            bool charging = nview != null && nview.IsValid() && Charging(nview.GetZDO());
            __result = __result + HoverLine(MagiaChargeable.Of(__instance.m_itemData), charging, MagiaChargeable.Cap(__instance.m_itemData));
        } catch (Exception e) {
            MagiaLog.Site("MagiaAmuletCharge.HoverPostfix", e);
        }
    }

    /// <summary>
    /// Token state for one peer. Tokens starts at the burst size, so a new peer may deliver up to
    /// 80 at once.
    /// </summary>
    private sealed class Bucket818 {
        internal float At;
        internal float Tokens = RemoteBurst;
    }

    internal sealed class FedBox {
        internal float At;
    }
}
