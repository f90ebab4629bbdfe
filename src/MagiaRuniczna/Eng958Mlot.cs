/*
 * Turns a held left-click with the hammer into a charged area slam and keeps a plain quick swing
 * for short clicks. TickCharge runs the press timer, starts the game's secondary attack, freezes
 * the animator during the lift, reserves flow as the charge grows and keeps a short-lived charge
 * buffer after release. The Harmony postfix on Attack.OnAttackTrigger reads that charge when the
 * area attack lands and calls SlamLocal. SlamLocal plays the effects, damages characters, then
 * hits trees and rocks, and sends one routed RPC so other peers play the same effects. All state
 * is static and belongs to the local player only.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace MagiaRuniczna
{
    // ====== Młot Jotunów – logika (czyste funkcje w MagiaEngineer958Rules) ======

    internal static class Eng958Mlot
    {
        /// <summary>
        /// Incremented once per slam fired from OnTrigger; nothing else in this class reads it.
        /// </summary>
        internal static int TestSlamCount;
        // --- Młot Jotunów --- atak specjalny L.M.B., piorun runiczny,
        //     przepływ do 3 Y/s od ładowania i blokada zamachu
        static float s_heldFrom;                      // start trzymania (do ładowania)
        static bool s_holding;
        static float s_armed;                         // naładowany 0..1
        static float s_armedAt;

        /// <summary>
        /// Flow currently reserved through MagiaEnergyEngineer946.Hold under HeatMlot; it only ever
        /// rises while held, and ReleaseFlow sets it back to 0.
        /// </summary>
        static float s_flowHeld;
        /// <summary>
        /// True while the charge glow is shown, so that a release hides it exactly once.
        /// </summary>
        static bool s_fxOn;
        /// <summary>
        /// Field accessors are created lazily on first use and then cached for every later attack.
        /// </summary>
        static AccessTools.FieldRef<Attack, Humanoid> s_char;
        static AccessTools.FieldRef<Attack, Attack.AttackType> s_type;
        /// <summary>
        /// Starts false at each new charge and after ReleaseFlow, so the warning can appear again
        /// on the next charge.
        /// </summary>
        static bool s_flowMsg;                        // komunikat „za mało Y” pokazany raz


        /// <summary>
        /// The handler is registered with a Vector3 and float payload, which must match the
        /// arguments Send passes under the same name.
        /// </summary>
        internal static void RegisterRpc(ZRoutedRpc inst)
        {
            if (inst == null) return;
            inst.Register<Vector3, float>(RpcSlam, OnRpc); // piorun runiczny: punkt + skala
        }

        /// <summary>
        /// Adds OnTrigger as a postfix; if the game method is not found, nothing is patched and
        /// slams never fire.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            if (h == null) return;
            try
            {
                MethodInfo at = AccessTools.Method(typeof(Attack), "OnAttackTrigger", null, null);
                if (at != null) h.Patch(at, postfix: new HarmonyMethod(typeof(Eng958Mlot), nameof(OnTrigger)));
            }
            catch (Exception ex) { MagiaLog.Site("Eng958Mlot.Patch", ex); }
        }

        /// <summary>
        /// Sets the reservation to 0 only when something was reserved, then clears the warning flag
        /// and hides the glow if it was on.
        /// </summary>
        static void ReleaseFlow()
        {
            if (s_flowHeld > 0f) { try { MagiaEnergyEngineer946.Hold(MagiaEngineer958Rules.HeatMlot, 0f); } catch (Exception ex) { MagiaLog.Site("Eng958Mlot.Pusc", ex); } }
            s_flowHeld = 0f;
            s_flowMsg = false;
            if (s_fxOn) { s_fxOn = false; MagiaEngineer411.ChargeFxHide(); }
        }

        // --- zamrożenie ruchu gracza podczas unoszenia ---
        static bool s_frozen;
        /// <summary>
        /// One-shot request set by SetFrozen(false), so ApplyFreeze restores animator speed only
        /// once after a freeze.
        /// </summary>
        static bool s_unfreeze;
        static AccessTools.FieldRef<Character, Animator> s_anim;
        /// <summary>
        /// Exposes the freeze state as read-only; it is changed only through SetFrozen.
        /// </summary>
        internal static bool Frozen => s_frozen;

        /// <summary>
        /// Reads the animator from Character's private field; it returns null on a missing player
        /// or failed access, so callers must check.
        /// </summary>
        static Animator Anim(Player p)
        {
            try
            {
                if (s_anim == null) s_anim = AccessTools.FieldRefAccess<Character, Animator>("m_animator");
                return p != null ? s_anim(p) : null;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Eng958Mlot.Anim", ex);
                return null;
            }
        }

        // Wywoływane co Update: jeśli zamrożony → animator gracza stoi (speed=0).
        // Po odmrożeniu przywracamy normalną prędkość animacji.
        internal static void ApplyFreeze(Player p)
        {
            // With no animator, both the freeze and a pending unfreeze are left until a later call
            // that finds one.
            Animator a = Anim(p);
            if (a == null) return;
            // The restore sets speed back to 1 only if it is still 0, so a speed that something
            // else changed is left alone.
            if (s_frozen) a.speed = 0f;
            else if (s_unfreeze) { s_unfreeze = false; if (a.speed == 0f) a.speed = 1f; }
        }

        /// <summary>
        /// Changing the state applies it at once to the local player instead of waiting for the
        /// next Update.
        /// </summary>
        static void SetFrozen(bool on)
        {
            if (s_frozen == on) return;
            s_frozen = on;
            if (!on) s_unfreeze = true;
            ApplyFreeze(Player.m_localPlayer);
        }

        // Zwykły cios (krótkie L.M.B.), gdy gracz nie utrzymał 0,22 s. Używamy
        // Character.StartAttack(target=null, secondary=false). Bez trzymania.
        // Stan krótkiego kliknięcia: naciśnięcie pamięta chwilę startu i ustawia flagę „czekam”.
        static bool s_pressed;
        /// <summary>
        /// Time of the press, measured against MlotKlikSec to tell a click from a charge.
        /// </summary>
        static float s_pressAt;
        static bool s_charged;          // albo już w ładowaniu

        /// <summary>
        /// Runs the primary attack; StartAttack's result is ignored, so a refused swing just does
        /// nothing.
        /// </summary>
        static void NormalSwing()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            try { p.StartAttack(null, false); }
            catch (Exception ex) { MagiaLog.Site("Eng958Mlot.ZwyklyCios", ex); }
        }

        /// <summary>
        /// -1 means no accepted special swing; otherwise it holds Time.time of the accepted start
        /// and drives the freeze window.
        /// </summary>
        static float s_swingAt = -1f;

        // Zamach specjalny to start Attack(secondary=true); chwila startu steruje zamrożeniem.
        static void StartSwing()
        {
            // The secondary attack is the one OnTrigger expects as AttackType.Area; if the game
            // refuses it, s_swingAt stays -1 and no freeze happens.
            Player p = Player.m_localPlayer;
            if (p == null) return;
            bool ok = false;
            try { ok = p.StartAttack(null, true); }
            catch (Exception ex) { MagiaLog.Site("Eng958Mlot.Zamach", ex); }
            s_swingAt = ok ? Time.time : -1f;
            try
            {
                MagiaRunicznaPlugin.Log?.LogInfo("0.42.10: Młot zamach specjalny " + (ok ? "start (uniesienie)" : "odmowa gry (kondycja / w trakcie ataku)"));
            }
            catch (Exception ex) { MagiaLog.Site("Eng958Mlot.ZamachLog", ex); }
        }

        /// <summary>
        /// Clears the press, freeze, flow reservation and also the armed buffer, so one charge can
        /// fire only one slam.
        /// </summary>
        internal static void Cancel()
        {
            s_pressed = false;
            s_charged = false;
            SetFrozen(false);
            s_swingAt = -1f;
            ReleaseFlow();
            s_holding = false;
            s_armed = 0f;
            s_armedAt = 0f;
        }

        /// <summary>
        /// Called with whether the button is held; it uses Time.deltaTime, so it assumes one call
        /// per frame. Example: press at t=10.00, at t=10.22 ToLadowanie turns true, charging starts
        /// and the swing begins; the freeze runs from 0.35 s to 5 s after the swing start.
        /// </summary>
        internal static void TickCharge(bool held)
        {
            if (held)
            {
                if (!s_pressed) { s_pressed = true; s_pressAt = Time.time; s_charged = false; }
                // jeśli zdążyliśmy wejść w ładowanie – robimy własne trzymanie
                if (!s_charged)
                {
                    // Before 0.22 s nothing is reserved or started, so a release then becomes a
                    // normal swing.
                    if (!MagiaEngineer958Rules.ToLadowanie(Time.time - s_pressAt)) return; // dalej czekamy – zwykły cios na puszczeniu
                    s_charged = true;
                    // zaczynamy ładowanie natychmiast
                    s_holding = true;
                    s_heldFrom = Time.time;
                    s_flowHeld = 0f;
                    s_flowMsg = false;
                    StartSwing();
                }
                // The freeze is only driven after an accepted swing start; a refused start leaves
                // the player moving freely.
                if (s_swingAt >= 0f)
                    SetFrozen(MagiaEngineer958Rules.Zamrozony(Time.time - s_swingAt));
                float ch = Charge01Live();
                // The wanted reservation follows charge linearly, e.g. charge 0.5 wants 1.5 of the
                // 3 maximum.
                float want = MagiaEngineer958Rules.MlotFlowFor(ch);
                if (want > s_flowHeld)
                {
                    float free = 0f;
                    try { free = MagiaEnergyEngineer946.Free(); }
                    catch (Exception ex) { MagiaLog.Site("Eng958Mlot.Wolny", ex); }
                    // The small tolerance stops float rounding from refusing an increase that
                    // exactly matches the free amount.
                    if (free + 0.0005f >= want - s_flowHeld)
                    {
                        s_flowHeld = want;
                        // Hold is given the full new total, not the increase.
                        try { MagiaEnergyEngineer946.Hold(MagiaEngineer958Rules.HeatMlot, s_flowHeld); }
                        catch (Exception ex) { MagiaLog.Site("Eng958Mlot.Trzymaj", ex); }
                    }
                    else
                    {
                        // brak wolnego Y: ładowanie nie postępuje. Gracz może wydać runy
                        // albo zwolnić trzymanie bez utraty surowca.
                        s_heldFrom += Time.deltaTime;
                        // Moving the start time forward by this frame's length keeps ChargeT's
                        // result unchanged, so charge stalls instead of growing while flow is
                        // short.
                        ch = Charge01Live();
                        if (!s_flowMsg)
                        {
                            s_flowMsg = true;
                            MagiaEngineer946.Msg(
                                "Za mało wolnego przepływu – młot nie ładuje się dalej.",
                                "Not enough free Flow – the hammer stops charging.");
                        }
                    }
                }
                // Refreshed on every held frame, so the MlotArmedSec buffer counts from the last
                // held frame, that is, from release.
                s_armed = ch;
                s_armedAt = Time.time;
                // wizualne wskazanie siły: oświetlenie trzymanej broni
                Player vp = Player.m_localPlayer;
                if (vp != null) { s_fxOn = true; MagiaEngineer411.ChargeFxShow(vp, ch); }
            }
            else
            {
                // Pressed but never charged means the button went up before 0.22 s: a quick click.
                if (s_pressed && !s_charged)
                    NormalSwing();                    // krótki klik: cios natychmiast po puszczeniu
                s_pressed = false;
                s_charged = false;
                // The flow is released at once on release even though the armed charge can still
                // fire from the buffer.
                if (s_holding || s_fxOn) ReleaseFlow();
                if (s_holding)
                {
                    SetFrozen(false);
                    s_swingAt = -1f;
                }
                s_holding = false;
                // bufor wystrzału wygasa po 2,5 s od puszczenia
                if (s_armed > 0f && Time.time - s_armedAt > MagiaEngineer958Rules.MlotArmedSec)
                    s_armed = 0f;
            }
        }

        /// <summary>
        /// Zero unless charging; otherwise held seconds are mapped to 0..1, reaching 1 after
        /// MlotChargeSec (1.2 s).
        /// </summary>
        static float Charge01Live()
        {
            if (!s_holding) return 0f;
            return MagiaEngineer958Rules.ChargeT(Time.time - s_heldFrom);
        }

        // siła uderzenia = większe z aktualnego ładowania i bufora, bo zwolnienie przycisku może
        // poprzedzić trafienie. Bufor 2,5 s nie pozwala ani zerować ciosu, ani zostawić go wiecznie.
        internal static float Charge01()
        {
            float live = Charge01Live();
            // Example: released at charge 0.8, live is 0 and s_armed is 0.8, so a hit landing just
            // after release still counts as 0.8.
            return live > s_armed ? live : s_armed;
        }

        // Przejęcie trafienia: gdy młot uderza przy ładowaniu ≥0,2 → piorun runiczny.
        // Przy ładowaniu <0,2 (zwykły cios krótki) → brak zmiany (zawsze w bazie).
        static void OnTrigger(Attack __instance)
        {
            try
            {
                // Any failure here is only logged, so an error never breaks the game's own attack.
                if (__instance == null) return;
                Player p = Player.m_localPlayer;
                if (p == null) return;
                Humanoid c = null;
                try
                {
                    if (s_char == null) s_char = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
                    c = s_char(__instance);
                }
                catch (Exception ex) { MagiaLog.Site("Eng958Mlot.Char", ex); }
                // Attacks by any other character, including remote players, are ignored.
                if (c != (Character)p) return;

                ItemDrop.ItemData w = p.GetCurrentWeapon();
                // The mechanical wrench weapon kind gets its own hit-frame hook and never reaches
                // the slam.
                if (MagiaEngineer946.KindOf(w) == (int)MagicKind.EngineerJotunKluczMech)
                {
                    MagiaEngineer411.OnHitFrame();
                    return;
                }
                if (MagiaEngineer946.KindOf(w) != (int)MagicKind.EngineerMlot) return;
                // Vertical is only a placeholder; if the field can't be read, the method returns
                // without slamming.
                Attack.AttackType at = Attack.AttackType.Vertical;
                try
                {
                    if (s_type == null) s_type = AccessTools.FieldRefAccess<Attack, Attack.AttackType>("m_attackType");
                    at = s_type(__instance);
                }
                catch (Exception ex) { MagiaLog.Site("Eng958Mlot.Type", ex); return; }
                if (at != Attack.AttackType.Area) return; // tylko zamach specjalny (obszarowy)
                // Read before Cancel, because Cancel clears both the live charge and the buffer.
                float charge = Charge01(); // >0 gdy trzymano lub uderzenie natychmiast po puszczeniu (bufor)
                if (charge < 0.2f) return; // brak trzymania / za lekkie = cios fizyczny

                Cancel(); // pusc flow
                // Falls back to quality 1 when there is no weapon; ClampQuality then limits the
                // value before it is used in the formulas.
                int q = 1;
                try { if (w != null) q = w.m_quality; }
                catch (Exception ex) { MagiaLog.Site("Eng958Mlot.Q", ex); }
                q = MagiaEngineer957Rules.ClampQuality(q);
                Vector3 at0 = SlamPoint(p);

                TestSlamCount++;
                SlamLocal(p, at0, q, charge, true);
            }
            catch (Exception ex) { MagiaLog.Site("Eng958Mlot.Trigger", ex); }
        }

        /// <summary>
        /// Aims 1.4 m ahead along the flat look direction and 0.35 m above the feet, then casts
        /// down from 1.5 m above that point for up to 4.5 m onto ground or building layers.
        /// </summary>
        static Vector3 SlamPoint(Player p)
        {
            Vector3 feet = p.transform.position;
            Vector3 lookDir = p.GetLookDir();
            lookDir.y = 0f;
            // Looking straight up or down leaves almost no flat component, so the body's forward
            // direction is used instead.
            if (lookDir.sqrMagnitude < 0.000001f) lookDir = p.transform.forward;
            lookDir.Normalize();
            Vector3 guess = feet + lookDir * 1.4f + Vector3.up * 0.35f;
            if (Physics.Raycast(guess + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 4.5f,
                LayerMask.GetMask("Default", "static_solid", "terrain", "piece")))
                return hit.point;
            // With no ground found, the point keeps the forward offset but drops to foot height.
            return new Vector3(guess.x, feet.y, guess.z);
        }

        // Drzewa, kłody, skały i inne obiekty zniszczalne w promieniu uderzenia reagują
        // na młot jak na narzędzie (rąbanie + kilof). Elementy postawione przez graczy są pomijane.
        static void SlamWorld(Player atk, Vector3 at, float rad, int quality, float tCharge)
        {
            // Only the local attacker applies world damage, so remote effect replays never damage
            // objects.
            if (atk == null || atk != Player.m_localPlayer) return;
            float chop = MagiaEngineer958Rules.SlamChop(quality, tCharge);
            float pick = MagiaEngineer958Rules.SlamPickaxe(quality, tCharge);
            // Both tool values scale with quality and charge; when both are tiny there is nothing
            // to apply.
            if (chop < 0.05f && pick < 0.05f) return;
            int mask = 0;
            try
            {
                mask = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain");
            }
            catch (Exception ex) { MagiaLog.Site("Eng958Mlot.WorldMask", ex); return; }
            Collider[] hitc = null;
            try
            {
                hitc = Physics.OverlapSphere(at + Vector3.up * 0.2f, rad, mask);
            }
            catch (Exception ex) { MagiaLog.Site("Eng958Mlot.WorldOverlap", ex); return; }
            if (hitc == null) return;
            HashSet<int> done = new HashSet<int>();
            for (int i = 0; i < hitc.Length; i++)
            {
                Collider col = hitc[i];
                if (col == null) continue;
                // The lookups run in a fixed order and the first component found is the one
                // damaged.
                IDestructible d = col.GetComponentInParent<TreeBase>();
                if (d == null) d = col.GetComponentInParent<TreeLog>();
                if (d == null) d = col.GetComponentInParent<MineRock5>();
                if (d == null) d = col.GetComponentInParent<MineRock>();
                if (d == null) d = col.GetComponentInParent<Destructible>();
                if (d == null) continue;
                Component dc = d as Component;
                if (dc == null) continue;
                // One object often has several colliders; the instance ID set makes each object
                // take exactly one hit.
                if (!done.Add(dc.GetInstanceID())) continue;
                try
                {
                    Piece pc = dc.GetComponentInParent<Piece>();
                    // A Piece with a nonzero creator is treated as player-built and skipped;
                    // objects without a Piece are hit.
                    if (pc != null && pc.GetCreator() != 0) continue;
                }
                catch (Exception ex) { MagiaLog.Site("Eng958Mlot.Piece", ex); continue; }

                Vector3 point = col.bounds.ClosestPoint(at);
                Vector3 dir = point - at;
                // When the slam point sits inside the bounds, the direction defaults to down
                // instead of a zero vector.
                if (dir.sqrMagnitude < 0.0001f) dir = Vector3.down;
                try
                {
                    HitData hit = new HitData();
                    hit.m_damage.m_chop = Mathf.Max(0f, chop);
                    hit.m_damage.m_pickaxe = Mathf.Max(0f, pick);
                    // Tool tier 3 sets which trees and rocks the chop and pickaxe damage can
                    // affect.
                    hit.m_toolTier = MagiaEngineer958Rules.MlotSlamToolTier;
                    hit.m_point = point;
                    hit.m_dir = dir.normalized;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.m_dodgeable = false;
                    hit.m_blockable = true;
                    hit.SetAttacker(atk);
                    d.Damage(hit);
                }
                catch (Exception ex) { MagiaLog.Site("Eng958Mlot.WorldHit", ex); }
            }
        }

        /// <summary>
        /// Effects and the RPC run for any attacker, but damage and the world hits run only for the
        /// local player. Radius, damage and push all come from quality and charge, e.g. quality 1
        /// at full charge gives 6.9 m.
        /// </summary>
        internal static void SlamLocal(Player atk, Vector3 at, int quality, float tCharge, bool sendRpc)
        {
            if (atk == null) return;
            float rad = MagiaEngineer958Rules.SlamRadius01(quality, tCharge);
            float dmg = MagiaEngineer958Rules.SlamDamage(quality, tCharge);
            float push = MagiaEngineer958Rules.SlamPush(quality, tCharge);
            float vfxScale = MagiaEngineer958Rules.SlamVfxScale(rad);

            PlaySlamFx(at, vfxScale, true);
            PlayRing(at, rad, vfxScale);
            // Only the local slam from OnTrigger sends, so receivers never forward it again.
            if (sendRpc) Send(at, vfxScale);

            if (atk != Player.m_localPlayer) return;

            Collider[] hits = null;
            try
            {
                hits = Physics.OverlapSphere(at + Vector3.up * 0.2f, rad,
                    LayerMask.GetMask("character", "character_net", "character_ghost"));
            }
            catch (Exception ex) { MagiaLog.Site("Eng958Mlot.Mask", ex); return; }
            if (hits == null) return;

            HashSet<int> done = new HashSet<int>();
            for (int i = 0; i < hits.Length; i++)
            {
                // Several colliders can belong to one Character; the set stops a target from being
                // hit twice.
                Character ch = hits[i] != null ? hits[i].GetComponentInParent<Character>() : null;
                if (ch == null) continue;
                if (!done.Add(ch.GetInstanceID())) continue;
                // MayHarm filters out targets this attacker may not hurt.
                if (!MagiaEngineer946.MayHarm(ch, atk)) continue;

                Vector3 dir = ch.GetCenterPoint() - at;
                if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
                // Raising the vertical part to at least 0.2 makes the push always lift a little,
                // even for targets at or below the slam point.
                dir.y = Mathf.Max(0.2f, dir.y);
                try
                {
                    HitData hit = new HitData();
                    hit.m_damage.m_blunt = Mathf.Max(0f, dmg);
                    hit.m_point = ch.GetCenterPoint();
                    hit.m_dir = dir.normalized;
                    hit.m_pushForce = push;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.m_dodgeable = false;
                    hit.m_blockable = true;
                    hit.SetAttacker(atk);
                    ch.Damage(hit);
                }
                catch (Exception ex) { MagiaLog.Site("Eng958Mlot.Hit", ex); }
            }

            // World objects are hit after characters, using the same radius, quality and charge.
            SlamWorld(atk, at, rad, quality, tCharge);
        }

        // --- sieć / trybik: jeden RPC ---
        const string RpcSlam = "MR_Eng958MlotSlam";

        static void Send(Vector3 at, float scale)
        {
            try
            {
                if (ZRoutedRpc.instance == null) return;
                // Only x and the scale are checked before sending; the receiver checks all three
                // coordinates.
                if (!MagiaTx.Finite(at.x) || !MagiaTx.Finite(scale)) return;
                // Target 0 routes the call to every peer, including this one.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcSlam, at, scale);
            }
            catch (Exception ex) { MagiaLog.Site("Eng958Mlot.Send", ex); }
        }

        static void OnRpc(long sender, Vector3 at, float scale)
        {
            try
            {
                // The sender already played its effects locally, so its own copy is dropped.
                if (sender == ZDOMan.GetSessionID()) return;
                if (!MagiaTx.Finite(at.x) || !MagiaTx.Finite(at.y) || !MagiaTx.Finite(at.z)) return;
                // The effect scale is clamped to the range SlamVfxScale can produce. The ring
                // radius is then rebuilt from it, since the real radius isn't sent.
                float vfxScale = Mathf.Clamp(scale, 0.3f, 2f);
                // Remote replays are silent.
                PlaySlamFx(at, vfxScale, false);
                PlayRing(at, vfxScale * 4f, vfxScale); // 0.3..2 -> 1.2..8 m
            }
            catch (Exception ex) { MagiaLog.Site("Eng958Mlot.OnRpc", ex); }
        }

        /// <summary>
        /// Each listed effect is spawned at the slam point with the given scale; sound prefabs
        /// always use scale 1.
        /// </summary>
        static void PlaySlamFx(Vector3 at, float scale, bool sound)
        {
            try
            {
                foreach (string vfx in MagiaEngineer958Rules.VfxMlotSlam) SpawnScaled(vfx, at, scale);
                if (sound) foreach (string sfx in MagiaEngineer958Rules.SfxMlotSlam) SpawnScaled(sfx, at, 1f);
            }
            catch (Exception ex) { MagiaLog.Site("Eng958Mlot.Fx", ex); }
        }

        static void PlayRing(Vector3 at, float rad, float scale)
        {
            try
            {
                // Points are spread evenly at 80% of the radius, e.g. radius 6.9 gives round(3.9 ×
                // 1.6) = 6 puffs, one every 60°.
                int ring = MagiaEngineer958Rules.SlamRing(rad);
                for (int ri = 0; ri < ring; ri++)
                {
                    float a = ri * (Mathf.PI * 2f / ring);
                    Vector3 pt = at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (rad * 0.8f);
                    // Ring puffs reuse the first slam effect at 60% of the main scale.
                    SpawnScaled(MagiaEngineer958Rules.VfxMlotSlam[0], pt, scale * 0.6f);
                }
            }
            catch (Exception ex) { MagiaLog.Site("Eng958Mlot.Pierscien", ex); }
        }

        // Spawn z opcjonalnym skalowaniem. Skalujemy transform instancji; czasteczki
        // zmieniają rozmiar razem z nim (jeśli używają scaling "Local"/"Hierarchy").
        static void SpawnScaled(string name, Vector3 at, float scale)
        {
            // Missing names, a missing scene or an unknown prefab are silently skipped.
            if (string.IsNullOrEmpty(name) || ZNetScene.instance == null) return;
            GameObject pref = ZNetScene.instance.GetPrefab(name);
            if (pref == null) return;
            GameObject go = UnityEngine.Object.Instantiate(pref, at, Quaternion.identity);
            if (go == null) return;
            // A scale within 0.01 of 1, or at or below 0.01, leaves the prefab's own size
            // untouched.
            if (scale > 0.01f && Mathf.Abs(scale - 1f) > 0.01f)
            {
                // Skala całego efektu; systemy cząstek przełączamy na Hierarchy,
                // aby skalowały się razem z transformem.
                go.transform.localScale = Vector3.one * scale;
                foreach (ParticleSystem system in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = system.main;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
            }
        }

    }
}
