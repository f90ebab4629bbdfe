/*
 * Removes the local player's stray rune circles once per world and refunds materials for each. The
 * Player.OnSpawned postfix waits 8 s, then scans every ZDO this peer knows. It picks circles this
 * player created that sit more than 20 m above generated terrain with no object beneath them.
 * Circles that ShipPinRules spares (paired, near a ship, over sea) are kept. s_running blocks
 * overlapping passes. Only a server writes the per-world flag into the player's custom data, so
 * other peers repeat the pass at every spawn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Sprzątanie zabłąkanych kręgów runicznych gracza (0.36.197), raz na świat.
    /// Łapie tylko zabłąkane: ponad terenem ≥20 m, nic pod sobą do 25 m w promieniu 4 m.
    /// Kręgi z parą, przy statku albo nad morzem zostają (ShipPinRules.CleanupSpares).
    /// Za każdy usunięty krąg wracają surowce. WYŁĄCZNIE z OnSpawned.
    /// </summary>
    internal static class MagiaKragCleanup
    {
        /// <summary>
        /// A circle is a candidate only when its height above terrain strictly exceeds this; a
        /// circle at y 52 over terrain 30 is 22 m up, so it qualifies.
        /// </summary>
        internal const float MinAboveTerrain = 20f;
        /// <summary>
        /// Another object's position counts as support when it lies between 0.05 m and this depth
        /// below the circle.
        /// </summary>
        internal const float SupportDepth = 25f; // 0.36.200: 15→25
        /// <summary>
        /// Horizontal reach for support; Run compares squared distances against 4×4 = 16.
        /// </summary>
        internal const float SupportRadius = 4f; // promień szukania oparcia

        /// <summary>
        /// Flag() appends the world uid to this prefix to make the custom-data key.
        /// </summary>
        private const string FlagPrefix = "mr_krag_sprzatanie_v1_";
        /// <summary>
        /// Set when a pass is scheduled and cleared when it ends or the postfix throws, so spawns
        /// during the 8 s wait start no second pass.
        /// </summary>
        private static bool s_running;

        /// <summary>
        /// If OnSpawned is not found, nothing is patched; exceptions are logged, not rethrown.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                var m = AccessTools.Method(typeof(Player), "OnSpawned");
                if (m != null)
                    h.Patch(m, postfix: new HarmonyMethod(typeof(MagiaKragCleanup), nameof(SpawnPostfix)));
            }
            catch (Exception e) { MagiaLog.Site("MagiaKragCleanup.Apply", e); }
        }

        /// <summary>
        /// Acts only for the local player. If the player has no custom data, the flag check is
        /// skipped and no flag can be saved, so the pass runs on every spawn.
        /// </summary>
        private static void SpawnPostfix(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                if (s_running) return;
                if (__instance.m_customData != null && __instance.m_customData.ContainsKey(Flag())) return;
                s_running = true;
                __instance.StartCoroutine(Later(__instance));
            }
            catch (Exception e) { MagiaLog.Site("MagiaKragCleanup.SpawnPostfix", e); s_running = false; }
        }

        // Flaga per świat: po sprzątaniu na serwerze kolejne wejścia już go nie powtarzają.
        private static string Flag()
        {
            // The uid stays 0 when there is no ZNet or world, or when the lookup throws.
            long uid = 0L;
            try { var w = ZNet.instance != null ? ZNet.instance.GetWorld() : null; if (w != null) uid = w.m_uid; }
            catch (Exception e) { MagiaLog.Site("MagiaKragCleanup.Flag", e); }
            return FlagPrefix + uid;
        }

        /// <summary>
        /// Errors in Run are logged. s_running is reset either way, and with no flag written a
        /// failed pass is retried at the next spawn.
        /// </summary>
        private static IEnumerator Later(Player p)
        {
            // Chwila po wejściu do świata, zanim sprzątanie ruszy.
            yield return new WaitForSeconds(8f);
            try { Run(p); }
            catch (Exception e) { MagiaLog.Site("MagiaKragCleanup.Run", e); }
            s_running = false;
        }

        // Zabłąkany = bez oparcia pod sobą i wyżej niż MinAboveTerrain nad terenem (0.36.200).
        internal static bool IsStray(float y, float terrainY, bool supportBelow)
        {
            // A circle with support is never stray. At y 50 over terrain 30 the gap is exactly 20,
            // which is not > 20, so the circle stays.
            return !supportBelow && (y - terrainY) > MinAboveTerrain;
        }

        // Usuwa moje zabłąkane kręgi, zwraca za nie surowce i zapisuje flagę świata.
        private static void Run(Player p)
        {
            // Returning here leaves the flag unset, so a later spawn tries again.
            if (p == null || ZDOMan.instance == null || ZNetScene.instance == null) return;
            // Reads ZDOMan's private m_objectsByID dictionary through a Harmony field accessor.
            var objs = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID")
                .Invoke(ZDOMan.instance);
            if (objs == null) return;
            // Circles are recognised by the stable hash of their prefab name, the same form
            // ZDO.GetPrefab returns.
            int hash = "MagiaRuniczna_KragRuniczny".GetStableHashCode();
            long me = p.GetPlayerID();
            var mine = new List<ZDO>();
            // Every non-null ZDO is kept for the support scan, which is therefore (my circles ×
            // all ZDOs).
            var all = new List<ZDO>(objs.Count);
            var shipPos = new List<Vector3>();          // pozycje statków
            var shipCache = new Dictionary<int, bool>();
            // Falls back to a water level of 30 when ZoneSystem is absent.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            foreach (var z in objs.Values)
            {
                if (z == null) continue;
                all.Add(z);
                // Ship positions are collected in the same pass; IsShip caches its answer per
                // prefab hash.
                if (IsShip(z.GetPrefab(), shipCache)) shipPos.Add(z.GetPosition());
                if (z.GetPrefab() != hash) continue;
                // Keeps only circles whose creator id matches this player.
                if (z.GetLong(ZDOVars.s_creator, 0L) != me) continue;
                mine.Add(z);
            }
            int removed = 0, kept = 0;
            foreach (var krag in mine)
            {
                var pos = krag.GetPosition();
                // Without a WorldGenerator the terrain height becomes the circle's own y, so the
                // height gap is 0 and nothing is stray.
                float ground = WorldGenerator.instance != null
                    ? WorldGenerator.instance.GetHeight(pos.x, pos.z) : pos.y;
                // 0.36.200: oparciem jest każdy obiekt w zasięgu pod kręgiem
                bool support = false;
                // Any other ZDO counts as support. For a circle at (0,50,0), an object at (3,40,2)
                // has dy 10 and squared horizontal distance 13 ≤ 16, so it supports the circle.
                foreach (var z in all)
                {
                    if (z == krag) continue;
                    var sp = z.GetPosition();
                    float dy = pos.y - sp.y;
                    if (dy < 0.05f || dy > SupportDepth) continue;
                    float dx = sp.x - pos.x, dz = sp.z - pos.z;
                    if (dx * dx + dz * dz > SupportRadius * SupportRadius) continue;
                    support = true;
                    break;
                }
                // Circles that are not stray are counted as kept and skip the spare checks.
                if (!IsStray(pos.y, ground, support)) { kept++; continue; }
                // Oszczędzone: krąg z parą, przy statku albo nad morzem.
                bool para = krag.GetLong("mr_ps_i", 0L) != 0L
                         || krag.GetLong("mr_ps_u", 0L) != 0L;
                // Stops at the first ship position that NearShipPoint accepts.
                bool onShip = false;
                for (int si = 0; si < shipPos.Count && !onShip; si++)
                    onShip = ShipPinRules.NearShipPoint(pos, shipPos[si]);
                // When CleanupSpares returns true for paired, near-ship and over-sea, the stray
                // circle is kept.
                if (ShipPinRules.CleanupSpares(para, onShip,
                        ShipPinRules.OnSea(pos.y, ground, water))) { kept++; continue; }
                // Each removed circle earns its own refund, given to the player running the pass.
                Remove(krag);
                string gave = Refund(p);
                removed++;
                MagiaRunicznaPlugin.Log?.LogWarning(
                    $"Krąg runiczny (0.36.197): usunięty zabłąkany krąg w {pos.ToString("F1")} " +
                    $"(teren {ground.ToString("F1")} m, {(pos.y - ground).ToString("F1")} m nad nim, nic pod spodem), " +
                    $"zwrot: {gave}");
            }
            // On a non-server peer the summary line gets an extra note appended.
            MagiaRunicznaPlugin.Log?.LogInfo(
                $"Krąg runiczny (0.36.197): sprzątanie – moich kręgów {mine.Count}, usunięto {removed}, " +
                $"zostawiono {kept}" + (ZNet.instance != null && ZNet.instance.IsServer() ? "" : " (gość: tylko obiekty w zasięgu, sprawdzę znów przy następnym wejściu)"));
            // The centre message appears only when at least one circle was removed.
            if (removed > 0)
                p.Message(MessageHud.MessageType.Center,
                    "Krąg runiczny: odzyskano surowce z " + removed + " źle postawionych kręgów");
            // Flagę zapisuje tylko serwer; gość sprawdza ponownie przy następnym wejściu.
            if (ZNet.instance != null && ZNet.instance.IsServer() && p.m_customData != null)
                p.m_customData[Flag()] = "1";
        }

        // Czy prefab to statek (ma komponent Ship); wynik zapamiętany w cache
        private static bool IsShip(int prefabHash, Dictionary<int, bool> cache)
        {
            // Cache hit: the answer was already found for this prefab hash.
            if (cache.TryGetValue(prefabHash, out var v)) return v;
            try
            {
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
                // A prefab counts as a ship only if it is found and carries a Ship component.
                v = prefab != null && prefab.GetComponent<Ship>() != null;
            }
            catch (Exception e) { MagiaLog.Site("MagiaKragCleanup.IsShip", e); v = false; }
            // Lookup failures are cached as false too, so they are not retried during this pass.
            cache[prefabHash] = v;
            return v;
        }

        // Przejęcie własności przed zniszczeniem — inaczej krąg znika tylko u mnie,
        // a u innych i po restarcie wraca.
        private static void Remove(ZDO z)
        {
            // Returns the live view when the circle is loaded on this peer.
            ZNetView view = ZNetScene.instance.FindInstance(z);
            // Takes the ZDO under this session's id before it is destroyed.
            if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
            if (view != null)
            {
                var zn = view.GetComponent<ZNetView>();
                // A loaded instance is destroyed through its view after claiming ownership;
                // otherwise the ZDO is destroyed directly through ZDOMan.
                if (zn != null) { zn.ClaimOwnership(); zn.Destroy(); return; }
            }
            ZDOMan.instance.DestroyZDO(z);
        }

        // Zwrot surowców za krąg: kamień, drewno, żywica; gdy ekwipunek pełny — pod nogi gracza.
        private static string Refund(Player p)
        {
            // Each fragment starts with a space and Trim drops the leading one, giving a string
            // like "Stone 20 Wood 6 Resin 4".
            return (Give(p, "Stone", 20) + Give(p, "Wood", 6) + Give(p, "Resin", 4)).Trim();
        }

        /// <summary>
        /// Returns a report fragment. A missing prefab or ItemDrop gives "BRAK" and nothing is
        /// handed out. The full amount goes into the inventory, or else all of it drops as one
        /// stack 0.5 m up and 0.6 m in front of the player.
        /// </summary>
        private static string Give(Player p, string name, int amount)
        {
            var prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null || prefab.GetComponent<ItemDrop>() == null) return " " + name + " BRAK";
            var inv = p.GetInventory();
            if (inv != null && inv.CanAddItem(prefab, amount)) { inv.AddItem(prefab, amount); return " " + name + " " + amount; }
            // The prefab's item data is cloned so the dropped stack gets its own copy.
            var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_dropPrefab = prefab;
            ItemDrop.DropItem(data, amount,
                p.transform.position + Vector3.up * 0.5f + p.transform.forward * 0.6f, Quaternion.identity);
            return " " + name + " " + amount + " (pod nogi)";
        }
    }
}
