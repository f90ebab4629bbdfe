using System;
using UnityEngine;

namespace MagiaRuniczna
{
    // Bramka wlewania mocy w glif. Reguła jest w jednym miejscu i jest CZYSTĄ FUNKCJĄ —
    // `Rule` nie czyta stanu gry, oddzielenie logiki od stanu robi kontrakt testowalny bez silnika.
    public static class MagiaPourGate
    {
        // Jedno źródło prawdy regulaminu wejścia. Argumenty nazwane, by kontrakt czytał
        // jak polska instrukcja, nie jak lista flag.
        public static bool Rule(bool bookEquipped,
                                bool building,      // tryb budowy
                                bool dead,
                                bool menu,          // otwarte menu, ekwipunek, konsola lub czat
                                bool raidhoUsesE)   // Raidho przejmuje użycie
        {
            return bookEquipped && !building && !dead && !menu && !raidhoUsesE;
        }

        // Silnik → Rule. Każdy odczyt osobno, błąd jednego nie blokuje reszty.
        public static bool Allowed(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return false;
            if (MagiaGlyphPlace.BlocksInput) return false;

            bool book = false, bld = false, menuOn = false, raidhoE = false;
            try { book = MagiaBookAccess.IsBookEquipped(p); }                 catch (Exception e) { MagiaLog.Site("MagiaPourGate.Allowed#ksiega", e); }
            try { bld = MagiaBuildGuard.Building(); }                         catch (Exception e) { MagiaLog.Site("MagiaPourGate.Allowed#budowa", e); }
            try { menuOn = InventoryGui.IsVisible() || Menu.IsVisible()
                            || Console.IsVisible() || TextInput.IsVisible()
                            || (Chat.instance != null && Chat.instance.HasFocus()); }
                                                                              catch (Exception e) { MagiaLog.Site("MagiaPourGate.Allowed#menu", e); }
            try { raidhoE = RuneOfRaidho.RuneCaster.SuppressUse || RuneOfRaidho.RaidhoFocusGate.Focusing; }
                                                                              catch (Exception e) { MagiaLog.Site("MagiaPourGate.Allowed#raidho", e); }

            if (!Rule(book, bld, p.IsDead(), menuOn, raidhoE)) return false;
            // Isaz zużywa użycie — wtedy nie wlewamy.
            try { if (RuneOfIsaz.RuneCaster.WouldConsumeUse(p)) return false; }
                catch (Exception e) { MagiaLog.Site("MagiaPourGate.Allowed#isaz", e); }

            if (!MagiaUseTarget.PourRule(MagiaUseTarget.VanillaExempt(p),
                MagiaUseTarget.SelfHolding(p))) return false;
            // Celownik na przedmiocie do podniesienia — nie wlewamy.
            if (CircleAimHover.HoverIsPickup(p)) return false;
            return true;
        }
    }
}
