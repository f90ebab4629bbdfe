/*
 * Provides the enchanting rules as readable text plus small helpers: an admin-only config switch,
 * the Y or eitr unit label, per-rune cost and condition notes, and status strings for enchanted
 * items and amulets. It also holds two routines that pass energy to other equipped amulets.
 * FlowMode mirrors MagiaEnergy.FlowOn and decides whether the texts speak of Y or eitr. On is true
 * until Bind has run, and afterwards follows the config value; MagiaEnchantReactions combines it
 * with its own switch. Both feed routines walk MagiaEnchantEffects.Equipped in order and size each
 * gift through MagiaItemEnergyRules.Gift.
 */
using System;
using BepInEx.Configuration;

namespace MagiaRuniczna
{
    /// <summary>Jawne zasady zaklinania: opisy kosztów i warunków działania, stany przedmiotów oraz przekazywanie
    /// energii innym noszonym amuletom.</summary>
    internal static class MagiaEnchantPolicy
    {
        private static ConfigEntry<bool> s_cfg;
        internal static bool FlowMode => MagiaEnergy.FlowOn;
        internal static string Unit => FlowMode ? " Y" : " eitru";

        /// <summary>
        /// Before Bind runs, s_cfg is null, so the rules count as on.
        /// </summary>
        internal static bool On => s_cfg == null || s_cfg.Value;

