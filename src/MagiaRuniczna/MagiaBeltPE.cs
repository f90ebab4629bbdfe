/*
 * Implements the Pertho and Ehwaz belt effects by patching the game's damage, death, drop and
 * eating methods with Harmony, plus a MonoBehaviour ticker that runs once per second. Init must
 * run first: it installs the patches, registers three status effects and creates the ticker host,
 * and later calls do nothing. Each patch asks N how many copies of an effect id are equipped and
 * acts only when that count is above zero. Limited effects also pay essence through Spend. The
 * patches share static timers and instance-keyed dictionaries, so an omen or curse armed in
 * TakePost changes how TakePre scales later incoming hits, and the death flag set in
 * SkillsDeathPre drives the ticker's respawn heal.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace MagiaRuniczna
{
    internal static class MagiaBeltPE
    {
        /// <summary>
        /// Status effect names. The hashes below are computed from these same strings and Se
        /// registers the effects under them, so each hash matches its registration.
        /// </summary>
        internal const string CurseSE = "MR_PasPerthoKlatwa";
        internal const string ThrallSpeedSE = "MR_PasEhwazPed";
        internal const string ThrallFearSE = "MR_PasEhwazStrach";

        internal static readonly int CurseHash = CurseSE.GetStableHashCode();
        internal static readonly int ThrallSpeedHash = ThrallSpeedSE.GetStableHashCode();
        internal static readonly int ThrallFearHash = ThrallFearSE.GetStableHashCode();

        /// <summary>
        /// s_patched stops Init from patching twice. s_died is set on any skills death and cleared
        /// only by the ticker's respawn heal.
        /// </summary>
        private static bool s_patched;
        private static bool s_died;

        /// <summary>
        /// Counters that only grow: each is incremented when its effect fires (dodge, crit, death
        /// cheat, skill save, last order).
        /// </summary>
        internal static int Dodges;
        internal static int Crits;
        internal static int Cheats;
        internal static int Saves;
        internal static int Orders;

        /// <summary>
        /// Time.time stamps where -1 means never. The *Until values mark the end of a 3 s damage
        /// window that TakePre checks.
        /// </summary>
        private static float s_omenAt = -1f;
        private static float s_omenUntil = -1f;
        private static float s_cheatAt = -1f;
        private static float s_cheatUntil = -1f;
        private static float s_lastOrderAt = -1f;
        /// <summary>
        /// Keyed by Unity instance id, with the Time.time at which the curse or mark ends. Expired
        /// entries are not removed, only ignored on lookup, and each map is emptied outright once
        /// it passes 128 entries.
        /// </summary>
        private static readonly Dictionary<int, float> s_cursed = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> s_marked = new Dictionary<int, float>();
        /// <summary>
        /// Holds the real death skill factor between SkillsDeathPre and SkillsDeathPost; -1 means
        /// there is nothing to restore.
        /// </summary>
        private static float s_skillFactor = -1f;

        /// <summary>
        /// Every effect check goes through this count. Callers only test for a value above zero, so
        /// extra copies add nothing in this class.
        /// </summary>
        private static int N(string id)
        {
            return MagiaBeltEihwaz.Copies(id);
        }

        /// <summary>
        /// Charges the catalog cost for id, or def when the catalog has no entry, and records the
        /// proc only if the charge succeeds. Callers put this call last in their conditions so
        /// essence is spent only after every other test has passed.
        /// </summary>
        private static bool Spend(string id, float def)
        {
            MagiaBeltEffectDef effect = MagiaBeltCatalog.Get(id);
            bool spent = MagiaBeltState.TrySpendProc(effect != null ? effect.Cost : def);
            if (spent)
            {
                MagiaPasProbe.Fired(id);
            }
            return spent;
        }

        /// <summary>
        /// These four getters return a flat value once at least one copy is equipped. For example,
        /// RopeRange is 12 without Ehwaz_4 and 20 with one or more copies.
        /// </summary>
        internal static float CraftBonus()
        {
            return N("Pertho_1") <= 0 ? 0f : 0.15f;
        }

        internal static float BondHpMul()
        {
            return N("Ehwaz_1") <= 0 ? 1f : 1.5f;
        }

        internal static float RopeRange()
        {
            return N("Ehwaz_4") <= 0 ? 12f : 20f;
        }

        internal static float ChannelMul()
        {
            return N("Ehwaz_9") <= 0 ? 1f : 1.6f;
        }

        /// <summary>
        /// A character counts as the local player's thrall when its ZDO stores the local player's
        /// id under mr_ehwaz_pid. Players never qualify, and any exception yields false.
        /// </summary>
        internal static bool MyThrall(Character c)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || c == null || c is Player)
                {
                    return false;
                }
                ZNetView view = c.GetComponent<ZNetView>();
                return view != null && view.IsValid() && view.GetZDO().GetLong("mr_ehwaz_pid", 0L) == player.GetPlayerID();
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaBeltPE.MyThrall", e);
                return false;
            }
        }

        /// <summary>
        /// Only the first call with a non-null Harmony does work, because it sets s_patched. Each
        /// step catches and logs its own failure, so the rest still installs.
        /// </summary>
        internal static void Init(Harmony h)
        {
            if (s_patched || h == null)
            {
                return;
            }
            s_patched = true;
            // Damage taken is hooked on RPC_Damage (prefix and postfix). Damage dealt is hooked on
            // the Damage(HitData) overload, which needs the argument list to pick that overload.
            Hook(h, typeof(Character), "RPC_Damage", "TakePre", "TakePost");
            Hook(h, typeof(Character), "Damage", "DealPre", null, new Type[] { typeof(HitData) });
            Hook(h, typeof(Skills), "OnDeath", "SkillsDeathPre", "SkillsDeathPost");
            Hook(h, typeof(CharacterDrop), "GenerateDropList", null, "DropPost");
            Hook(h, typeof(Player), "EatFood", null, "EatPost");
            Hook(h, typeof(Character), "OnDeath", "DeathPre", null);
            try
            {
                // These effects set only a lifetime and a speed modifier. The curse's damage cut
                // is applied by TakePre through s_cursed, not by the status effect itself.
                Se(CurseSE, "Klątwa losu (Pas)", "Zadaje 25% mniej obrażeń.", 5f, 0f);
                Se(ThrallSpeedSE, "Szybki sługa (Pas)", "Przejęte stworzenie: 30% szybciej.", 3f, 0.3f);
                Se(ThrallFearSE, "Strach przed sługą (Pas)", "30% wolniej.", 3f, -0.3f);
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaBeltPE.SE", e);
            }
            try
            {
                // A persistent GameObject carries the Ticker so that its Update keeps running
                // across scene loads.
                GameObject host = new GameObject("MR_PasPE836");
                Object.DontDestroyOnLoad(host);
                host.AddComponent<Ticker>();
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaBeltPE.Ticker", e);
            }
            MagiaRunicznaPlugin.Log?.LogInfo("Pas Pertho i Ehwaz (0.40.836): po 10 efektów, łatki losu i przejętych podpięte");
        }

        /// <summary>
        /// prefix and postfix name private static methods of this class. Harmony binds their
        /// parameters by name (__instance, hit, __result), so renaming a parameter breaks the
        /// patch. A missing target logs a warning and leaves the method unpatched.
        /// </summary>
        private static void Hook(Harmony harmony, Type type, string method, string prefix, string postfix, Type[] args = null)
        {
            try
            {
                MethodInfo target = AccessTools.Method(type, method, args);
                if (target == null)
                {
                    MagiaRunicznaPlugin.Log?.LogWarning("Pas PE: brak " + type.Name + "." + method);
                    return;
                }
                harmony.Patch(target,
                    prefix != null ? new HarmonyMethod(typeof(MagiaBeltPE), prefix) : null,
                    postfix != null ? new HarmonyMethod(typeof(MagiaBeltPE), postfix) : null);
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaBeltPE.Patch." + method, e);
            }
        }

        private static void Se(string name, string label, string tip, float ttl, float speed)
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = name;
            se.m_name = label;
            se.m_tooltip = tip;
            se.m_ttl = ttl;
            se.m_speedModifier = speed;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        }

        /// <summary>
        /// Refreshes the timer of an existing effect instead of adding a second one, so repeated
        /// triggers keep a single instance alive.
        /// </summary>
        private static void Apply(Character c, int hash)
        {
            SEMan seman = c != null ? c.GetSEMan() : null;
            if (seman == null)
            {
                return;
            }
            if (seman.HaveStatusEffect(hash))
            {
                seman.GetStatusEffect(hash)?.ResetTime();
                return;
            }
            seman.AddStatusEffect(hash, true, 0, 0f, -1);
        }

        /// <summary>
        /// Runs before any character takes an RPC hit. The modifiers multiply: a 100 hit from a
        /// cursed attacker during the omen window becomes 100 × 0.75 × 0.5 = 37.5.
        /// </summary>
        private static void TakePre(Character __instance, HitData hit)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || hit == null || __instance == null)
                {
                    return;
                }
                float now = Time.time;
                if (__instance == player)
                {
                    Character attacker = hit.GetAttacker();
                    float cursedUntil;
                    if (attacker != null && s_cursed.TryGetValue(attacker.GetInstanceID(), out cursedUntil) && now < cursedUntil)
                    {
                        hit.ApplyModifier(0.75f);
                    }
                    // A dodge zeroes the hit and returns early, so neither the damage windows nor
                    // the death cheat are checked for that hit.
                    if (N("Pertho_5") > 0 && attacker != null && attacker != player && Random.value < 0.1f)
                    {
                        hit.ApplyModifier(0f);
                        Dodges++;
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "Druga szansa: cios chybił", 0, null, false, true);
                        return;
                    }
                    // The cheat window zeroes damage entirely; otherwise the omen window halves
                    // it.
                    if (now < s_omenUntil || now < s_cheatUntil)
                    {
                        hit.ApplyModifier(now < s_cheatUntil ? 0f : 0.5f);
                    }
                    // This compares the damage left after the modifiers above with current health.
                    // A hit that the curse or omen already brought below current health therefore
                    // neither starts the 1200 s cooldown nor costs essence.
                    if (N("Pertho_10") > 0 && hit.GetTotalDamage() >= player.GetHealth() && MagiaBeltPERules.Ready(now, s_cheatAt, 1200f) && Spend("Pertho_10", 0.05f))
                    {
                        float total = hit.GetTotalDamage();
                        if (total > 0.01f)
                        {
                            // Scales the hit so its total becomes MagiaBeltPERules.Survive(total,
                            // health). The 0.01 guard avoids dividing by a near-zero total.
                            hit.ApplyModifier(MagiaBeltPERules.Survive(total, player.GetHealth()) / total);
                        }
                        s_cheatAt = now;
                        // For the next 3 s, the window check above zeroes every hit on the player.
                        s_cheatUntil = now + 3f;
                        Cheats++;
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "Oszukać śmierć!", 0, null, false, true);
                    }
                    return;
                }
                // Any non-player victim reaches this point, but only the local player's thralls
                // take 30% less damage, and only with Ehwaz_3.
                if (N("Ehwaz_3") > 0 && MyThrall(__instance))
                {
                    hit.ApplyModifier(0.7f);
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaBeltPE.TakePre", e);
            }
        }

        /// <summary>
        /// Runs after damage lands on the local player, so it only arms effects for later hits.
        /// Self-inflicted and attacker-less hits are ignored.
        /// </summary>
        private static void TakePost(Character __instance, HitData hit)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || hit == null || __instance != player || player.IsDead())
                {
                    return;
                }
                Character attacker = hit.GetAttacker();
                if (attacker == null || attacker == player)
                {
                    return;
                }
                float now = Time.time;
                // Arms the 3 s half-damage window at most once per 60 s, and only when BigHit
                // rates the hit against max health.
                if (N("Pertho_4") > 0 && MagiaBeltPERules.BigHit(hit.GetTotalDamage(), player.GetMaxHealth()) && MagiaBeltPERules.Ready(now, s_omenAt, 60f))
                {
                    s_omenAt = now;
                    s_omenUntil = now + 3f;
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "Przeczucie: przez 3 s −50% obrażeń", 0, null, false, true);
                }
                // The dictionary entry is what cuts this attacker's damage in TakePre; the status
                // effect only displays it. Both last 5 s.
                if (N("Pertho_8") > 0 && Random.value < 0.15f)
                {
                    s_cursed[attacker.GetInstanceID()] = now + 5f;
                    Apply(attacker, CurseHash);
                }
                if (s_cursed.Count > 128)
                {
                    s_cursed.Clear();
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaBeltPE.TakePost", e);
            }
        }

        /// <summary>
        /// Runs before a non-player character is damaged through Damage(HitData). Hits by the local
        /// player roll crits and set marks, while hits by the local player's thralls get boosted.
        /// Example: a thrall with Ehwaz_2 hitting a marked target with Ehwaz_5 deals 1.3 × 1.2 =
        /// 1.56 times its damage, so 10 becomes 15.6.
        /// </summary>
        private static void DealPre(Character __instance, HitData hit)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || hit == null || __instance == null || __instance is Player)
                {
                    return;
                }
                Character attacker = hit.GetAttacker();
                if (attacker == null)
                {
                    return;
                }
                float now = Time.time;
                if (attacker == player)
                {
                    if (N("Pertho_6") > 0 && Random.value < 0.1f)
                    {
                        hit.ApplyModifier(3f);
                        Crits++;
                    }
                    if (N("Ehwaz_5") > 0)
                    {
                        // The mark lasts 5 s from the player's latest hit and is read by the
                        // thrall branch below.
                        s_marked[__instance.GetInstanceID()] = now + 5f;
                        if (s_marked.Count > 128)
                        {
                            s_marked.Clear();
                        }
                    }
                    return;
                }
                if (!MyThrall(attacker))
                {
                    return;
                }
                float mul = 1f;
                if (N("Ehwaz_2") > 0)
                {
                    mul *= 1.3f;
                }
                float markedUntil;
                if (N("Ehwaz_5") > 0 && s_marked.TryGetValue(__instance.GetInstanceID(), out markedUntil) && now < markedUntil)
                {
                    mul *= 1.2f;
                }
                // Skips the modifier when no bonus applied; the small margin absorbs float error.
                if (mul > 1.001f)
                {
                    hit.ApplyModifier(mul);
                }
                if (N("Ehwaz_8") > 0)
                {
                    // Every thrall hit refreshes the 3 s slow on the victim, whether or not a
                    // damage bonus applied.
                    Apply(__instance, ThrallFearHash);
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaBeltPE.DealPre", e);
            }
        }

        /// <summary>
        /// s_died is set on every death before the Pertho_2 check, because the ticker's Pertho_7
        /// respawn heal depends on it. With Pertho_2, the real factor is saved and replaced by
        /// SkillFactor's value while OnDeath runs.
        /// </summary>
        private static void SkillsDeathPre(Skills __instance)
        {
            try
            {
                s_died = true;
                if (__instance == null || N("Pertho_2") <= 0)
                {
                    return;
                }
                s_skillFactor = __instance.m_DeathLowerFactor;
                __instance.m_DeathLowerFactor = MagiaBeltPERules.SkillFactor(s_skillFactor, true);
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaBeltPE.SkillsPre", e);
            }
        }

        /// <summary>
        /// Restores the saved factor after OnDeath so the reduced value never outlives this death.
        /// Saves therefore counts deaths that had Pertho_2 active.
        /// </summary>
        private static void SkillsDeathPost(Skills __instance)
        {
            try
            {
                if (__instance != null && s_skillFactor >= 0f)
                {
                    __instance.m_DeathLowerFactor = s_skillFactor;
                    Saves++;
                }
                s_skillFactor = -1f;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaBeltPE.SkillsPost", e);
            }
        }

        /// <summary>
        /// Postfix on the drop list of a creature within 30 m of the local player. With a 10%
        /// chance it appends a copy of the whole list, doubling each entry: [(A,2),(B,1)] becomes
        /// [(A,2),(B,1),(A,2),(B,1)]. The list is copied first so the appended range is a fixed
        /// snapshot.
        /// </summary>
        private static void DropPost(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || __result == null || __result.Count == 0 || N("Pertho_3") <= 0 || __instance == null)
                {
                    return;
                }
                if (Vector3.Distance(__instance.transform.position, player.transform.position) > 30f)
                {
                    return;
                }
                if (Random.value < 0.1f)
                {
                    __result.AddRange(new List<KeyValuePair<GameObject, int>>(__result));
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaBeltPE.Drop", e);
            }
        }

        /// <summary>
        /// Acts only when eating succeeded for the local player. Then, 10% of the time, it puts one
        /// item of the eaten food's prefab back into the inventory.
        /// </summary>
        private static void EatPost(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            try
            {
                if (!__result || __instance != Player.m_localPlayer || item == null || N("Pertho_9") <= 0)
                {
                    return;
                }
                if (Random.value >= 0.1f)
                {
                    return;
                }
                GameObject prefab = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(item.m_dropPrefab != null ? item.m_dropPrefab.name : "")
                    : null;
                Inventory inventory = __instance.GetInventory();
                if (prefab == null || inventory == null)
                {
                    return;
                }
                // Comparing stack totals before and after shows whether AddItem actually placed
                // the item, for example in a full inventory. The message appears only when the
                // count rose.
                int before = FoodStacks836(inventory, prefab.name);
                inventory.AddItem(prefab, 1);
                if (FoodStacks836(inventory, prefab.name) > before)
                {
                    __instance.Message(MessageHud.MessageType.TopLeft, "Łaska Norn: posiłek został", 0, null, false);
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaBeltPE.Eat", e);
            }
        }

        /// <summary>
        /// Sums the stack sizes of every inventory item whose drop prefab has the given name. Null
        /// or empty input gives 0.
        /// </summary>
        private static int FoodStacks836(Inventory inv, string prefabName)
        {
            int total = 0;
            if (inv == null || string.IsNullOrEmpty(prefabName))
            {
                return 0;
            }
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            if (items == null)
            {
                return 0;
            }
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData it = items[i];
                if (it != null && it.m_dropPrefab != null && it.m_dropPrefab.name == prefabName)
                {
                    total += it.m_stack;
                }
            }
            return total;
        }

        /// <summary>
        /// Prefix on Character.OnDeath that fires for the local player's thralls with Ehwaz_10, at
        /// most once per 300 s and only after an essence charge. Each living enemy of the player
        /// within 5 m of the thrall, except players, tamed creatures and own thralls, takes 40 fire
        /// damage.
        /// </summary>
        private static void DeathPre(Character __instance)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || __instance == null || N("Ehwaz_10") <= 0 || !MyThrall(__instance))
                {
                    return;
                }
                if (!MagiaBeltPERules.Ready(Time.time, s_lastOrderAt, 300f) || !Spend("Ehwaz_10", 0.05f))
                {
                    return;
                }
                s_lastOrderAt = Time.time;
                Orders++;
                Vector3 center = __instance.transform.position;
                foreach (Character other in Character.GetAllCharacters())
                {
                    if (other == null || other == __instance || other.IsDead() || other is Player || other.IsTamed() || MyThrall(other))
                    {
                        continue;
                    }
                    if (!BaseAI.IsEnemy(player, other) || Vector3.Distance(other.transform.position, center) > 5f)
                    {
                        continue;
                    }
                    HitData hit = new HitData();
                    hit.m_damage.m_fire = 40f;
                    hit.m_point = other.GetCenterPoint();
                    // The player is set as attacker and Damage(HitData) is patched, so DealPre
                    // treats these hits as the player's own and Pertho_6 crits and Ehwaz_5 marks
                    // can apply.
                    hit.SetAttacker(player);
                    other.Damage(hit);
                }
                // The effect spawn has its own try block, so a failure there still lets the
                // message show.
                try
                {
                    GameObject fx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fx_fireball_staff_explosion") : null;
                    if (fx != null)
                    {
                        Object.Instantiate(fx, center, Quaternion.identity);
                    }
                }
                catch (Exception e)
                {
                    MagiaLog.Site("MagiaBeltPE.OrderFx", e);
                }
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "Ostatni rozkaz", 0, null, false, true);
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaBeltPE.Death", e);
            }
        }

        /// <summary>
        /// Per-frame driver for effects that no patched call triggers: the respawn heal and the
        /// once-per-second thrall buffs.
        /// </summary>
        private sealed class Ticker : MonoBehaviour
        {
            private float _next;
            private Player _seen;

            private void Update()
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    return;
                }
                // A Player object different from the last one seen is treated as a new spawn. The
                // heal runs only if a death was recorded and Pertho_7 is equipped; otherwise
                // s_died stays set until such a change occurs with Pertho_7 present.
                if (player != _seen)
                {
                    _seen = player;
                    if (s_died && N("Pertho_7") > 0)
                    {
                        s_died = false;
                        try
                        {
                            player.Heal(player.GetMaxHealth(), false);
                            player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true, 0, 0f, -1);
                        }
                        catch (Exception e)
                        {
                            MagiaLog.Site("MagiaBeltPE.Respawn", e);
                        }
                    }
                }
                if (player.IsDead() || Time.time < _next)
                {
                    return;
                }
                // Throttles the thrall loop to once per second, so the 3 s speed effect is
                // refreshed well before it expires.
                _next = Time.time + 1f;
                bool speed = N("Ehwaz_6") > 0;
                bool regen = N("Ehwaz_7") > 0;
                if (!speed && !regen)
                {
                    return;
                }
                try
                {
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        if (!MyThrall(c) || c.IsDead())
                        {
                            continue;
                        }
                        if (speed)
                        {
                            Apply(c, ThrallSpeedHash);
                        }
                        if (regen)
                        {
                            ZNetView view = c.GetComponent<ZNetView>();
                            // Only the owner of the creature's network view heals it, by 2% of max
                            // health per tick: 10 per second for a 500 HP thrall.
                            if (view != null && view.IsOwner())
                            {
                                c.Heal(c.GetMaxHealth() * 0.02f, true);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    MagiaLog.Site("MagiaBeltPE.Thrall", e);
                }
            }
        }
    }
}
