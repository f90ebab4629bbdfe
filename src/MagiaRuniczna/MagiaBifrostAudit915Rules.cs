/*
 * Validates the stored circle link on the pedestal, guards the pedestal with a single owner lock
 * that expires, checks that repeated fills reach the maximum, and vets the names and shaders of
 * the cloud effects. A link counts only with a ZDO, an object that looks like a ring, and a
 * distance in range per MagiaBifrostPedestalRules.InLinkRange. ShouldClearStaleLink, CircleValue
 * and the map-opening checks build on that. The lock is a pair: owner id and expiry in
 * milliseconds, created by BusyUntil and read by PedBusy and BusyExpired. SelfTest runs the cases
 * in order and stops at the first failure.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// 915: stary relai bez ZDO → brak w zasięgu, mapa tylko z żywym kręgiem 6 m,
    /// jeden serwerowy zamek piedestału z wygaśnięciem, panel bez paska Skok,
    /// własne nazwy i shader FX chmury (bez Valheim Cloud).
    /// </summary>
    internal static class MagiaBifrostAudit915Rules
    {
        /// <summary>
        /// Lock lifetime: BusyUntil adds 2000 ms to the current time.
        /// </summary>
        internal const long BusyTtlMs = 2000L;
        internal const float CloudMaxParticleSize = 0.10f;

        /// <summary>
        /// None of these effect names may contain "cloud", "chmura" or "fogcloud" in any case;
        /// SelfTest checks all five with CloudFxNameSafe.
        /// </summary>
        internal const string CloudRootName = "RaidhoPadFx";
        internal const string CloudBodyName = "RaidhoPadFx_pad";
        internal const string CloudWispName = "RaidhoPadFx_wisp";
        internal const string CloudBurstName = "RaidhoPadFx_burst";
        internal const string CloudTrailName = "RaidhoPadFx_trail";

        internal const string StaleMapMessage =
            "Brak kręgu w zasięgu (6 m) albo powiązanie jest nieaktualne.";
        internal const string BusyMessage =
            "Ktoś właśnie obsługuje piedestał.";

        internal static bool LinkValid(bool hasZdo, bool looksLikeRing, float dist)
        {
            // A missing ZDO or an object that is not ring-like fails before the distance is
            // checked. SelfTest expects 3 m and 6 m to be valid, and 6.2 m and 21.9 m to be
            // invalid.
            if (!hasZdo || !looksLikeRing) return false;
            return MagiaBifrostPedestalRules.InLinkRange(dist);
        }

        /// <summary>Stary relai w świecie, ale panel nie ma TargetZdoId → stan połączenia unieważniony.</summary>
        internal static bool ShouldClearStaleLink(bool keysSet, bool hasZdo, bool looksLikeRing, float dist)
        {
            // Only a link whose keys are set can be cleared. An empty link is left alone even
            // though it is not valid.
            if (!keysSet) return false;
            return !LinkValid(hasZdo, looksLikeRing, dist);
        }

        internal static string CircleValue(bool keysSet, bool valid, bool havePos, float dist)
        {
            // An invalid link shows the same text as 914 UnlinkedValue, whatever the distance.
            // Example: a link at 21.9 m shows "brak w zasięgu".
            if (!valid) return "brak w zasięgu";
            // Panel pokazuje połączony tylko gdy link ustawiony i faktyczna odległość ≤ 6 m (valid).
            return MagiaBifrostAudit914Rules.CircleValue(true, havePos, dist);
        }

        internal static bool CanOpenMapFromStoredLink(bool linkValid, bool hasLivePiece)
        {
            // A valid stored link alone is not enough; the ring must also exist as a live piece.
            return linkValid && hasLivePiece;
        }

        /// <summary>Brak sensownego ZDO, ale niosemy żywy krąg w zasięgu → można otworzyć mapę po aktualizacji celu.</summary>
        internal static bool CanOpenMapFromNearby(bool storedOk, bool nearbyLiveInRange)
        {
            // The nearby ring is used only when the stored link fails, so a working stored link
            // takes precedence.
            return !storedOk && nearbyLiveInRange;
        }

        internal static bool PedBusy(long whoPid, long untilMs, long nowMs, long askPid)
        {
            // The lock is free when it has no owner (pid 0) or its expiry is at or before now.
            if (whoPid == 0 || untilMs <= nowMs) return false;
            // The owner is never blocked by its own lock. An asker id of 0 never matches an owner,
            // since owner 0 already returned. Example: (7, 200, 100, 8) is busy, (7, 200, 100, 7)
            // is not.
            if (askPid != 0 && askPid == whoPid) return false;
            return true;
        }

        internal static long BusyUntil(long nowMs)
        {
            return nowMs + BusyTtlMs;
        }

        internal static bool BusyExpired(long untilMs, long nowMs)
        {
            // Expiry is inclusive: at exactly untilMs the lock counts as expired, matching
            // PedBusy.
            return untilMs <= nowMs;
        }

        /// <summary>Kolejny kliknięcia +1/+10/Wszystko: tylko gdy nie mamy zamka, albo ten sam stack.</summary>
        internal static bool NextFillAllowed(bool lockHeld, bool lockCleared, int stock, int max, int want)
        {
            // A held lock blocks further fills until it has been cleared.
            if (lockHeld && !lockCleared) return false;
            if (stock >= max) return false;
            // A full pedestal blocks fills. Otherwise the fill is allowed only if FillAmount would
            // move at least one unit.
            return MagiaBifrostPedestalRules.FillAmount(stock, max, want) > 0;
        }

        /// <summary>Symulacja: powtarzaj wpłatę aż do max (bez zmiany rules +1/+10 — ten sam krok na serwerze).</summary>
        internal static bool CanRepeatFillToMax(int start, int max, int step)
        {
            // There is nothing to simulate for a non-positive step or max, or for a stock that is
            // already full, so these give false. This is why (200, 200, 1) fails in SelfTest.
            if (step <= 0 || max <= 0 || start >= max) return false;
            int stock = start;
            int iter = 0;
            while (stock < max)
            {
                int take = MagiaBifrostPedestalRules.FillAmount(stock, max, step <= 0 ? max : step);
                // Stops with false if a step would add nothing or fail to raise the stock, which
                // would otherwise loop forever.
                if (take <= 0) return false;
                int after = MagiaBifrostPedestalRules.AfterFill(stock, max, take);
                if (after <= stock) return false;
                stock = after;
                iter++;
                // A hard cap of 10000 iterations ends the loop even if the rules keep making
                // progress too slowly.
                if (iter > 10000) return false;
            }
            // True only when the stock lands exactly on max, not above it.
            return stock == max;
        }

        internal static bool CloudNameLooksLikeWeather(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // The match is case-insensitive, so "FogClouds" and "RaidhoChmura_chmura" both count
            // as weather names. Any name containing "cloud" matches.
            string n = name.ToLowerInvariant();
            if (n == "cloud" || n == "fogclouds") return true;
            if (n.IndexOf("cloud", StringComparison.Ordinal) >= 0) return true;
            if (n.IndexOf("chmura", StringComparison.Ordinal) >= 0) return true;
            if (n.IndexOf("fogcloud", StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        internal static bool CloudFxNameSafe(string name)
        {
            // Empty or null names are rejected, as are weather-like names. "RaidhoPadFx_pad"
            // passes.
            return !string.IsNullOrEmpty(name) && !CloudNameLooksLikeWeather(name);
        }

        internal static bool ShaderIsSpritesDefault(string shaderName)
        {
            // Case-insensitive substring, so any path containing "Sprites/Default" matches. Null
            // gives false.
            return shaderName != null
                && shaderName.IndexOf("Sprites/Default", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Preferowany shader chmury — nie Sprites/Default (czarny kwadrat), nie weather.</summary>
        internal static bool PreferParticleShader(string shaderName)
        {
            // Sprites/Default is rejected before the "Particle" test. Example: "Legacy
            // Shaders/Particles/Alpha Blended" passes because it contains "Particle".
            if (string.IsNullOrEmpty(shaderName) || ShaderIsSpritesDefault(shaderName)) return false;
            return shaderName.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool PanelShowsJumpCostStrip()
        {
            return false;
        }

        internal static bool SelfTest(out string why)
        {
            why = "";
            // Ties the shared link range to 6 m, because StaleMapMessage and the LinkValid cases
            // assume it.
            if (Math.Abs(MagiaBifrostPedestalRules.LinkRange - 6f) > 0.001f)
            {
                why = "limit powiązania 6 m"; return false;
            }
            if (!LinkValid(true, true, 3f) || !LinkValid(true, true, 6f))
            {
                why = "krąg w 6 m jest ważny"; return false;
            }
            // Incydent: stary world relai 21,9 m nadal był wykrywany i otwierał mapę.
            if (LinkValid(true, true, 21.9f) || LinkValid(true, true, 6.2f))
            {
                why = "21,9 m nie jest ważnym powiązaniem"; return false;
            }
            if (LinkValid(false, true, 2f) || LinkValid(true, false, 2f))
            {
                why = "brak ZDO albo nie-krąg"; return false;
            }
            if (!ShouldClearStaleLink(true, true, true, 21.9f))
            {
                why = "stary link 21,9 m trzeba zerwać"; return false;
            }
            if (ShouldClearStaleLink(true, true, true, 2.2f) || ShouldClearStaleLink(false, false, false, 0f))
            {
                why = "ważnego albo pustego linku nie zrywamy"; return false;
            }
            if (CircleValue(true, false, true, 21.9f) != "brak w zasięgu")
            {
                why = "panel nie pokazuje połączony przy 21,9 m"; return false;
            }
            if (CircleValue(true, true, true, 3f).IndexOf("3,0", StringComparison.Ordinal) < 0)
            {
                why = "ważny krąg pokazuje odległość"; return false;
            }
            if (CanOpenMapFromStoredLink(true, false) || !CanOpenMapFromStoredLink(true, true))
            {
                why = "mapa z zapisanego linku wymaga żywej instancji"; return false;
            }
            if (!CanOpenMapFromNearby(false, true) || CanOpenMapFromNearby(true, true))
            {
                why = "mapa z pobliskiego kręgu gdy zapisany link nie działa"; return false;
            }
            if (StaleMapMessage.IndexOf("6 m", StringComparison.Ordinal) < 0)
            {
                why = "komunikat mapy"; return false;
            }
            // Lock cases in order: no owner, an expired lock, the owner asking, and another player
            // asking. Only the last one blocks.
            if (PedBusy(0, 10, 1, 2))
            {
                why = "pusty zamek nie blokuje"; return false;
            }
            if (PedBusy(7, 100, 200, 8))
            {
                why = "wygasły zamek nie blokuje"; return false;
            }
            if (PedBusy(7, 200, 100, 7))
            {
                why = "właściciel zamka nie jest blokowany"; return false;
            }
            if (!PedBusy(7, 200, 100, 8))
            {
                why = "inny gracz jest blokowany"; return false;
            }
            if (BusyUntil(1000L) != 3000L)
            {
                why = "ttl zamka 2 s"; return false;
            }
            if (!BusyExpired(100L, 100L) || BusyExpired(200L, 100L))
            {
                why = "wygaśnięcie zamka"; return false;
            }
            // A held lock that has not been cleared blocks +1 even with plenty of room (stock 10
            // of 200).
            if (NextFillAllowed(true, false, 10, 200, 1))
            {
                why = "zamek bez zwrotu blokuje kolejne +1"; return false;
            }
            if (!NextFillAllowed(true, true, 10, 200, 1) || !NextFillAllowed(false, true, 10, 200, 10))
            {
                why = "po zdjęciu zamka +1/+10 działa"; return false;
            }
            // Symulacja przytrzymania +1 i +10 do 200.
            if (!CanRepeatFillToMax(0, 200, 1) || !CanRepeatFillToMax(0, 200, 10))
            {
                why = "+1 i +10 muszą dać się powtarzać do 200"; return false;
            }
            // A step of 200 from 50 stands for "Wszystko" and must fill to 200. A full pedestal
            // must not be fillable.
            if (!CanRepeatFillToMax(50, 200, 200) || CanRepeatFillToMax(200, 200, 1))
            {
                why = "Wszystko dopełnia do 200, pełny magazyn nic nie doda"; return false;
            }
            if (PanelShowsJumpCostStrip())
            {
                why = "panel bez paska Skok"; return false;
            }
            if (!CloudFxNameSafe(CloudBodyName) || !CloudFxNameSafe(CloudRootName)
                || !CloudFxNameSafe(CloudWispName) || !CloudFxNameSafe(CloudBurstName)
                || !CloudFxNameSafe(CloudTrailName))
            {
                why = "nazwy FX chmury nie mogą przypominać pogody"; return false;
            }
            if (!CloudNameLooksLikeWeather("RaidhoChmura_chmura") || !CloudNameLooksLikeWeather("cloud")
                || !CloudNameLooksLikeWeather("FogClouds"))
            {
                why = "stare nazwy chmury są rozpoznawane jako pogoda"; return false;
            }
            if (PreferParticleShader("Sprites/Default") || !PreferParticleShader("Legacy Shaders/Particles/Alpha Blended"))
            {
                why = "shader cząstek, nie Sprites/Default"; return false;
            }
            why = "915: link 6 m, mapa, zamek właściciela, +1 do 200, bez paska Skok, FX chmury bez weather/fill-screen";
            return true;
        }
    }
}
