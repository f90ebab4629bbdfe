/*
 * Holds the admin-only switches for the enchanting rules and builds the player-facing text that
 * explains each rune's cost, condition and current state. Gebo-style charge transfer from an
 * enchanted item into the other worn amulets also lives here. MagiaEnchantReactionRules holds
 * small numeric and boolean rules that use only their arguments and the MagiaItemEnergyRules
 * finite check. Both On properties read true until Bind runs. MagiaEnchantReactions.On also
 * requires MagiaEnchantPolicy.On, so turning the policy off turns the reactions off too. Apply
 * hands the Harmony instance to the wound-recovery and tactics patchers.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.488: czyteln? polityka efektów zaklinania. Jedna konfiguracja,
    /// jeden model ko?ca energii, jednoznaczny komunikat graczowi.
    /// </summary>
    internal static class MagiaEnchantPolicy
    {
        /// <summary>
        /// Stays null until Bind is called, and On treats null as enabled, so the policy is in
        /// force before configuration loads.
        /// </summary>
        private static ConfigEntry<bool> s_cfg;

        internal static bool FlowMode => MagiaEnergy.FlowOn;
        /// <summary>
        /// Leading space is intentional: the unit is appended directly after a number in the
        /// tooltip text.
        /// </summary>
        internal static string Unit => FlowMode ? " Y" : " eitru";
        internal static bool On => s_cfg == null || s_cfg.Value;

        internal static void Bind(ConfigFile cfg)
        {
            s_cfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "ZaklinanieCzytelneV1",
                true, new ConfigDescription(
                    "0.40.488: pełny koszt efektów broni, ochrona od pierwszego trafienia, Gebo na broni ładuje inne noszone przedmioty przy systemie przepływu oraz jawne warunki działania. Wyłączenie przywraca wcześniejsze zasady zaklinania.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// True for the runes whose weapon effect is a status effect, which may give way to a
        /// status the weapon or projectile already carries. Notes uses this to add that
        /// explanation.
        /// </summary>
        internal static bool UsesStatus(int rune)
        {
            return rune == (int)MagiaRuneId.Light || rune == (int)MagiaRuneId.Kenaz || rune == (int)MagiaRuneId.Isaz ||
                   rune == (int)MagiaRuneId.Tiwaz || rune == (int)MagiaRuneId.Ingwaz || rune == (int)MagiaRuneId.Dagaz;
        }

        /// <summary>
        /// Scope 1 gets the weapon text and scope 2 gets the armour condition. Any other scope
        /// yields an empty string. When reactions are on, Algiz and Gebo (Gebo only in flow mode)
        /// return their own text instead of the generic cost line.
        /// </summary>
        internal static string Notes(int rune, int scope)
        {
            if (scope == 1 && MagiaEnchantReactions.On)
            {
                if (rune == (int)MagiaRuneId.Algiz)
                    return "Odzysk z faktycznej rany po bloku i pancerzu. Jeden atak ma wspólny limit 8 zdrowia dla wszystkich celów i koszt 0,5 Y, tylko gdy nastąpi leczenie. Berkano wzmacnia leczenie. Potwierdza właściciel trafionej postaci.";
                if (rune == (int)MagiaRuneId.Gebo && FlowMode)
                    return "Dar pochodzi z zapasu tej broni. Jeden atak przekazuje najwyżej 6 Y łącznie i kosztuje dodatkowe 0,5 Y za skuteczny dar. Pełni odbiorcy i brak potwierdzonej rany zwracają opłatę.";
            }
            if (scope == 1)
            {
                // Formats 0.5 with "0.##", so the text reads "0.5" or "0,5" depending on the
                // current culture.
                return "Pełny koszt: " + 0.5f.ToString("0.##") + (FlowMode ? " Y" : " zasobu") +
                       " za uruchomiony efekt. Nieudane losowanie nie zużywa energii." +
                       (UsesStatus(rune) ? " Status niesiony już przez broń lub pocisk ma pierwszeństwo; wtedy status runy nie jest nakładany i nie pobiera opłaty." : "");
            }
            // From here on only scope 2 remains, so every armour rune gets a condition sentence.
            // Runes without their own case fall to the default threat text.
            if (scope != 2) return "";
            string condition;
            switch ((MagiaRuneId)rune)
            {
                case MagiaRuneId.Light: condition = "Noc lub jaskinia."; break;
                case MagiaRuneId.Kenaz: condition = "Ogień, podpalenie lub Popielne Ziemie; ochrona także od pierwszego trafienia."; break;
                case MagiaRuneId.Isaz: condition = "Zimno, mróz lub śliskie podłoże; ochrona także od pierwszego trafienia mrozem."; break;
                case MagiaRuneId.Tiwaz: condition = "Smoła albo cios, który by Cię zachwiał."; break;
                case MagiaRuneId.Uruz: condition = "Działa stale po założeniu."; break;
                case MagiaRuneId.Raidho: condition = "Przy upadku ponad 4 m: 1 energii za każdy metr ponad 4 m (zawsze); bez pełnej opłaty ochrona proporcjonalnie mniejsza."; break;
                case MagiaRuneId.Gebo: condition = "Gdy drugi gracz jest w zasięgu dzielenia leczenia."; break;
                case MagiaRuneId.Wunjo: condition = "Podczas trwania Wypoczętego."; break;
                case MagiaRuneId.Berkano: condition = "Gdy zdrowie jest niepełne."; break;
                case MagiaRuneId.Jeran: condition = "Podczas działania miodu lub mikstury."; break;
                case MagiaRuneId.Naudiz: condition = "Poniżej 25% maksymalnego zdrowia."; break;
                case MagiaRuneId.Eihwaz: condition = "Podczas upadku z wysokości grożącej obrażeniami."; break;
                case MagiaRuneId.Laguz: condition = "W deszczu, w wodzie albo gdy coś Cię zmoczyło."; break;
                case MagiaRuneId.Ingwaz: condition = "Gdy trzymasz siekierę, kilof albo młot."; break;
                case MagiaRuneId.Dagaz: condition = "We mgle, Krainie Mgieł i na Bagnach."; break;
                case MagiaRuneId.Fehu: condition = "Po zużyciu wytrzymałości założonego przedmiotu."; break;
                case MagiaRuneId.Ansuz: condition = MagiaEnchantReactions.On ? "Podczas ruchu lub skradania; amulet wycisza, a zbroja nadal zapewnia skradanie bez wytrzymałości." : "Podczas ruchu lub skradania; amulet Ansuz ma pierwszeństwo dla wspólnego efektu."; break;
                case MagiaRuneId.Ehwaz: condition = "W walce (gdy stwór Cię ściga albo uderzy)."; break;
                case MagiaRuneId.Shelter: condition = "W obszarze bazy."; break;
                case MagiaRuneId.Dance: condition = "Gdy wrogi nieumarły jest do 5 m od Ciebie."; break;
                case MagiaRuneId.Algiz: condition = "Gdy masz żywego chowańca Algiz."; break;
                default: condition = "Podczas zagrożenia oraz odpowiedniego trafienia, także z zaskoczenia."; break;
            }
            // The shared suffix applies to every armour rune, because one copy of a rune across
            // several armour pieces acts once and draws from a single item.
            return "Warunek: " + condition + " Ta sama runa na kilku częściach zbroi działa raz i pobiera energię z jednego elementu.";
        }

        /// <summary>
        /// Checks run in order: enchantment present, then charge above zero, then scope. An empty
        /// weapon therefore reports "no energy" before readiness is tested. Items that are not
        /// scope 1 must be equipped, and are then asked whether their rune's armour condition
        /// currently holds.
        /// </summary>
        internal static string State(ItemDrop.ItemData item)
        {
            if (!MagiaEnchant.Has(item)) return "Bez zaklęcia";
            if (MagiaEnchant.ChargeOf(item) <= 0f) return "Brak energii";
            if (MagiaEnchant.Scope(item) == 1)
                return MagiaEnchant.WeaponReady(item) ? "Gotowe — efekt wymaga trafienia lub zabicia zgodnie z opisem" : "Za mało energii na pełny efekt";
            if (!item.m_equipped) return "Załóż przedmiot, aby działał";
            if (!MagiaEnchantEffects.ArmourOn((MagiaRuneId)MagiaEnchant.RuneOf(item))) return "Gotowe — oczekuje na warunek działania";
            return "Warunek działania spełniony";
        }

        /// <summary>
        /// A null or unequipped amulet reports waiting for equip first. If another worn, enabled
        /// and charged amulet carries the same rune, this one reports idling without drain, because
        /// that rune already acts from the other amulet.
        /// </summary>
        internal static string AmuletState(ItemDrop.ItemData item)
        {
            if (item == null || !item.m_equipped) return "Oczekuje na założenie";
            if (!MagiaAmuletWear.IsOn(item)) return "Wyłączony";
            if (MagiaAmulet.ChargeOf(item) <= 0f) return "Brak energii";
            ItemDrop.ItemData worn = MagiaAmuletWear.WornAmuletOf(Player.m_localPlayer);
            if (worn != null && worn != item && worn.m_equipped && MagiaAmuletWear.IsOn(worn) && MagiaAmulet.ChargeOf(worn) > 0f && MagiaAmulet.RuneOf(worn) == MagiaAmulet.RuneOf(item))
                return "Oczekuje bez zużycia — ta sama runa działa z amuletu";
            return "Włączony — działanie zgodnie z opisem";
        }

        /// <summary>0.40.488/92: Gebo bez rezerwy, ale z rezerw? wszystkich innych za?o?onych przedmiot?w.</summary>
        internal static float FeedOtherWornConserved(Player player, ItemDrop.ItemData source, float offer)
        {
            // A null argument, a non-finite offer or an offer of zero or less transfers nothing
            // and leaves the source untouched.
            if (player == null || source == null || !MagiaItemEnergyRules.Finite(offer) || offer <= 0f) return 0f;
            float given = 0f;
            foreach (ItemDrop.ItemData item in MagiaEnchantEffects.Equipped(player))
            {
                // Stops once the whole offer is delivered. Amulets visited later in the equipped
                // order may then get nothing.
                if (given >= offer) break;
                // Only equipped amulets other than the source whose rune index lies in 0..23 can
                // receive energy.
                if (item == null || !item.m_equipped || item == source || !MagiaAmulet.IsAmulet(item) || MagiaAmulet.RuneOf(item) < 0 || MagiaAmulet.RuneOf(item) >= 24) continue;
                float before = MagiaAmulet.ChargeOf(item);
                // Capped by the source's current charge and by the Gift rule for the amulet's
                // current charge, capacity and the part of the offer still undelivered.
                float send = System.Math.Min(MagiaEnchant.ChargeOf(source), MagiaItemEnergyRules.Gift(before, MagiaAmulet.CapacityOf(item), offer - given));
                if (send <= 0f) continue;
                float spent = 0f;
                // The source is debited before the amulet is credited. The finally block then
                // refunds whatever did not land, so charge is conserved even if SetCharge throws.
                MagiaEnchant.SetCharge(source, MagiaEnchant.ChargeOf(source) - send);
                try { MagiaAmulet.SetCharge(item, before + send); }
                catch (System.Exception ex) { MagiaLog.Site("Gebo.ItemGift", ex); }
                finally
                {
                    // Measures what the amulet actually gained, clamped to 0..send. Example: send
                    // 3 and the amulet rises by 2, so spent is 2 and the source gets 1 back.
                    spent = System.Math.Max(0f, System.Math.Min(send, MagiaAmulet.ChargeOf(item) - before));
                    MagiaEnchant.SetCharge(source, MagiaEnchant.ChargeOf(source) + send - spent);
                    given += spent;
                }
                // Only an amulet that really gained charge is marked as fed, stamped with unscaled
                // time.
                if (spent > 0f)
                {
                    try { MagiaAmuletCharge.MarkFed(item, Time.unscaledTime); }
                    catch (System.Exception ex) { MagiaLog.Site("Gebo.ItemGiftMark", ex); }
                }
            }
            return given;
        }

        /// <summary>
        /// Unlike FeedOtherWornConserved, nothing is debited from the source here, and a failing
        /// SetCharge or MarkFed call is not caught. The return value is how much of the offer was
        /// handed out, so the caller decides what to charge.
        /// </summary>
        internal static float FeedOtherWorn(Player player, ItemDrop.ItemData source, float offer)
        {
            if (player == null || player.GetInventory() == null || !MagiaItemEnergyRules.Finite(offer) || offer <= 0f) return 0f;
            float left = offer;
            foreach (ItemDrop.ItemData item in MagiaEnchantEffects.Equipped(player))
            {
                if (left <= 0f) break;
                if (item == null || !item.m_equipped || item == source || !MagiaAmulet.IsAmulet(item) || MagiaAmulet.RuneOf(item) < 0 || MagiaAmulet.RuneOf(item) >= 24) continue;
                float before = MagiaAmulet.ChargeOf(item);
                float send = MagiaItemEnergyRules.Gift(before, MagiaAmulet.CapacityOf(item), left);
                if (send <= 0f) continue;
                MagiaAmulet.SetCharge(item, before + send);
                MagiaAmuletCharge.MarkFed(item, Time.unscaledTime);
                left -= send;
            }
            return offer - left;
        }
    }

    /// <summary>Czyste regu?y odzysku, stworzone przez trafienie i op?aty; bez s?ownik?w gracza.</summary>
    internal static class MagiaEnchantReactionRules
    {
        internal static float Wound(float before, float after)
        {
            // The wound is how much health fell, with a negative 'after' treated as zero. Example:
            // 50 to 42 gives 8, and 50 to -5 gives 50. A starting value of zero or less, or any
            // non-finite input, gives 0.
            if (MagiaItemEnergyRules.Finite(before) && MagiaItemEnergyRules.Finite(after) && before > 0f) return System.Math.Max(0f, before - System.Math.Max(0f, after));
            return 0f;
        }
        /// <summary>
        /// Swaps the arguments, so a rise in health counts as recovery. Example: 40 to 46 gives 6,
        /// and any drop gives 0.
        /// </summary>
        internal static float Recovered(float before, float after) { return Wound(after, before); }
        internal static bool AnsuzArmourNeeded(bool moving, bool crouching, bool amuletQuiet, bool newMode)
        {
            // Armour Ansuz is needed only while moving or crouching. In the new mode it is needed
            // regardless of whether the amulet is quieting.
            return (moving || crouching) && (newMode || !amuletQuiet);
        }
        /// <summary>
        /// Returns the damage share limited by the room left under the cap. Example: damage 20,
        /// share 0.3, cap 8, used 5 gives min(6, 3) = 3. Any non-finite or out-of-range input gives
        /// 0.
        /// </summary>
        internal static float Portion(float damage, float share, float cap, float used)
        {
            if (MagiaItemEnergyRules.Finite(damage) && MagiaItemEnergyRules.Finite(share) && MagiaItemEnergyRules.Finite(cap) && MagiaItemEnergyRules.Finite(used) &&
                damage > 0f && share > 0f && cap > 0f && used >= 0f) return System.Math.Min(damage * share, System.Math.Max(0f, cap - used));
            return 0f;
        }
        internal static bool Receipt(long sender, long owner, bool fresh, bool sameTarget, bool samePlayer)
        { return sender != 0L && sender == owner && fresh && sameTarget && samePlayer; }
        internal static float AvailableGift(float wanted, float charge)
        {
            // Limits the wanted amount to the available charge and never returns less than zero.
            // Example: wanted 6 with charge 4 gives 4.
            if (MagiaItemEnergyRules.Finite(wanted) && MagiaItemEnergyRules.Finite(charge)) return System.Math.Max(0f, System.Math.Min(wanted, charge));
            return 0f;
        }
    }

    /// <summary>0.40.493: po?czy odzysk, wsparcie, dar, ?ledzenie i defensyw? w jeden porz?dek.</summary>
    internal static class MagiaEnchantReactions
    {
        private static ConfigEntry<bool> s_cfg;
        /// <summary>
        /// Reactions require the policy switch as well as their own, and each switch counts as on
        /// until bound.
        /// </summary>
        internal static bool On { get { return MagiaEnchantPolicy.On && (s_cfg == null || s_cfg.Value); } }
        internal static void Bind(ConfigFile cfg)
        {
            s_cfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "ZaklinanieReakcjeV1",
                true, new ConfigDescription("0.40.493: faktyczna rana i wspólny limit odzysku na atak, dar z zapasu broni Gebo, współpraca Ansuz, krwawienie broni Uruz, utrata śledzenia przez Sowilo, kontra Tiwaz, pomoc Mannaz i czuwanie Othala. Wyłączenie przywraca wcześniejsze działania.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
        internal static void Apply(HarmonyLib.Harmony harmony) { MagiaWoundRecovery.Apply(harmony); MagiaEnchantTactics.Apply(harmony); }
    }
}