        internal static void Bind(ConfigFile cfg)
        {
            // The default is true, and IsAdminOnly marks the entry as editable only by an admin in
            // the configuration manager.
            s_cfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "ZaklinanieCzytelneV1", true,
                new ConfigDescription("0.40.488: pełny koszt efektów broni, ochrona od pierwszego trafienia, Gebo na broni ładuje inne noszone przedmioty przy systemie przepływu oraz jawne warunki działania. Wyłączenie przywraca wcześniejsze zasady zaklinania.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// These runes' weapon notes get the extra sentence about an existing status taking
        /// priority.
        /// </summary>
        internal static bool UsesStatus(int rune) => rune == 8 || rune == 0 || rune == 5 || rune == 7 || rune == 18 || rune == 12;

        internal static string Notes(int rune, int scope)
        {
            // Weapon notes (scope 1) with reactions on: runes 17 and 21 (21 only in flow mode) get
            // their own texts; other weapon runes fall through to the flat 0.5 cost text.
            if (scope == 1 && MagiaEnchantReactions.On)
            {
                if (rune == 17) return "Odzysk z faktycznej rany po bloku i pancerzu. Jeden atak ma wspólny limit 8 zdrowia dla wszystkich celów i koszt 0,5 Y, tylko gdy nastąpi leczenie. Berkano wzmacnia leczenie. Potwierdza właściciel trafionej postaci.";
                if (rune == 21 && FlowMode) return "Dar pochodzi z zapasu tej broni. Jeden atak przekazuje najwyżej 6 Y łącznie i kosztuje dodatkowe 0,5 Y za skuteczny dar. Pełni odbiorcy i brak potwierdzonej rany zwracają opłatę.";
            }
            if (scope == 1) return "Pełny koszt: " + 0.5f.ToString("0.##") + (FlowMode ? " Y" : " zasobu") + " za uruchomiony efekt. Nieudane losowanie nie zużywa energii." + (UsesStatus(rune) ? " Status niesiony już przez broń lub pocisk ma pierwszeństwo; wtedy status runy nie jest nakładany i nie pobiera opłaty." : "");
            // Only scope 2 gets a condition text; any other scope besides 1 returns an empty
            // string.
            if (scope != 2) return "";
            // The rune is narrowed to a byte before the enum cast. Runes without a case fall to
            // the generic threat condition.
            var id = (MagiaRuneId)(byte)rune;
            string condition;
            switch (id)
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
            // Every scope 2 note ends with the same sentence about the same rune on several armour
            // pieces.
            return "Warunek: " + condition + " Ta sama runa na kilku częściach zbroi działa raz i pobiera energię z jednego elementu.";
        }

        internal static string State(ItemDrop.ItemData item)
        {
            // Checks run in order and the first match wins. Weapons report readiness from
            // WeaponReady whether or not they are equipped; other items must be equipped, then
            // report whether ArmourOn holds for their rune.
            if (!MagiaEnchant.Has(item)) return "Bez zaklęcia";
            if (MagiaEnchant.ChargeOf(item) <= 0f) return "Brak energii";
            if (MagiaEnchant.Scope(item) == 1)
                return MagiaEnchant.WeaponReady(item) ? "Gotowe — efekt wymaga trafienia lub zabicia zgodnie z opisem" : "Za mało energii na pełny efekt";
            if (!item.m_equipped) return "Załóż przedmiot, aby działał";
            if (!MagiaEnchantEffects.ArmourOn((MagiaRuneId)(byte)MagiaEnchant.RuneOf(item))) return "Gotowe — oczekuje na warunek działania";
            return "Warunek działania spełniony";
        }

        internal static string AmuletState(ItemDrop.ItemData item)
        {
            if (item == null || !item.m_equipped) return "Oczekuje na założenie";
            if (!MagiaAmuletWear.IsOn(item)) return "Wyłączony";
            if (MagiaAmulet.ChargeOf(item) <= 0f) return "Brak energii";
            // A different worn amulet that is equipped, switched on, charged and carries the same
            // rune takes precedence, so this item is reported as waiting without spending energy.
            var other = MagiaAmuletWear.WornAmuletOf(Player.m_localPlayer);
            if (other != null && !ReferenceEquals(other, item) && other.m_equipped && MagiaAmuletWear.IsOn(other)
                && MagiaAmulet.ChargeOf(other) > 0f && MagiaAmulet.RuneOf(other) == MagiaAmulet.RuneOf(item))
                return "Oczekuje bez zużycia — ta sama runa działa z amuletu";
            return "Włączony — działanie zgodnie z opisem";
        }

        internal static float FeedOtherWornConserved(Player player, ItemDrop.ItemData source, float offer)
        {
            // Moves up to offer energy from source's enchantment charge into other equipped
            // amulets with a rune index of 0–23, and returns what the recipients actually gained.
            if (player == null || source == null || !MagiaItemEnergyRules.Finite(offer) || offer <= 0f) return 0f;
            float granted = 0f;
            foreach (var item in MagiaEnchantEffects.Equipped(player))
            {
                // Stops once the whole offer has been granted.
                if (granted >= offer) break;
                if (item == null || !item.m_equipped || ReferenceEquals(item, source) || !MagiaAmulet.IsAmulet(item)
                    || MagiaAmulet.RuneOf(item) < 0 || MagiaAmulet.RuneOf(item) >= 24) continue;
                float before = MagiaAmulet.ChargeOf(item);
                float wanted = MagiaItemEnergyRules.Gift(before, MagiaAmulet.CapacityOf(item), offer - granted);
                // Also capped by source's current charge, which falls as earlier recipients are
                // served.
                float send = Math.Min(MagiaEnchant.ChargeOf(source), wanted);
                if (send <= 0f) continue;
                // The amount is debited before SetCharge. The finally block then refunds whatever
                // the amulet did not really gain, so source ends reduced by exactly the amulet's
                // gain even if SetCharge throws or clamps. For example, if source has 5 and Gift
                // allows 2, send is 2; should the amulet gain only 1.5, source ends at 3.5.
                MagiaEnchant.SetCharge(source, MagiaEnchant.ChargeOf(source) - send);
                float accepted = 0f;
                try { MagiaAmulet.SetCharge(item, before + send); }
                catch (Exception ex) { MagiaLog.Site("Gebo.ItemGift", ex); }
                finally
                {
                    // The amulet's real gain, clamped to the range 0..send.
                    accepted = Math.Max(0f, Math.Min(send, MagiaAmulet.ChargeOf(item) - before));
                    MagiaEnchant.SetCharge(source, MagiaEnchant.ChargeOf(source) + send - accepted);
                    granted += accepted;
                }
                // Only a recipient that actually gained energy is marked as fed. A failure there
                // is logged and does not undo the transfer.
                if (accepted > 0f) { try { MagiaAmuletCharge.MarkFed(item, UnityEngine.Time.unscaledTime); } catch (Exception ex) { MagiaLog.Site("Gebo.ItemGiftMark", ex); } }
            }
            return granted;
        }

        /// <summary>Rozdawanie energii innym noszonym amuletom. Odbiorca dostaje najwyżej tyle, ile mu brakuje do pojemności.</summary>
        internal static float FeedOtherWorn(Player player, ItemDrop.ItemData source, float offer)
        {
            // Same recipient filter as the conserved variant, but here the offer itself is the
            // budget and only recipient charges are written. The return is offer minus what is
            // left; for example, if Gift grants 1 to the first amulet and 2 to the second from an
            // offer of 3, it returns 3.
            if (player == null || player.GetInventory() == null || !MagiaItemEnergyRules.Finite(offer) || offer <= 0f) return 0f;
            float remaining = offer;
            foreach (var item in MagiaEnchantEffects.Equipped(player))
            {
                if (remaining <= 0f) break;
                if (item == null || !item.m_equipped || ReferenceEquals(item, source) || !MagiaAmulet.IsAmulet(item)
                    || MagiaAmulet.RuneOf(item) < 0 || MagiaAmulet.RuneOf(item) >= 24) continue;
                float before = MagiaAmulet.ChargeOf(item);
                float granted = MagiaItemEnergyRules.Gift(before, MagiaAmulet.CapacityOf(item), remaining);
                if (granted <= 0f) continue;
                MagiaAmulet.SetCharge(item, before + granted);
                MagiaAmuletCharge.MarkFed(item, UnityEngine.Time.unscaledTime);
                remaining -= granted;
            }
            return offer - remaining;
        }
    }
}
