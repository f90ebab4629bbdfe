/*
 * Adds extra loot when the local player uses a weapon lit with a given rune or effect. Harmony
 * prefixes on resource Damage methods remember the struck object, its drop table and the weapon. A
 * later check acts only once that object is gone: it rolls a chance and spawns the first entry of
 * a fresh drop list. Trees, logs, rocks and destructibles are resolved in Tick, which must be
 * called regularly; MineRock5 veins are resolved in the area-health RPC postfix at the hit point.
 * Picking, animal kills and foe kills add crops, animal drops and coins through one spawn helper.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaEnchantLoot
    {
        /// <summary>
        /// Shared by resource, vein and Pertho animal loot: 0.10 gives one bonus drop in ten rolls
        /// on average.
        /// </summary>
        internal const float Chance = 0.10f;
        internal const float JeraChance = 0.25f;
        internal const float FehuChance = 0.25f;
        internal const int FehuMin = 5;
        internal const int FehuMax = 15;
        internal const int FehuBoss = 50;

        /// <summary>
        /// Each patch has its own try block, so a missing game method only skips that one bonus and
        /// is logged with its class. Pertho kills are routed to the two-argument AnimalLoot, which
        /// uses the base Chance.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            // Drzewo, kłoda, skała, rudowisko.
            foreach (System.Type c in new[] { typeof(TreeBase), typeof(TreeLog), typeof(MineRock), typeof(Destructible) })
            {
                try
                {
                    var m = AccessTools.Method(c, "Damage", new[] { typeof(HitData) });
                    if (m != null) h.Patch(m, prefix: new HarmonyMethod(typeof(MagiaEnchantLoot), nameof(ResPrefix)));
                }
                catch (Exception e) { MagiaLog.Site("MagiaEnchantLoot.Apply " + c.Name, e); }
            }

            try
            {
                var m = AccessTools.Method(typeof(MineRock5), "Damage");
                if (m != null) h.Patch(m, prefix: new HarmonyMethod(typeof(MagiaEnchantLoot), nameof(Vein5Prefix)));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantLoot.Apply MineRock5", e); }

            try
            {
                // The postfix reads the health value passed to the RPC, which is how a vein area
                // reaching zero is detected.
                var m = AccessTools.Method(typeof(MineRock5), "RPC_SetAreaHealth");
                if (m != null) h.Patch(m, postfix: new HarmonyMethod(typeof(MagiaEnchantLoot), nameof(Vein5AreaPost)));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantLoot.Apply MineRock5 area", e); }

            try
            {
                var m = AccessTools.Method(typeof(Pickable), nameof(Pickable.Interact));
                if (m != null) h.Patch(m, postfix: new HarmonyMethod(typeof(MagiaEnchantLoot), nameof(PickPost)));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantLoot.Apply Pickable", e); }

            MagiaEnchantEffects.RegisterKill(MagiaRuneId.Pertho, new MagiaEnchantEffects.KillFx(AnimalLoot));
        }

        /// <summary>
        /// Tamed state is not checked here, unlike IsFoe: any non-player in the AnimalsVeg faction
        /// counts.
        /// </summary>
        internal static bool IsAnimal(Character c) => c != null && !(c is Player) && c.m_faction == Character.Faction.AnimalsVeg;

        /// <summary>
        /// Returns the weapon only when all of these hold: scope 1, ready, carrying exactly this
        /// rune, legacy and enabled. Otherwise it returns null, which callers treat as no bonus.
        /// </summary>
        internal static ItemDrop.ItemData LitWeapon(MagiaRuneId id)
        {
            var p = Player.m_localPlayer;
            var w = p != null ? MagiaEnchantEffects.HitWeapon(MagiaEnchantEffects.Ctx, p.GetCurrentWeapon()) : null;
            return w != null && MagiaEnchant.Scope(w) == 1 && MagiaEnchant.WeaponReady(w) && MagiaEnchant.RuneOf(w) == (byte)id
                   && MagiaEnchantLevels.IsLegacy(w)
                   && MagiaEnchantLevels.Enabled(w)
                ? w : null;
        }

        /// <summary>
        /// Same as LitWeapon, except that an effect id match takes the place of the rune and legacy
        /// tests.
        /// </summary>
        internal static ItemDrop.ItemData LitWeaponFx(string fxId)
        {
            var p = Player.m_localPlayer;
            var w = p != null ? MagiaEnchantEffects.HitWeapon(MagiaEnchantEffects.Ctx, p.GetCurrentWeapon()) : null;
            return w != null && MagiaEnchant.Scope(w) == 1 && MagiaEnchant.WeaponReady(w)
                   && MagiaEnchantLevels.Enabled(w) && MagiaEnchantLevels.FxIdOf(w) == fxId
                ? w : null;
        }

        private sealed class Vein
        {
            public MineRock5 Rock;
            public ItemDrop.ItemData Item;
            public Vector3 Point; // uchwyt z prefiksu, odczyt z postfiksu
            public float At;
        }

        /// <summary>Kilka uprzęży naraz: odczyt trafia we właściwą po instancji skały.</summary>
        private static readonly List<Vein> s_vein = new List<Vein>(4);

        /// <summary>
        /// One pending hit on a tree, log, rock or destructible; Tick keeps Pos current, so the
        /// drop appears where the object last stood.
        /// </summary>
        private sealed class Res
        {
            public MonoBehaviour Obj;
            public DropTable Table;
            public Vector3 Pos;
            public ItemDrop.ItemData Item;
            public float At;
        }

        private static readonly List<Res> s_res = new List<Res>(8);

        /// <summary>Uchwyt i tabela łupów przed ciosem, spawn dopiero po zniszczeniu w <see cref="Tick"/>.</summary>
        private static void ResPrefix(MonoBehaviour __instance, HitData hit)
        {
            try
            {
                // Only the client whose local player struck the blow tracks it.
                if (hit == null || hit.GetAttacker() != Player.m_localPlayer || __instance == null)
                    return;
                var item = LitWeapon(MagiaRuneId.Pertho);
                if (item == null) return;
                // Trees and logs use their destroy table and MineRock its item table; anything
                // else uses a DropOnDestroyed component. With none of these, the hit is not
                // tracked.
                DropTable table = __instance is TreeBase tb ? tb.m_dropWhenDestroyed
                    : __instance is TreeLog tl ? tl.m_dropWhenDestroyed
                    : __instance is MineRock rk ? rk.m_dropItems
                    : __instance.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed;
                if (table == null) return;
                // A repeat hit only refreshes time and weapon, keeping one entry per object; the
                // table stays from the first record.
                foreach (var r in s_res)
                    if (r.Obj == __instance) { r.At = Time.time; r.Item = item; return; }
                s_res.Add(new Res { Obj = __instance, Table = table, Pos = __instance.transform.position, Item = item, At = Time.time });
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantLoot.ResPrefix", e); }
        }

        /// <summary>
        /// Walks backwards so RemoveAt skips nothing. Entries past the watch window are dropped
        /// without loot. An entry whose object still exists only updates its position. Once Unity
        /// reports the object destroyed, its entry is removed before the roll, so a throw cannot
        /// make it fire twice.
        /// </summary>
        internal static void Tick()
        {
            for (int i = s_res.Count - 1; i >= 0; i--)
            {
                var r = s_res[i];
                if (!MagiaEnchantEffects.WatchAlive(r.At, Time.time)) { s_res.RemoveAt(i); continue; }
                if (r.Obj != null) { r.Pos = r.Obj.transform.position; continue; }
                s_res.RemoveAt(i);
                try
                {
                    // Weapon readiness is checked again at destruction, since it can change
                    // between the blow and the break.
                    if (!MagiaEnchant.WeaponReady(r.Item) || !MagiaEnchantEffects.Roll(Chance)) continue;
                    // Only the first prefab of a fresh roll is spawned: one extra item, not a copy
                    // of the whole loot.
                    var drops = r.Table.GetDropList();
                    if (drops == null || drops.Count == 0) continue;
                    MagiaEnchant.TryEffect(r.Item, () => Spawn(drops[0], r.Pos));
                }
                catch (Exception ex) { MagiaLog.Site("MagiaEnchantLoot.Tick", ex); }
            }
        }

        private static void Vein5Prefix(MineRock5 __instance, HitData hit)
        {
            try
            {
                if (hit == null || __instance == null || hit.GetAttacker() != Player.m_localPlayer)
                    return;
                var item = LitWeapon(MagiaRuneId.Pertho);
                if (item == null) return;
                foreach (var o in s_vein)
                    if (o.Rock == __instance) { o.Item = item; o.Point = hit.m_point; o.At = Time.time; return; }
                // Once the list has more than eight entries, the oldest is dropped before adding,
                // so it holds at most nine.
                if (s_vein.Count > 8) s_vein.RemoveAt(0);
                s_vein.Add(new Vein { Rock = __instance, Item = item, Point = hit.m_point, At = Time.time });
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantLoot.Vein5Prefix", e); }
        }

        internal static bool VeinCounts(float health, float hitAt, float now) =>
            health <= 0f && MagiaEnchantEffects.WatchAlive(hitAt, now);

        /// <summary>
        /// Every call prunes entries whose rock is gone or whose window has passed. The first entry
        /// for this rock with zero area health decides the outcome and ends the loop, win or lose.
        /// That entry is kept, so another area reaching zero inside the window rolls again.
        /// </summary>
        private static void Vein5AreaPost(MineRock5 __instance, float health)
        {
            try
            {
                for (int i = s_vein.Count - 1; i >= 0; i--)
                {
                    var v = s_vein[i];
                    if (v.Rock == null || !MagiaEnchantEffects.WatchAlive(v.At, Time.time))
                    {
                        s_vein.RemoveAt(i);
                        continue;
                    }
                    if (v.Rock != __instance) continue;
                    if (!VeinCounts(health, v.At, Time.time)) continue;
                    if (!MagiaEnchant.WeaponReady(v.Item) || !MagiaEnchantEffects.Roll(Chance)) return;
                    var drops = __instance.m_dropItems != null ? __instance.m_dropItems.GetDropList() : null;
                    if (drops == null || drops.Count == 0) return;
                    MagiaEnchant.TryEffect(v.Item, () => Spawn(drops[0], v.Point));
                    return;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantLoot.Vein5AreaPost", e); }
        }

        private static bool Spawn(GameObject prefab, Vector3 pos) => Spawn(prefab, pos, 1);

        /// <summary>
        /// Spawns half a unit above pos and sets a stack only when count exceeds 1. It returns
        /// false for a null prefab or instance. On an exception the partly built object is
        /// destroyed and the exception rethrown, so the caller's try block logs it too.
        /// </summary>
        private static bool Spawn(GameObject prefab, Vector3 pos, int count)
        {
            if (prefab == null) return false;
            GameObject drop = null;
            try
            {
                drop = UnityEngine.Object.Instantiate(prefab, pos + Vector3.up * 0.5f, Quaternion.identity);
                if (drop == null) return false;
                var d = drop.GetComponent<ItemDrop>();
                if (d != null)
                {
                    ItemDrop.OnCreateNew(d, false);
                    if (count > 1) d.SetStack(count);
                }
                return true;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaEnchantLoot#L67", e);
                try
                {
                    if (drop != null) MagiaOwn.Destroy(drop);
                }
                catch (Exception cleanup)
                {
                    MagiaLog.Site("MagiaEnchantLoot.SpawnCleanup", cleanup);
                }
                throw;
            }
        }

        internal static bool IsFoe(Character c) =>
            c != null && !(c is Player)
            && !c.IsTamed() && c.m_faction != Character.Faction.AnimalsVeg;

        /// <summary>
        /// Clamps u to [0,1], scales it by 11, truncates and caps at 10, then adds 5. For example,
        /// u = 0.5 truncates 5.5 to 5, giving 10 coins; u = 1 caps 11 to 10, giving 15.
        /// </summary>
        internal static int Coins(double u) =>
            FehuMin + Mathf.Min(FehuMax - FehuMin, (int)(Mathf.Clamp01((float)u) * 11f));

        /// <summary>
        /// Bosses skip the FehuChance roll and always get FehuBoss coins. Without ObjectDB or a
        /// Coins prefab nothing spawns, and the coins arrive as one stack.
        /// </summary>
        internal static bool FoeCoins(Player a, Character v)
        {
            bool boss = v != null && v.IsBoss();
            if (!IsFoe(v) || (!boss && !MagiaEnchantEffects.Roll(FehuChance)) || ObjectDB.instance == null)
                return false;
            var coins = ObjectDB.instance.GetItemPrefab("Coins");
            if (coins == null) return false;
            return Spawn(coins, v.transform.position, boss ? FehuBoss : Coins(MagiaEnchantEffects.Rng.NextDouble()));
        }

        /// <summary>
        /// Acts only after a successful pick by the local player. If the weapon has the harvest
        /// effect id and HarvestChance rolls, one more of the pickable's item spawns at its
        /// position.
        /// </summary>
        private static void PickPost(Pickable __instance, Humanoid character, bool __result)
        {
            try
            {
                if (!__result || __instance == null || character != Player.m_localPlayer)
                    return;
                var item = LitWeaponFx("jeran.narzedzie.plon");
                if (item == null || !MagiaEnchantEffects.Roll(MagiaEnchant595.HarvestChance)) return;
                MagiaEnchant.TryEffect(item, () => Spawn(__instance.m_itemPrefab, __instance.transform.position));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantLoot.PickPost", e); }
        }

        /// <summary>
        /// HuntTarget decides from the animal and boss flags whether the kill qualifies; AnimalLoot
        /// then rolls with HuntChance.
        /// </summary>
        internal static bool JeraAnimalLoot(Player a, Character v) =>
            v != null && MagiaRules595.HuntTarget(IsAnimal(v), v.IsBoss())
            && AnimalLoot(v, MagiaEnchant595.HuntChance);

        private static bool AnimalLoot(Player a, Character v) => AnimalLoot(v, Chance);

        /// <summary>
        /// Only the prefab of the first generated entry is used, so exactly one item spawns
        /// whatever that entry's amount.
        /// </summary>
        private static bool AnimalLoot(Character v, float chance)
        {
            if (!IsAnimal(v) || !MagiaEnchantEffects.Roll(chance)) return false;
            var cd = v.GetComponent<CharacterDrop>();
            var drops = cd != null ? cd.GenerateDropList() : null;
            if (drops == null || drops.Count == 0) return false;
            return Spawn(drops[0].Key, v.transform.position);
        }

    }
}
