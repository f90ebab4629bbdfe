using System;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Reguły 92.3: ochrona lokalnie przesuniętego końca mostu, wygaszanie
    // słupów-duchów oraz synchronizacja yaw statku przez ZDO.

    internal static class MagiaBifrostReview923Rules
    {
        internal const float StalePillarMeters = 3f;

        /// <summary>
        /// Squared horizontal distance; callers compare it with a squared radius, so no square root
        /// is taken.
        /// </summary>
        private static float D2(float ax, float az, float bx, float bz)
        {
            float dx = (float)(ax - bx), dz = (float)(az - bz);
            return (float)(dx * dx + dz * dz);
        }
        // Ochrona wejścia: kto przesunął koniec, nie cofa się do lokalnego stanu.
        internal static bool KeepLocalMove(bool moved, float prevSrvX, float prevSrvZ,
                                           float inX, float inZ, float mergeMeters)
        {
            // A local move is kept only while the incoming server position stays within
            // mergeMeters of the previous one. A farther position, such as 40 m away with a 2.5 m
            // merge distance, wins.
            return moved && D2(prevSrvX, prevSrvZ, inX, inZ) <= mergeMeters * mergeMeters;
        }

        private static float D3(float ax, float ay, float az, float bx, float by, float bz)
        {
            float dx = (float)(ax - bx), dy = (float)(ay - by), dz = (float)(az - bz);
            return (float)(dx * dx + dy * dy + dz * dz);
        }
        // Duch = słup daleko od obu końców. Odległość liczona w 3D:
        // ten sam x,z na złej wysokości też jest duchem.
        internal static bool PillarIsStale(float px, float py, float pz, float ox, float oy, float oz,
                                           bool hasDest, float dx, float dy, float dz, float radius)
        {
            float r2 = radius * radius;
            // The pillar counts as alive if it is within radius of either end in 3D, so a pillar 3
            // m straight above an end is still alive.
            if (D3(px, py, pz, ox, oy, oz) <= r2) return false;
            // Without a destination only the origin can keep the pillar alive.
            if (hasDest && D3(px, py, pz, dx, dy, dz) <= r2) return false;
            return true;
        }

        // Lądowanie przesuwa ten koniec, który jest bliżej miejsca lądowania (w poziomie).
        internal static bool LandMovesOrigin(float toX, float toZ, float ox, float oz,
                                             float dx, float dz)
        {
            // Strict '<': on a tie, landing moves the destination, not the origin.
            return D2(toX, toZ, ox, oz) < D2(toX, toZ, dx, dz);
        }

        // -- yaw przez sieć ---------------------------------------------

        internal static float NormYaw(float deg)
        {
            // NaN marks "no value"; infinities are folded into NaN so callers test only NaN.
            if (float.IsNaN(deg) || float.IsInfinity(deg)) return float.NaN;
            float v = deg % 360f;
            // C# '%' keeps the sign of the dividend, so -90 % 360 = -90, then +360 gives 270.
            if (v < 0f) v += 360f;
            return v;
        }
        // Najkrótszą drogą: 350° → 10° to +20°, a nie -340°.
        internal static float DeltaYaw(float a, float b)
        {
            // The result lies in [-180, 180]; 350→10 gives -340 % 360 = -340, then +360 = +20.
            float d = (b - a) % 360f;
            if (d > 180f) d -= 360f;
            if (d < -180f) d += 360f;
            return d;
        }

        // Wysyłka yaw u właściciela: zmiana ≥ 2° albo co 0,25 s w locie; start i koniec lotu oraz pierwsza wartość zawsze.
        internal static bool ShouldSendYaw(float lastSent, float now, float lastAt, float t,
                                           bool flying, bool wasFlying)
        {
            // A change in flight state is always sent, even with no yaw yet, so the remote side
            // learns that landing or takeoff happened.
            if (flying != wasFlying) return true;            // start/koniec lotu
            if (!flying) return false;                       // w ziemi yaw nie idzie
            // NaN lastSent means nothing has been sent yet, so the first airborne frame always
            // sends.
            if (float.IsNaN(lastSent)) return true;          // pierwsza klatka
            return Math.Abs(DeltaYaw(lastSent, now)) >= 2f
                || t - lastAt >= 0.25f;
        }

        // Zdalny wygląd: tylko klient, który nie jest właścicielem, tylko w locie, tylko z prawdziwą wartością yaw.
        internal static bool RemoteApplies(bool isOwner, bool flying, float yaw)
        {
            return !isOwner && flying && !float.IsNaN(yaw);
        }

        // Wygładzenie yaw najkrótszą drogą, domyślnie 540°/s; bez bieżącej wartości przyjmuje cel od razu.
        internal static float SmoothYaw(float cur, float target, float dt, float degPerSec = 540f)
        {
            // Without a current value the target is taken as is, not normalized.
            if (float.IsNaN(cur)) return target;
            float delta = DeltaYaw(cur, target);
            // Negative dt is clamped to 0, so time going backwards never rotates the ship.
            float step = degPerSec * Math.Max(0f, dt);
            // Snap when the remaining turn fits in this frame's step; this avoids overshooting and
            // oscillating around the target.
            if (Math.Abs(delta) <= step) return NormYaw(target);
            return NormYaw(cur + Math.Sign(delta) * step);
        }

        // -- zbiór kontrolny ---------------------------------------------

        internal static bool SelfTest(out string why)
        {
            why = "";
            // Przesunięty koniec zostaje tylko, gdy wejście z serwera jest w jego pobliżu.
            if (!KeepLocalMove(true, 100f, 100f, 100f, 100f, 2.5f)
                || KeepLocalMove(false, 100f, 100f, 100f, 100f, 2.5f)
                || KeepLocalMove(true, 100f, 100f, 140f, 100f, 2.5f))
            { why = "przesunięty koniec zostaje, nowy cel z ZDO wygrywa"; return false; }

            // Duch = słup daleko od obu końców.
            if (PillarIsStale(0,0,0, 0,0,0, true, 50,0,0, 3f)
                || PillarIsStale(51,0,0, 0,0,0, true, 50,0,0, 3f)
                || !PillarIsStale(40,0,0, 0,0,0, true, 50,0,0, 3f)
                || !PillarIsStale(50,0,0, 0,0,0, false, 50,0,0, 3f)
                || !PillarIsStale(50,20,0, 0,0,0, true, 50,35,0, 3f))
            { why = "duch = słup daleko od obu końców (3D: ten sam x,z na złej wysokości też)"; return false; }
            // Lądowanie przy początku przesuwa początek, przy celu — cel.
            if (!LandMovesOrigin(1f, 0f, 0f, 0f, 300f, 0f) || LandMovesOrigin(299f, 0f, 0f, 0f, 300f, 0f))
            { why = "powrót przesuwa początek, nie cel"; return false; }

            // yaw: mod 360, różnica przez 0, NaN = brak wartości.
            if (Math.Abs(NormYaw(-90f) - 270f) > 1e-3f || !float.IsNaN(NormYaw(float.NaN))
                || Math.Abs(DeltaYaw(350f, 10f) - 20f) > 1e-3f)
            { why = "yaw 0..360 i różnica przez 0"; return false; }

            // Wysyłka: pierwsza, 2°, 0,25 s w locie, start/koniec lotu; poza lotem nic.
            float t0 = 0f;
        if (!ShouldSendYaw(float.NaN, t0 + 10f, 0f, t0, true, true)
                || ShouldSendYaw(t0 + 10f, t0 + 10f + 1f, 0f, t0 + 0.1f, true, true)
                || !ShouldSendYaw(t0 + 10f, t0 + 10f + 3f, 0f, t0 + 0.1f, true, true)
                || !ShouldSendYaw(t0 + 10f, t0 + 10f, 0f, t0 + 0.30f, true, true)
                || !ShouldSendYaw(t0 + 10f, t0 + 10f, 0f, t0, false, true)
                || ShouldSendYaw(t0 + 10f, t0 + 50f, 0f, t0 + 1f, false, false))
            { why = "wysyłka yaw: zmiana 2°/0,25 s/start i koniec lotu"; return false; }

            // Wygląd drugiego: tylko gdy nie właściciel, tylko w locie, tylko z realną wartością.
            if (RemoteApplies(true, true, 10f) || !RemoteApplies(false, true, 10f)
                || RemoteApplies(false, false, 10f) || RemoteApplies(false, true, float.NaN))
            { why = "yaw stosuje tylko zdalny klient w locie"; return false; }

            // Wygładzenie: 540°/s, najkrótszą drogą, bez przeskoku.
            if (Math.Abs(SmoothYaw(350f, 10f, 1f, 540f) - 10f) > 1e-3f
                || Math.Abs(SmoothYaw(0f, 90f, 0.1f, 540f) - 54f) > 1e-3f
                || Math.Abs(SmoothYaw(float.NaN, 33f, 0f, 540f) - 33f) > 1e-3f)
            { why = "wygładzenie yaw najkrótszą drogą"; return false; }

            why = "słup-duch gaśnie, koniec trzyma lądowanie; yaw chmury przez ZDO u innych";
            return true;
        }
    }
}
