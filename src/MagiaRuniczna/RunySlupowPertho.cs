/*
 * Implements a Perthro rune pillar that boosts crafting and taming for things inside its 20-unit
 * radius, by patching game methods with Harmony. Apply hooks crafting, item insertion, taming,
 * feeding, breeding and level assignment. Each hook asks LevelAt for the pillar level at a
 * position, then rolls against a per-level table. Crafting passes its roll to the item-insertion
 * hook through a thread-static flag. Breeding passes the parent to the level hook through a static
 * field. Both values are set in a prefix and cleared in a postfix or on first use. The last two
 * classes hold the belt cap for the craft chance and pillar access and refund arithmetic.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Słup runiczny Perthro: w zasięgu słupa szansa na lepszy przedmiot przy
    /// wytwarzaniu, szybsze udomawianie, natychmiastowe udomowienie po
    /// karmieniu oraz dodatkowa gwiazdka dla udomowionych stworzeń i potomstwa.
    /// </summary>
    internal static class PillarPertho
    {
        /// <summary>
        /// Both LevelAt and WunjoBond use this radius: once around the query point to find a
        /// pillar, and once around the found pillar's centre to find a Wunjo calm circle.
        /// </summary>
        internal const float Radius = 20f;
        internal const float Upkeep = 0.5f;

        /// <summary>
        /// The five tables below are indexed by pillar level 0 to 4 through Lv. Index 0 is the
        /// no-pillar value: zero chance, or a 1x speed multiplier.
        /// </summary>
        private static readonly float[] s_upgrade = { 0f, 0.05f, 0.08f, 0.12f, 0.15f };
        private static readonly float[] s_tamedStar = { 0f, 0.10f, 0.15f, 0.20f, 0.25f };
        private static readonly float[] s_youngStar = { 0f, 0.05f, 0.10f, 0.15f, 0.20f };
        private static readonly float[] s_tameSpeed = { 1f, 1.5f, 2f, 2.5f, 3f };
        private static readonly float[] s_instant = { 0f, 0.02f, 0.04f, 0.06f, 0.10f };

        internal const float AmuletBonus = 0.10f;
        internal const float UpgradeCap = 0.25f;
        /// <summary>
        /// Ceiling for a creature's level from any star bonus here; the star hooks skip creatures
        /// already at this level.
        /// </summary>
        internal const int MaxLevel = 3;

        /// <summary>Wartość z tabeli dla poziomu słupa (0-4).</summary>
        private static float Lv(float[] t, int l) { return t[Mathf.Clamp(l, 0, 4)]; }

        /// <summary>
        /// Szansa ulepszenia: słup 5-15 pkt + Amulet +10 pp + czar +10 pp,
        /// w sumie maks. 25 pkt. Do tego premia z pasa (łącznie maks. 40%).
        /// </summary>
        internal static float TotalChance(float pillar, bool amulet, bool spell)
        {
            // Sums and caps in two stages. Example: a level-4 pillar gives 0.15, plus amulet 0.10
            // and spell 0.10, making 0.35; that is capped to 0.25. A belt bonus of 0.20 would then
            // give 0.45, which Add caps to 0.40. A negative pillar value counts as 0.
            return MagiaPerthoBeltCraft.Add(Mathf.Min(
                UpgradeCap,
                Mathf.Max(0f, pillar) + (amulet ? AmuletBonus : 0f)
                + (spell ? AmuletBonus : 0f)));
        }

        /// <summary>
        /// Szansa ulepszenia przedmiotu przy wytwarzaniu. Zwraca szansę także
        /// bez słupa: +10 pp Amulet, +10 pp czar na stacji.
        /// </summary>
        internal static float UpgradeChance(int level, bool amulet, bool spell)
        {
            // Level 0 or below skips the table, so the amulet and spell bonuses still apply with
            // no pillar. Level 9 clamps to table index 4 (0.15).
            return TotalChance(level <= 0 ? 0f : Lv(s_upgrade, level),
                               amulet, spell);
        }

        /// <summary>
        /// This overload caps at UpgradeCap but adds no spell bonus and does not go through the
        /// belt cap in MagiaPerthoBeltCraft.
        /// </summary>
        internal static float UpgradeChance(int level, bool amulet)
        {
            if (level > 0)
                return Mathf.Min(UpgradeCap, Lv(s_upgrade, level)
                                              + (amulet ? AmuletBonus : 0f));
            return amulet ? AmuletBonus : 0f;
        }

        /// <summary>Szansa +1 gwiazdki udomowionego stwora (gwiazdka = level-1).</summary>
        internal static float TamedStarChance(int level)
        {
            return Lv(s_tamedStar, level);
        }

        /// <summary>Jak wyżej dla potomstwa.</summary>
        internal static float YoungStarChance(int level)
        {
            return Lv(s_youngStar, level);
        }

        /// <summary>Mnożnik tempa udomawiania (tylko przy więzi Wunjo).</summary>
        internal static float TameSpeed(int level, bool bond)
        {
            return bond ? Lv(s_tameSpeed, level) : 1f;
        }

        /// <summary>Szansa natychmiastowego udomowienia przy jedzeniu (tylko przy więzi Wunjo).</summary>
        internal static float InstantTame(int level, bool bond)
        {
            return bond ? Lv(s_instant, level) : 0f;
        }

        /// <summary>Gwiazdki podniesione o 1, maks. 3.</summary>
        internal static int StarUp(int gameLevel)
        {
            // Level 1 gives 2, level 2 gives 3, and level 3 stays 3. Level 0 or below is first
            // raised to 1, so it gives 2.
            return Mathf.Min(MaxLevel, Mathf.Max(1, gameLevel) + 1);
        }

        /// <summary>Oznacza lokalny słup Perthro jako aktywny lub nieaktywny.</summary>
        internal static void Local(MagiaPillarPiece pc, int level, float radius,
                                   bool active)
        {
            // Only the rune id, piece, level and active flag are passed on; radius is not
            // forwarded.
            PillarActive.Mark(MagiaRuneId.Pertho, pc, level, active);
        }

        /// <summary>
        /// Poziom runy Perthro w danym miejscu: 0 = poza słupem (brak premii).
        /// </summary>
        internal static int LevelAt(Vector3 at)
        {
            int level;
            Vector3 c;
            if (!PillarActive.Near(MagiaRuneId.Pertho, at, Radius, out c, out level))
                return 0;
            // A pillar that is found but reports level 0 still counts as level 1, so being in
            // range always yields a positive level.
            return Mathf.Max(1, level);
        }

        /// <summary>
        /// Czy przy slupie Perthro dziala aktywny krag Wunjo
        /// (RuneOfCalming.CalmCircle.s_all) — wtedy dzialaja premie udomawiania.
        /// </summary>
        internal static bool WunjoBond(Vector3 at)
        {
            Vector3 c;
            int level;
            if (!PillarActive.Near(MagiaRuneId.Pertho, at, Radius, out c, out level))
                return false;
            // Circle distance is measured on the XZ plane from the pillar's centre c, not from the
            // query point. A circle up to 20 units from the pillar bonds it, even if it is farther
            // from the creature.
            foreach (var cc in RuneOfCalming.CalmCircle.s_all)
            {
                if (cc != null && cc.IsActive
                    && Utils.DistanceXZ(cc.GroundCenter, c) <= Radius)
                {
                    return true;
                }
            }
            return false;
        }

        public static void Apply(Harmony h)
        {
            // Logs and skips a game method that was not found, so the remaining patches still run.
            void Patch(MethodInfo m, string pre, string post)
            {
                if (m == null)
                {
                    MagiaRunicznaPlugin.Log?.LogWarning(
                        "Słup Pertho: brak metody gry (" + (pre ?? post) + ").");
                    return;
                }
                h.Patch(m,
                    pre != null ? new HarmonyMethod(typeof(PillarPertho), pre) : null,
                    post != null ? new HarmonyMethod(typeof(PillarPertho), post) : null);
            }

            // An exception thrown here ends the patch sequence; patches after the failing one are
            // not applied.
            try
            {
                // Stored before patching so FedPostfix can invoke Tame by reflection. Tame is
                // patched here too, so that call also runs TamePrefix and TamePostfix.
                s_tame = AccessTools.Method(typeof(Tameable), "Tame");
                Patch(AccessTools.Method(typeof(InventoryGui), "DoCrafting"),
                      "CraftPrefix", "CraftPostfix");
                // The exact parameter list selects one AddItem overload. The prefix changes that
                // overload's quality argument by ref.
                Patch(AccessTools.Method(typeof(Inventory), "AddItem",
                    new Type[] { typeof(string), typeof(int), typeof(int),
                                 typeof(int), typeof(long), typeof(string),
                                 typeof(Vector2i), typeof(bool), typeof(bool),
                                 typeof(bool) }),
                    "AddItemPrefix", null);
                Patch(s_tame, "TamePrefix", "TamePostfix");
                Patch(AccessTools.Method(typeof(Tameable), "DecreaseRemainingTime"),
                      "DecreasePrefix", null);
                Patch(AccessTools.Method(typeof(Tameable), "OnConsumedItem"),
                      null, "FedPostfix");
                Patch(AccessTools.Method(typeof(Procreation), "Procreate"),
                      "ProcreatePrefix", "ProcreatePostfix");
                Patch(AccessTools.Method(typeof(Character), "SetLevel"),
                      "SetLevelPrefix", null);
            }
            catch (Exception e) { MagiaLog.Site("PillarPertho.Apply", e); }
        }

        // Wytwarzanie: prefiks losuje premię, a dodanie przedmiotu do
        // ekwipunku podnosi jego jakość o 1. Receptura i surowce bez zmian.
        [ThreadStatic]
        private static bool s_craftBonus;
        /// <summary>
        /// The parent currently inside Procreate, or null. SetLevelPrefix uses it to recognise
        /// offspring created during that call.
        /// </summary>
        private static Procreation s_procreating;

        private static readonly FieldInfo s_upgradeItem =
            AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");

        private static void CraftPrefix(InventoryGui __instance, Player player)
        {
            // Cleared before any early return so a roll from an earlier craft cannot leak into
            // this one.
            s_craftBonus = false;
            try
            {
                if (player == null || player.GetCurrentCraftingStation() == null)
                    return;
                if (s_upgradeItem?.GetValue(__instance) != null)
                    return; // ulepszanie istniejącego przedmiotu — bez premii
                // The amulet bonus counts only when the crafter is the local player.
                var amulet = player == Player.m_localPlayer
                    && MagiaAmuletPassive.Eff(
                        MagiaAmuletPassive.Fx.Craft10);
                int lvl = LevelAt(player.GetCurrentCraftingStation()
                    .transform.position);
                bool spell = MagiaObjSpell.PerthoOnStation(
                    player.GetCurrentCraftingStation());
                if (lvl <= 0 && !amulet && !spell) return;
                // Random.value is in [0,1], so a chance of 0 never succeeds. A chance of 0.25
                // succeeds on about a quarter of crafts.
                s_craftBonus = UnityEngine.Random.value
                               < UpgradeChance(lvl, amulet, spell);
            }
            catch (Exception e)
            {
                MagiaLog.Site("PillarPertho.CraftPrefix", e);
            }
        }

        private static void CraftPostfix()
        {
            // Clears the flag if DoCrafting finished without calling the AddItem overload.
            s_craftBonus = false;
        }

        private static void AddItemPrefix(string name, ref int quality)
        {
            if (!s_craftBonus)
                return;
            // The flag is consumed before anything else, so at most one AddItem call per craft
            // gets the bonus, even if the quality is already at maximum.
            s_craftBonus = false;
            try
            {
                var prefab = ObjectDB.instance?.GetItemPrefab(name);
                // An unknown prefab gives max 1. Quality 1 or more then returns unchanged.
                int max = prefab != null
                    ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared
                        .m_maxQuality
                    : 1;
                if (quality >= max)
                    return;
                quality = quality + 1;
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    "Pertho: przedmiot wyszedł o poziom lepszy ("
                    + quality + ")");
            }
            catch (Exception e)
            {
                MagiaLog.Site("PillarPertho.AddItemPrefix", e);
            }
        }

        private static MethodInfo s_tame;

        // Udomowienie: zapamiętuje, czy stwór był jeszcze dziki.
        private static void TamePrefix(Tameable __instance, out bool __state)
        {
            __state = false;
            try
            {
                var ch = __instance.GetComponent<Character>();
                // Harmony carries __state from prefix to postfix. It is true only if the creature
                // was wild before Tame ran, so re-taming a tamed creature gives no star.
                __state = ch != null && !ch.IsTamed();
            }
            catch (Exception e)
            {
                MagiaLog.Site("PillarPertho.TamePrefix", e);
            }
        }

        private static void TamePostfix(Tameable __instance, bool __state)
        {
            if (!__state || !PillarActive.Any(MagiaRuneId.Pertho))
                return;
            try
            {
                var ch = __instance.GetComponent<Character>();
                var nview = __instance.GetComponent<ZNetView>();
                // Only the owner of the network view changes the level, so one client rolls the
                // star.
                if (ch == null || !ch.IsTamed() || nview == null || !nview.IsOwner())
                    return;
                int lvl = LevelAt(ch.transform.position);
                // Example: at pillar level 3, a level-1 creature has a 0.20 chance to become level
                // 2. A level-3 creature is never rolled.
                if (lvl > 0 && ch.GetLevel() < MaxLevel
                    && UnityEngine.Random.value < TamedStarChance(lvl))
                {
                    ch.SetLevel(StarUp(ch.GetLevel()));
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("PillarPertho.TamePostfix", e);
            }
        }

        // Tempo udomawiania przy słupie z więzią Wunjo.
        private static void DecreasePrefix(Tameable __instance, ref float time)
        {
            if (!PillarActive.Any(MagiaRuneId.Pertho))
                return;
            try
            {
                Vector3 pos = __instance.transform.position;
                int lvl = LevelAt(pos);
                // Without a Wunjo bond TameSpeed returns 1, leaving time unchanged. With a bond at
                // level 3, each decrement is 2.5 times larger.
                if (lvl > 0)
                    time = time * TameSpeed(lvl, WunjoBond(pos));
            }
            catch (Exception e)
            {
                MagiaLog.Site("PillarPertho.DecreasePrefix", e);
            }
        }

        // Karmienie: szansa natychmiastowego udomowienia.
        private static void FedPostfix(Tameable __instance)
        {
            if (!PillarActive.Any(MagiaRuneId.Pertho) || s_tame == null)
                return;
            try
            {
                var nview = __instance.GetComponent<ZNetView>();
                var ch = __instance.GetComponent<Character>();
                // Only a wild creature, handled by the owning client, can be tamed instantly.
                if (nview == null || !nview.IsOwner() || ch == null || ch.IsTamed())
                    return;
                Vector3 pos = __instance.transform.position;
                int lvl = LevelAt(pos);
                // Without a bond InstantTame returns 0, so the roll never succeeds. At level 4
                // with a bond the chance per feeding is 0.10.
                if (lvl > 0
                    && UnityEngine.Random.value < InstantTame(lvl, WunjoBond(pos)))
                {
                    s_tame.Invoke(__instance, null);
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("PillarPertho.FedPostfix", e);
            }
        }

        // Potomstwo: poziom nadawany w trakcie Procreate przez SetLevel.
        private static void ProcreatePrefix(Procreation __instance)
        {
            // Not thread-static, unlike the craft flag. It relies on Procreate and its SetLevel
            // calls running on one thread.
            s_procreating = __instance;
        }

        private static void ProcreatePostfix()
        {
            s_procreating = null;
        }

        private static void SetLevelPrefix(Character __instance, ref int level)
        {
            if (s_procreating == null || __instance == null
                || !PillarActive.Any(MagiaRuneId.Pertho))
                return;
            try
            {
                // SetLevel on the parent itself is left alone. Any other character levelled during
                // Procreate is treated as offspring.
                if (__instance.gameObject == s_procreating.gameObject)
                    return;
                int lvl = LevelAt(__instance.transform.position);
                // Position is the offspring's own. At pillar level 2, an offspring assigned level
                // 1 has a 0.10 chance to become level 2.
                if (lvl > 0 && level < MaxLevel
                    && UnityEngine.Random.value < YoungStarChance(lvl))
                {
                    level = StarUp(level);
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("PillarPertho.SetLevelPrefix", e);
            }
        }
    }

    /// <summary>
    /// Applies the belt bonus on top of the capped pillar, amulet and spell chance.
    /// </summary>
    internal static class MagiaPerthoBeltCraft
    {
        internal static float Add(float chance)
        {
            float belt = 0f;
            // If the belt lookup throws, it is logged and the belt adds nothing.
            try { belt = MagiaBeltPE.CraftBonus(); }
            catch (Exception e) { MagiaLog.Site("MagiaPerthoBeltCraft", e); }
            // Overall ceiling of 0.40 whatever the belt adds.
            return Mathf.Min(0.4f, chance + belt);
        }
    }

    internal static class MagiaPillarAccessRules
    {
        /// <summary>
        /// Czy postac moze skorzystac ze slupa: slup musi miec wlasciciela
        /// (`pid==0` — brak dostepu), a przy znanej odleglosci nie dalej niz maxDist;
        /// w strefie cudzego kamienia strazniczego tylko tworca.
        /// </summary>
        internal static bool CanUse(long creator, long pid, bool nearKnown,
                                    float dist, float maxDist,
                                    bool inForeignWard)
        {
            // With an unknown distance, any non-zero pid passes the range check; inside a foreign
            // ward only the pillar's creator is accepted.
            return pid != 0L
                && (!nearKnown || dist <= maxDist)
                && (!inForeignWard || pid == creator);
        }

        internal static bool CanUse_OLD(long creator, long pid)
        {
            return true;
        }

        /// <summary>
        /// Zwrot magazynu: tylko przy faktycznym usunieciu slupa.
        /// Ujemna zawartosc = 0.
        /// </summary>
        internal static float StoreRefund(bool removed, float storeContent)
        {
            return removed ? Mathf.Max(0f, storeContent) : 0f;
        }

        internal static float StoreRefund_OLD(bool removed, float storeContent)
        {
            return Mathf.Max(0f, storeContent);
        }

        /// <summary>
        /// Returns the part of a payment not taken. Paid 10 and accepted 7 gives 3; accepted 12
        /// clamps to 10 and gives 0; accepted -2 clamps to 0 and gives 10. Paid of 0 or less, or
        /// NaN, gives 0, because the negated comparison is also true for NaN.
        /// </summary>
        internal static float PourExcess(float paid, float accepted)
        {
            if (!(paid > 0f) || float.IsNaN(accepted)) return 0f;
            return Mathf.Max(0f, paid - Mathf.Clamp(accepted, 0f, paid));
        }
        /// <summary>
        /// Limits a return to what is still outstanding. Amount 5 with outstanding 3 gives 3. A
        /// negative amount or negative outstanding gives 0.
        /// </summary>
        internal static float ReturnAllowed(float amount, float outstanding)
        {
            return Mathf.Clamp(amount, 0f, Mathf.Max(0f, outstanding));
        }
    }
}
