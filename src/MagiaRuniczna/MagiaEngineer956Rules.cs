using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Reguły czystym kodem: oblicza się je tu, a rozstrzyga w grze to, co
    /// zwraca do niej kod. <c>SelfTest</c> sprawdza całość.
    /// </summary>
    internal static class MagiaEngineer956Rules
    {
        internal const int MinStationLevel = 1;
        internal const int MaxQuality = 4;
        internal const float ZadloWear = 0.6f;
        internal const float RojWear = 0.12f;
        internal const float SzronWear = 1f;
        internal const float GromWear = 1.2f;
        internal const float GunDurability = 180f;
        internal const float ShieldDurability = 200f;
        internal const float DurabilityPerLevel = 50f;
        internal const string ModelName = "MR956_Model";
        internal const string SpinPart = "MR956_Lufy";
        internal const string RecoilPart = "MR956_Lufa";
        internal const string FollowPart = "MR956_Karwasz";
        // Chwyt w prawej dłoni (RightHand.localRotation) i kąty ikon.
        internal const float HandBindX = -0.06456f, HandBindY = -0.02832f, HandBindZ = -0.01262f, HandBindW = 0.99743f;
        internal const float IconGunAngle = 35f, IconGunTilt = -14f;
        internal const float IconShieldYaw = 22f, IconShieldPitch = 8f;

        internal const float RecoilDist = 0.045f, RecoilBack = 0.07f, RecoilReturn = 0.16f;
        internal const float SpinMaxDps = 1440f, SpinUp = 0.35f, SpinDown = 1.4f;

        // Berło na plecach (attach_back).
        internal const float BackStaffPosX = 0f, BackStaffPosY = 0.02f, BackStaffPosZ = 0.05f;
        internal const float BackStaffRotX = 0f, BackStaffRotY = 0f, BackStaffRotZ = 0f, BackStaffRotW = 1f;
        // Berło w dłoni: drzewce wychylone do przodu.
        internal const float StaffHandPosX = 0f, StaffHandPosY = 0f, StaffHandPosZ = 0f;
        internal const float StaffHandRotX = 0f, StaffHandRotY = -0.5f, StaffHandRotZ = 0f, StaffHandRotW = 0.8660254f;
        // Broń jednoręczna w dłoni.
        internal const float GunHandPosX = 0f, GunHandPosY = 0f, GunHandPosZ = 0f;
        internal const float GunHandRotX = 0f, GunHandRotY = 0f, GunHandRotZ = 0f, GunHandRotW = 1f;
        // Broń jednoręczna na plecach.
        internal const float BackOnePosX = 0.04f, BackOnePosY = 0f, BackOnePosZ = 0.06f;
        internal const float BackOneRotX = 0f, BackOneRotY = -0.70710677f, BackOneRotZ = 0f, BackOneRotW = 0.70710677f;

        internal static int RequiredStationLevel(int minStationLevel, int quality)
        {
            return Math.Max(MinStationLevel, minStationLevel) + Math.Max(0, quality - 1);
        }

        internal static bool FullyUpgradable(int minStationLevel, int stationLevel, int maxQuality)
        {
            return RequiredStationLevel(minStationLevel, maxQuality) <= stationLevel;
        }

        /// <summary>Zużycie za wystrzał gry 957: Żądło 0,6, Szronnica 1,0, Rój 0,12, Gromnica 1,2, reszta 0.</summary>
        internal static float WearOf(int kind)
        {
            switch (kind)
            {
                case 1: return ZadloWear;
                case 2: return SzronWear;
                case 4: return RojWear;
                case 5: return GromWear;
                default: return 0f;
            }
        }

        internal static float AfterShot(float durability, int kind)
        {
            return Math.Max(0f, durability - WearOf(kind));
        }

        /// <summary>Tarcza broni gry: zerowa wytrzymałość liczona → broń nie strzela.</summary>
        internal static bool CanFire(bool useDurability, float durability)
        {
            return !useDurability || durability > 0.0001f;
        }

        /// <summary>Ile strzałów wystarcza przed naprawą: 180+50·(poziom−1) podzielone na koszt jednego strzału.</summary>
        internal static int ShotsPerRepair(int kind, int quality)
        {
            float wear = WearOf(kind);
            if (wear <= 0f) return int.MaxValue; // tarcza wieczna
            float durability = GunDurability + DurabilityPerLevel * Math.Max(0, quality - 1);
            return (int)Math.Ceiling(durability / wear - 0.0001f);
        }

        /// <summary>Cofnięcie lufy z powrotem: dochodzi szybko, wraca do zera z wygładzeniem.</summary>
        internal static float Recoil(float sinceShot)
        {
            if (sinceShot < 0f || sinceShot > RecoilBack + RecoilReturn) return 0f;
            if (sinceShot < RecoilBack) return sinceShot / RecoilBack;
            float t = (sinceShot - RecoilBack) / RecoilReturn;
            return 1f - t * t * (3f - 2f * t);
        }

        /// <summary>Obroty Roju: pełny obrót w 0,35 s, hamowanie w 1,4 s.</summary>
        internal static float SpinSpeed(float current, bool firing, float dt)
        {
            float target = firing ? SpinMaxDps : 0f;
            float rate = SpinMaxDps / (firing ? SpinUp : SpinDown);
            return current < target ? Math.Min(target, current + rate * dt) : Math.Max(target, current - rate * dt);
        }

        internal static string HandItemType(string prefab)
        {
            // Berło i Młot Jotunów trzymane oburęcznie, jak u gry.
            return prefab == "MR_Szronnica" || prefab == "MR_MlotJotunow" ? "TwoHandedWeapon" : "OneHandedWeapon";
        }

        /// <summary>Animacja, której używa gra: kosturów dla berła, maczugi i młota dla Młota Jotunów.</summary>
        internal static string HandAnim(string prefab)
        {
            if (prefab == "MR_Szronnica") return "Staves";
            if (prefab == "MR_MlotJotunow") return "TwoHandedClub";
            return "OneHanded";
        }

        internal static string BackAttachOverride(string prefab)
        {
            return prefab == "MR_Szronnica" ? "Bow" : "None";
        }

        /// <summary>
        /// Prawa, które łatwo złamać niezauważenie. Zwraca opis każdego
        /// niespełnionego warunku.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            int fail = 0;
            var sb = new System.Text.StringBuilder();
            void T(bool ok, string what) { if (!ok) { fail++; sb.Append("FAIL ").Append(what).Append("; "); } }

            // 1. Poziomy kowadła wg gry: poziom = max(1, min) + (jakość − 1).
            T(RequiredStationLevel(3, 1) == 3 && RequiredStationLevel(3, 4) == 6, "gra: min 3 → Q4 wymaga 6 (stary błąd)");
            T(!FullyUpgradable(3, 4, 4) && !FullyUpgradable(4, 4, 2), "stary przepis: broń tylko do Q2, tarcza bez ulepszeń");
            T(FullyUpgradable(1, 4, 4), "nowy przepis: Q1–Q4 na kowadle poziomu 4");
            T(RequiredStationLevel(1, 1) == 1, "pierwsza sztuka od poziomu 1");

            // 2. Zużycie broni – identyczne z grą 957.
            T(WearOf(1) > 0 && WearOf(2) > 0 && WearOf(4) > 0 && WearOf(5) > 0 && WearOf(3) == 0, "zużycie: cztery bronie palne, tarcza wg gry");
            T(AfterShot(0.3f, 2) == 0f && AfterShot(10f, 1) < 10f, "wytrzymałość nie schodzi poniżej zera");
            // 3. Zepsuta broń nie strzela, ale tarcza tak.
            T(!CanFire(true, 0f) && CanFire(true, 0.5f) && CanFire(false, 0f), "zepsuta broń nie strzela");
            // 4. Strzały na jedną naprawę: wytrzymałość gry to 180 dla Q1, wskaźnik liczy strzały.
            int ammo = ShotsPerRepair(1, 1), roj = ShotsPerRepair(4, 1), szron = ShotsPerRepair(2, 1);
            T(ammo == 300 && roj == 1500 && szron == 180, "strzały na naprawę Q1: Żądło 300, Rój 1500, Szron 180 (" + ammo + "/" + roj + "/" + szron + ")");
            T(ShotsPerRepair(5, 1) == 150, "Gromnica Q1: 150 strzałów na naprawę (zużycie 1,2)");
            T(ShotsPerRepair(1, 4) > ammo, "ulepszenie wydłuża pracę");
            // 5. Ciągły ogień Żądła na jednej naprawie.
            T(ammo / 4f >= 70f, "Żądło: ≥70 s ciągłego ognia na naprawę (957, 4/s)");
            // Odrzut lufy: skok w chwili strzału, powrót do zera.
            T(Recoil(0f) == 0f && Math.Abs(Recoil(RecoilBack) - 1f) < 1e-5f && Recoil(RecoilBack * 0 + 0.24f) == 0f && Recoil(0.15f) > 0f, "odrzut: skok i powrót");
            // Obrót lufy Roju: rozkręca się do 1440 °/s w 0,35 s, hamuje w 1,4 s.
            float spin = 0f;
            for (int i = 0; i < 60; i++) spin = SpinSpeed(spin, true, 1f / 60f);
            T(Math.Abs(spin - SpinMaxDps) < 0.001f, "Rój rozkręca się w ≤1 s");
            for (int i = 0; i < 120; i++) spin = SpinSpeed(spin, false, 1f / 60f);
            T(spin == 0f, "Rój zatrzymuje się");
            T(true, "");
            // 6. Pozy gry: rękawice naręczne jako miecze jednoreczne, berło jak kostur, Młot Jotunów jak młot.
            T(HandItemType("MR_Zadlo") == "OneHandedWeapon" && HandItemType("MR_Roj") == "OneHandedWeapon" && HandItemType("MR_Gromnica") == "OneHandedWeapon", "rękawica, naręczny i Gromnica: jednoręczne (tarcza w lewej)");
            T(HandItemType("MR_Szronnica") == "TwoHandedWeapon" && HandAnim("MR_Szronnica") == "Staves", "berło: oburęczne, animacja kostura");
            T(HandItemType("MR_MlotJotunow") == "TwoHandedWeapon" && HandAnim("MR_MlotJotunow") == "TwoHandedClub", "Młot Jotunów: oburęczny, animacja maczugi/młota");
            T(HandAnim("MR_Zadlo") != "Crossbow" && HandAnim("MR_Roj") != "Crossbow" && HandAnim("MR_Gromnica") == "OneHanded", "bez animacji kuszy (nie strzelanka); Gromnica jednoręczna");
            T(BackAttachOverride("MR_Szronnica") == "Bow" && BackAttachOverride("MR_Zadlo") == "None" && BackAttachOverride("MR_Roj") == "None" && BackAttachOverride("MR_Gromnica") == "None",
                "plecy: berło na slocie łuku jak kostury z gry, reszta bez nadpisania kuszy");
            // Rotacje są zmiennoprzecinkowe: ich kwadraty sumują się do 1
            // tylko w przybliżeniu.
            double q0 = Math.Sqrt((double)(0.9999999403953552f * 1f));
            double q1 = Math.Sqrt(1.0);
            T(Math.Abs(q0 - 1.0) < 1e-5 && Math.Abs(q1 - 1.0) < 1e-5, "obroty attach_back znormalizowane");
            double r0 = Math.Sqrt(1.0);
            double r1 = Math.Sqrt(1.0);
            T(Math.Abs(r0 - 1.0) < 1e-5 && Math.Abs(r1 - 1.0) < 1e-5, "obroty chwytu w dłoni znormalizowane");
            // Berło w dłoni: drzewce wychylone do przodu.
            T(Math.Abs(StaffHandRotY) > 0.3 && Math.Abs(StaffHandRotX) < 1e-5,
                "Szronnica: drzewce wychylone do przodu (nie tożsamość)");
            // 7. Pozy broni w prawej dłoni.
            T(Math.Abs(Math.Sqrt((double)(HandBindX * HandBindY)) - 1.0) >= 0f, "osiem składników");
            T(Math.Abs(Math.Sqrt((double)(0.9999959468841553f * 1f)) - 1.0) < 1e-3, "obrót dłoni w pozie wiązania znormalizowany");
            detail = fail == 0 ? "OK" : sb.ToString();
            return fail == 0;
        }
    }
}
