using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Raidho 9.25: reguły podróży oderwane od silnika, żeby dały się sprawdzić
    /// bez Unity. Bez logów. Wszystko jest czystą funkcją albo stałą.
    /// </summary>
    internal static class MagiaRaidho925Rules
    {
        /// <summary>Pasmo podłogi: 0,15 m nad dnem. Ctrl (opadanie) ląduje
        /// dopiero po 0,25 s z rzędu w tym paśmie.</summary>
        internal const float FloorLandBand = 0.15f;
        /// <summary>
        /// Both constants work together: the hold counter resets whenever a frame leaves the band,
        /// so only an unbroken 0.25 s of descending inside 0.15 m lands.
        /// </summary>
        internal const float FloorLandHoldSec = 0.25f;

        /// <summary>Spadek 9.25: ląduje, gdy IsOnGround, pływa, stopy są najwyżej
        /// 0,12 m nad gruntem albo po 4 s bezpiecznika.</summary>
        internal const float FallFeetGroundEps = 0.12f;
        /// <summary>
        /// Safety cap, so a fall whose ground probe never reports contact still ends after 4 s.
        /// </summary>
        internal const float FallMaxSec = 4f;

        /// <summary>Postać w locie nigdy nie odwraca się od kamery o więcej
        /// niż to.</summary>
        internal const float MaxOffCameraDeg = 60f;

        internal const string FarFromRingMessage =
            "Podejdź bliżej kręgu Bifrostu albo jego piedestału.";
        internal const string CloudHint =
            "Raidho · chmura  ·  "
            + "<color=#E8A84A>[lewy przycisk]</color> wyląduj  ·  "
            + "<color=#C8B8A0>[Ctrl]</color> w dół, przy ziemi ląduje  ·  "
            + "<color=#C8B8A0>[Spacja]</color> w górę";

        /// <summary>
        /// Przytrzymanie przy podłodze: licznik rośnie o dt, gdy Ctrl (opadanie)
        /// trzyma postać w paśmie podłogi. Wszędzie indziej licznik to zero.
        /// </summary>
        internal static float FloorHoldNext(float held, float rise, float y, float floor, float dt)
        {
            // A rise of -0.1 or more (hover, climb, small drift) and any non-finite height reset
            // the counter to zero; a NaN rise also fails the comparison and resets.
            if (!(rise < -0.1f) || !Finite(y) || !Finite(floor)) return 0f;
            // Above floor + 0.15 m the hold is lost; for example with floor 10.20 the band ends at
            // 10.35.
            if (y > floor + FloorLandBand) return 0f;
            // A negative held value or dt never shrinks the counter, and a non-finite dt adds
            // nothing.
            return Math.Max(0f, held) + Math.Max(0f, Finite(dt) ? dt : 0f);
        }

        internal static bool ShouldLandAtFloor(float held) =>
            held >= FloorLandHoldSec;

        internal static bool FallGrounded(
            bool onGround, bool swim, float feetY, float groundY, float fallT)
        {
            // Ground contact or swimming ends the fall at once, whatever the heights or the timer
            // say.
            if (onGround || swim) return true;
            // Feet at most 0.12 m above ground count as landed; for example 5.05 over 5.0 is
            // landed, 7.0 over 5.0 is not.
            if (Finite(feetY) && Finite(groundY)
                && (feetY - groundY) <= FallFeetGroundEps) return true;
            return Finite(fallT) && fallT >= FallMaxSec;
        }

        // --- yaw postaci względem kamery --

        private static float Delta(float from, float to)
        {
            // C# % keeps the sign of the dividend, so d lies in (-360, 360) and the two folds
            // below bring it into [-180, 180].
            float d = (to - from) % 360f;
            if (d > 180f) d -= 360f;
            if (d < -180f) d += 360f;
            return d;
        }

        /// <summary>
        /// Atan2(x, z) with x first gives 0° along +Z and 90° along +X, the same yaw convention as
        /// the camera.
        /// </summary>
        private static float YawOf(float x, float z) =>
            (float)(Math.Atan2(x, z) * 180.0 / Math.PI);

        /// <summary>
        /// Yaw postaci w locie. Na W postać patrzy w kierunku lotu, ale najwyżej
        /// 60° od kamery; od 60° do 120° odchylenie maleje do zera, powyżej 120°
        /// postać patrzy jak kamera.
        /// </summary>
        // Cofanie (S): postać patrzy jak kamera, nie odwraca się (9,25).

        internal static float FlightYawDeg(
            float cameraYaw, float velX, float velZ, float fwdInput, float deadzone)
        {
            // Non-finite inputs fall back to the camera yaw, so NaN never reaches the character
            // rotation.
            if (!Finite(cameraYaw)) cameraYaw = 0f;
            if (!Finite(deadzone) || deadzone < 0f) deadzone = 0.4f;
            if (!Finite(velX) || !Finite(velZ) || !Finite(fwdInput))
                return cameraYaw;
            // Facing follows the flight only while forward input is above 0.1; backing up,
            // strafing and hovering all face the camera.
            if (fwdInput <= 0.1f) return cameraYaw;
            // Compared as squared lengths: with deadzone 0.4, a speed under 0.4 keeps the camera
            // yaw.
            if (velX * velX + velZ * velZ < deadzone * deadzone) return cameraYaw;

            float off = Delta(cameraYaw, YawOf(velX, velZ));
            float a = Math.Abs(off);
            float sign = off < 0f ? -1f : 1f;
            // Above 120° the offset is zero; for example a = 90° gives 60 × 30/60 = 30°, a = 60°
            // gives 60°, a = 120° gives 0°, so the curve has no jump.
            if (a > 120f) off = 0f;
            else if (a > MaxOffCameraDeg)
                off = sign * MaxOffCameraDeg * (120f - a) / MaxOffCameraDeg;
            return Norm(cameraYaw + off);
        }

        private static float Norm(float y)
        {
            // Brings the result into (-180, 180]; the loops end for any finite input.
            for (; y > 180f; y -= 360f) { }
            for (; y <= -180f; y += 360f) { }
            return y;
        }
        // --- FX 9.25: FX chmury nie pisze transformu korzenia postaci.

        internal static bool FxMayWriteTransform(bool targetIsCharacterRoot) =>
            !targetIsCharacterRoot;
        internal static bool ClearTrailOnClose => true;

        /// <summary>
        /// Próg blisko &lt;=5 m OD KRĘGU: zawsze ok.
        /// Drugi próg (poza kind 22): piedestał ≤5 m (pedDist) i ≤6,5 m od
        /// kręgu (pedRingDist).
        /// Kind 22 (lądowanie): tylko przy kręgu.
        /// </summary>
        internal static bool NearOk(
            int kind, float ringDist, bool hasPed, float pedDist, float pedRingDist)
        {
            // Within 5 m of the ring is always enough, for every kind.
            if (Finite(ringDist) && ringDist >= 0f && ringDist <= 5f) return true;
            // Kind 22 and the no-pedestal case allow only the ring distance.
            if (kind == 22 || !hasPed) return false;
            // Both pedestal limits must hold, and negative or non-finite distances refuse.
            return Finite(pedDist) && Finite(pedRingDist)
                && pedDist >= 0f && pedRingDist >= 0f
                && pedDist <= 5f && pedRingDist <= 6.5f;
        }

        /// <summary>Panel wyboru celu: na widoku gry żyje dalej, przy otwartej
        /// dużej mapie się zamyka.</summary>
        internal static bool PanelClosesOnMap(bool largeMapOpen) => largeMapOpen;

        /// <summary>Odmowa w trakcie wyboru: panel zamyka się wraz z mapą.</summary>
        internal static bool RefusalClosesMap(bool wasChoosing, bool largeOpen) =>
            wasChoosing && largeOpen;

        /// <summary>Liczba skończona: nie NaN i nie nieskończoność.</summary>
        private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        /// <summary>Samosprawdzenie: zwraca opis pierwszej nieudanej próby.</summary>
        internal static bool SelfTest(out string why)
        {
            // Ctrl przy dnie: ląduje dopiero po 0,25 s z rzędu w paśmie podłogi.
            float h = 0f;
            // 20 frames × 0.02 s = 0.40 s in the band (10.25 is 0.05 above 10.20), which is past
            // the 0.25 s threshold.
            for (int i = 0; i < 20; i++)
                h = FloorHoldNext(h, -1f, 10.25f, 10.20f, 0.02f); // 0,40 s przy dnie
            if (!ShouldLandAtFloor(h)) { why = "Ctrl przy podłodze 0,4 s musi lądować"; return false; }
            h = 0f;
            // 10 × 0.02 s = 0.20 s, still short of 0.25 s.
            for (int i = 0; i < 10; i++)
                h = FloorHoldNext(h, -1f, 10.25f, 10.20f, 0.02f); // 0,20 s tylko
            if (ShouldLandAtFloor(h)) { why = "0,2 s Ctrl to jeszcze nie lądowanie"; return false; }
            if (FloorHoldNext(0.2f, -1f, 12.0f, 10.20f, 0.1f) != 0f)
            { why = "Ctrl wysoko nad ziemią = tylko opadanie"; return false; }
            if (FloorHoldNext(0.2f, 0f, 10.20f, 10.20f, 0.1f) != 0f)
            { why = "zawis przy ziemi bez Ctrl nie ląduje"; return false; }
            if (FloorHoldNext(0.2f, 1f, 10.20f, 10.20f, 0.1f) != 0f)
            { why = "Spacja nie ląduje"; return false; }

            if (!FallGrounded(false, false, 5.05f, 5.0f, 0.3f))
            { why = "stopy 5 cm nad gruntem = na ziemi"; return false; }
            if (FallGrounded(false, false, 7.0f, 5.0f, 0.3f))
            { why = "2 m nad gruntem to jeszcze spadek"; return false; }
            if (!FallGrounded(false, false, 7.0f, 5.0f, 4.1f))
            { why = "bezpiecznik spadku 4 s"; return false; }
            if (!FallGrounded(true, false, 9f, 5f, 0f) || !FallGrounded(false, true, 9f, 5f, 0f))
            { why = "IsOnGround/pływanie kończą spadek"; return false; }

            // Yaw: (lot, W) postać = kierunek lotu; (zawis, W) = kamera
            float dz = 0.4f;
            if (Math.Abs(Delta(FlightYawDeg(  90f, 0f, -8f, -1f, dz), 90f)) > 0.5f) { why = "cofanie (S): postać patrzy jak kamera, nie odwraca się"; return false; }
            if (Math.Abs(Delta(FlightYawDeg(   0f, 8f,  0f,  0f, dz),  0f)) > 0.5f) { why = "bok (D): twarz do kamery"; return false; }
            if (Math.Abs(Delta(FlightYawDeg(  45f, 0f,  0f,  0f, dz), 45f)) > 0.5f) { why = "zawis: kamera"; return false; }
            if (Math.Abs(Delta(FlightYawDeg(   0f, 0.1f, 0.1f, 1f, dz), 0f)) > 0.5f) { why = "W poniżej deadzone: kamera"; return false; }
            if (Math.Abs(Delta(FlightYawDeg(   0f, 0f,  8f,  1f, dz), 0f)) > 0.5f) { why = "W prosto: kierunek lotu = kamera"; return false; }
            if (Math.Abs(Delta(FlightYawDeg(   0f, 5.657f, 5.657f, 1f, dz), 45f)) > 0.5f) { why = "W+D: lot 45°"; return false; }
            // Velocity straight behind (180°) is past 120°, so the offset is zero and this stays
            // at the camera, well within the 60° bound.
            if (Math.Abs(Delta(FlightYawDeg(   0f, 0f, -8f, 1f, dz), 0f)) > 60.5f) { why = "W, ale prędkość jeszcze wstecz: max 60° od kamery"; return false; }
            // 0° of flight against a 170° camera is an offset of +190°, which Delta wraps to
            // -170°, so wrapping across ±180 is checked.
            if (Math.Abs(Delta(FlightYawDeg( 170f, 0f,  8f, 1f, dz), 170f)) > 60.5f) { why = "clamp przez ±180"; return false; }

            // Ciągłość: przy pełnym obrocie prędkości (lot, W) yaw nie skacze
            float prev = float.NaN;
            // One full turn of the velocity in 1° steps; steps above 2.1° mean the yaw curve jumps
            // somewhere.
            for (int d = 0; d <= 360; d++)
            {
                float a = 90f + d;
                double rad = a * Math.PI / 180.0;
                float cur = FlightYawDeg(0f,
                    (float)Math.Sin(rad) * 8f, (float)Math.Cos(rad) * 8f, 1f, dz);
                if (!float.IsNaN(prev) && Math.Abs(Delta(prev, cur)) > 2.1f)
                { why = "ciągłość yaw przy obrocie prędkości (" + a + "°)"; return false; }
                prev = cur;
            }

            // FX chmury nigdy nie pisze transformu korzenia postaci.
            if (FxMayWriteTransform(true))
            { why = "FX chmury nie może obracać korzenia postaci"; return false; }

            // Próg: kind 8/17: ring >5 m ALE piedestał przy nim
            if (!NearOk(8, 3f, false, 0f, 0f))
            { why = "przy kręgu zawsze ok"; return false; }
            // 5.2 m misses the ring limit, but the pedestal at 1.2 m and 3.1 m from the ring
            // passes the second limit.
            if (!NearOk(8, 5.20f, true, 1.2f, 3.1f))
            { why = "repro t3440u: 5,2 m od kręgu, przy piedestale (3,1 m od kręgu) — lista celów ok"; return false; }
            if (!NearOk(20, 5.20f, true, 1.2f, 3.1f) || !NearOk(5, 5.20f, true, 1.2f, 3.1f))
            { why = "skok/wybór z piedestału"; return false; }
            if (NearOk(8, 5.20f, false, 0f, 0f))
            { why = "bez piedestału 5,2 m = za daleko"; return false; }
            if (NearOk(8, 12f, true, 8f, 3.1f))
            { why = "daleko od piedestału = za daleko"; return false; }
            // Pedestal 8 m from the ring exceeds the 6.5 m link limit even though the player
            // stands next to it.
            if (NearOk(8, 9f, true, 1f, 8f))
            { why = "piedestał poza zasięgiem łącza"; return false; }
            if (NearOk(22, 5.20f, true, 1.2f, 3.1f))
            { why = "kind 22 tylko przy kręgu"; return false; }

            // Panel na mapie zamyka się wraz z nią
            if (!PanelClosesOnMap(true) || PanelClosesOnMap(false))
            { why = "panel zamyka się przy dużej mapie"; return false; }
            if (!RefusalClosesMap(true, true) || RefusalClosesMap(false, true))
            { why = "odmowa w wyborze zamyka mapę; zwykłe M nietknięte"; return false; }

            why = "ok";
            return true;
        }
    }
}
