/*
 * Turns the local player's attack and block buttons into form-specific abilities: a cry, gust,
 * bite, wolf pack, storm, camouflage, rock throw, ice floe, water push or seeker leap. Tick must
 * be called every frame with the current form. It keeps the previous button state in _left and
 * _right so a fresh press can be told from a held button, and it keeps per-action ready times in
 * Ready. Paid gates most actions through AnsuzFlowPay and then energy. Bite, Pulse and Clear are
 * the shared hit helpers. All state is static, so it serves one local player.
 */
using System;
using System.Collections.Generic;
using MagiaRuniczna;
using RuneOfAlgiz;
using UnityEngine;

namespace RuneOfAnsuz
{
    /// <summary>Dwa przyciski dla każdej formy; każda akcja ma własny czas odnowienia i koszt energii.</summary>
    internal static class AnsuzFormAbilities
    {
        /// <summary>
        /// Time.time at which each Slot may fire again. A missing entry reads as 0 through
        /// TryGetValue, so a slot that was never used is ready.
        /// </summary>
        private static readonly Dictionary<int, float> Ready = new Dictionary<int, float>();
        private static bool _left, _right;
        /// <summary>
        /// _biteAt is shared by bites and the seeker leap. _packUntil is the earliest time
        /// SummonPack will create wolves again.
        /// </summary>
        private static float _biteAt, _packUntil;
        /// <summary>
        /// -1 means no form has been seen yet. Cancel resets it, so the next Tick takes the
        /// first-frame path.
        /// </summary>
        private static int _lastForm = -1;
        /// <summary>
        /// The cry applies the status effect whose hash is CrySE's stable hash.
        /// </summary>
        internal const string CrySE = "MR_AnsuzKrzyk";

        /// <summary>
        /// Form 3 and unknown forms fall to the default case and get no hint.
        /// </summary>
        internal static string Hint(int form)
        {
            switch (form)
            {
                case 0: return "LPM: krzyk · PPM: podmuch";
                case 1: return "LPM: ugryzienie · PPM: sfora";
                case 2: return "LPM: łowienie / ugryzienie · PPM: sztorm";
                case 4: return "LPM: celuj, puść: skok · Spacja: szybuj · PPM: kamuflaż";
                case 5: return "LPM: zamach · PPM: głaz";
                case 6: return "PPM: kra";
                case 7: return "LPM: ugryzienie · PPM: odrzut wody";
                default: return "";
            }
        }

        internal static void Tick(Player p, int form)
        {
            if (!AnsuzFormsConfig.On || !p || p != Player.m_localPlayer) return;
            // When input is blocked, both buttons read as released, so a press that continues
            // after the block ends counts as fresh.
            var input = MagiaRuniczna.MagiaCasterKit.TakesInput(p) && !Hud.InRadial() && !p.InPlaceMode() && !p.IsDead();
            var left = input && (ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack"));
            var right = input && (ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock"));
            // Zmiana formy bez ponownego wciśnięcia nie dokonuje akcji w nowej formie.
            if (_lastForm != form)
            {
                // Cancel drops pending flow actions of the old form. The return then skips every
                // action on the frame of the switch.
                Cancel();
                _lastForm = form;
                _left = left;
                _right = right;
                return;
            }
            // Being in liquid gates the storm, the ice floe and the water push, and it is passed
            // to BiteAllowed.
            var liquid = p.InLiquid() || p.IsSwimming();
            // A seeker leap puts bites and leaps on a shared 3-second wait through _biteAt.
            if (form == 4 && AnsuzSeekerLeap.Tick(p, left, _left, Time.time >= _biteAt)) { _biteAt = Time.time + 3f; AnsuzSfx.Play(p, "szuk.skok"); }
            if (form == 0)
            {
                if (Paid(p, form, false, left, _left, AnsuzFormsConfig.CryCost.Value, true))
                {
                    AnsuzSfx.Play(p, "kruk.krzyk");
                    // Cry: radius 8, no push, applies the CrySE status effect.
                    Pulse(p, 8f, 0f, CrySE.GetStableHashCode());
                    Cooldown(form, false, 4f);
                }
                if (Paid(p, form, true, right, _right, AnsuzFormsConfig.GustCost.Value, true))
                {
                    AnsuzSfx.Play(p, "kruk.podmuch");
                    // Gust: radius 10, push force 65, no status effect.
                    Pulse(p, 10f, 65f, 0);
                    Cooldown(form, true, 5f);
                }
            }
            else if (left && !_left && Time.time >= _biteAt && AnsuzFormAbilityRules.BiteAllowed(form, liquid))
            {
                AnsuzEnvironment.BreakCamouflage(p);
                AnsuzSfx.Play(p, AnsuzSfx.BiteKey(form));
                // Form 7 bites with reach 5 and damage 45. Form 5 bites with reach 4 and damage 55
                // and can also hit trees. Other forms bite with reach 2.7 and damage 25.
                Bite(p, form == 7 ? 5f : form == 5 ? 4f : 2.7f, form == 7 ? 45f : form == 5 ? 55f : 25f, form == 5);
                // The troll waits 1.2 s between bites, other forms wait 0.65 s.
                _biteAt = Time.time + (form == 5 ? 1.2f : 0.65f);
            }
            // The pack is available only when _packUntil has passed and a Wolf prefab exists. This
            // matches the guard inside SummonPack.
            if (form == 1 && Paid(p, form, true, right, _right, AnsuzFormsConfig.PackCost.Value, Time.time >= _packUntil && PackPrefab()))
            {
                // Koszt płaci się za poprawne użycie sfory, także gdy chwilowo nie ma wolnych słotów.
                SummonPack(p);
                Cooldown(form, true, 60f);
            }
            // The storm and the ice floe need the player in liquid and outside ash areas.
            if (form == 2 && Paid(p, form, true, right, _right, AnsuzFormsConfig.StormCost.Value, liquid && !AnsuzEnvironment.IsAsh(p.transform.position)))
            {
                AnsuzSfx.Play(p, "waz.sztorm");
                AnsuzEnvironment.StartStorm(p);
                Cooldown(form, true, 45f);
            }
            if (form == 4 && Paid(p, form, true, right, _right, AnsuzFormsConfig.CamouflageCost.Value, !AnsuzEnvironment.Camouflaged(p)))
            {
                AnsuzSfx.Play(p, "szuk.kamuflaz");
                AnsuzEnvironment.StartCamouflage(p);
                Cooldown(form, true, 24f);
            }
            if (form == 5 && Paid(p, form, true, right, _right, AnsuzFormsConfig.RockCost.Value, true))
            {
                AnsuzEnvironment.BreakCamouflage(p);
                AnsuzSfx.Play(p, "troll.glaz");
                AnsuzRock.Throw(p);
                Cooldown(form, true, 5f);
            }
            if (form == 6)
            {
                if (Paid(p, form, true, right, _right, AnsuzFormsConfig.IceCost.Value, liquid && !AnsuzEnvironment.IsAsh(p.transform.position)))
                {
                    AnsuzSfx.Play(p, "foka.kra");
                    AnsuzEnvironment.StartIce(p);
                    Cooldown(form, true, 30f);
                }
            }
            // The water push uses a fixed cost of 8 instead of a config value. It is a Pulse with
            // radius 8 and push force 70.
            if (form == 7 && Paid(p, form, true, right, _right, 8f, liquid))
            {
                AnsuzSfx.Play(p, "bonemaw.odrzut");
                Pulse(p, 8f, 70f, 0);
                Cooldown(form, true, 8f);
            }
            // Stored last, so the next Tick sees this frame's buttons as the previous ones.
            _left = left;
            _right = right;
        }

        /// <summary>
        /// Key used by AnsuzFlowPay for one form-and-button action, so each action has its own
        /// flow.
        /// </summary>
        private static string Id(int form, bool secondary)
        {
            return "forma" + form + (secondary ? "prawy" : "lewy");
        }

        /// <summary>
        /// Each form and button pair maps to its own slot, for example form 4 right button gives
        /// 4*2+1 = 9.
        /// </summary>
        private static int Slot(int form, bool secondary)
        {
            return form * 2 + (secondary ? 1 : 0);
        }

        private static void Cooldown(int form, bool secondary, float seconds)
        {
            Ready[Slot(form, secondary)] = Time.time + seconds;
        }
        /// <summary>
        /// AnsuzFlowPay.Action decides whether to act this frame. A slot that is not ready never
        /// pays. A prepaid charge is used first. Otherwise Have is asked about cost times Rate
        /// (never below zero), while Pay gets the unscaled cost.
        /// </summary>
        private static bool Paid(Player p, int form, bool secondary, bool held, bool previous, float cost, bool available)
        {
            float readyAt;
            Ready.TryGetValue(Slot(form, secondary), out readyAt);
            bool ready = available && Time.time >= readyAt;
            if (!MagiaRuniczna.AnsuzFlowPay.Action(Id(form, secondary), held, held && !previous, ready, cost) || !ready) return false;
            if (MagiaRuniczna.AnsuzFlowPay.TakePrepaid()) return true;
            if (!MagiaRuniczna.MagiaEnergy.Have(p, cost * Mathf.Max(0f, MagiaRuniczna.MagiaEnergy.Rate()))) return false;
            MagiaRuniczna.MagiaEnergy.Pay(p, cost, MagiaRuniczna.EnergyUse.Cast);
            return true;
        }

        internal static void Cancel()
        {
            // Both button actions of the last form are cancelled, because only one form's actions
            // can be pending.
            if (_lastForm >= 0) { MagiaRuniczna.AnsuzFlowPay.CancelAction(Id(_lastForm, false)); MagiaRuniczna.AnsuzFlowPay.CancelAction(Id(_lastForm, true)); }
            AnsuzSeekerLeap.Cancel();
            _lastForm = -1; _left = false; _right = false;
        }

        private static GameObject PackPrefab()
        {
            // Returns null when no ZNetScene exists.
            return ZNetScene.instance ? ZNetScene.instance.GetPrefab("Wolf") : null;
        }
        private static void SummonPack(Player p)
        {
            // The howl plays even when the guards below stop the summon.
            AnsuzWolf.StartHowl(p);
            var prefab = PackPrefab();
            if (!prefab || Time.time < _packUntil) return;
            _packUntil = Time.time + 60f;
            int current = 0;
            // Counts this player's living familiars flagged as pack wolves. PackSlots turns that
            // count into how many may still be spawned.
            foreach (var w in AlgizFamiliar.All) if (w && w.IsAlive && w.OwnerPid == p.GetPlayerID())
                {
                    var nv = w.GetComponent<ZNetView>();
                    if (nv && nv.IsValid() && nv.GetZDO().GetBool("ansuz_pack")) current++;
                }
            int slots = AnsuzFormRules.PackSlots(current);
            for (int i = 0; i < slots; i++)
            {
                // The first wolf goes 2 m to the player's left and every further wolf 2 m to the
                // right.
                var sp = p.transform.position + p.transform.right * (i == 0 ? -2f : 2f);
                // Casts 8 m down from 3 m above the spot. Where no ground is found, that wolf is
                // skipped.
                if (Physics.Raycast(sp + Vector3.up * 3f, Vector3.down, out var h, 8f, MagiaCasterKit.GroundMask, QueryTriggerInteraction.Ignore))
                {
                    sp = h.point + Vector3.up * 0.2f;
                    AlgizSpawn.Create(prefab, sp, p.transform.rotation, go =>
                    {
                        var nv = go.GetComponent<ZNetView>();
                        // Only the owner writes the flag that later pack counts rely on. Removing
                        // CharacterDrop keeps summoned wolves from dropping anything.
                        if (nv && nv.IsValid() && nv.IsOwner()) nv.GetZDO().Set("ansuz_pack", true);
                        var drop = go.GetComponent<CharacterDrop>();
                        if (drop) UnityEngine.Object.Destroy(drop);
                        go.AddComponent<AlgizFamiliar>().Init(p, SummonKind.Wolf, 60f, SummonTypes.Reserve(SummonKind.Wolf), 0f);
                    });
                }
            }
        }

        /// <summary>
        /// Hits every valid enemy once in a sphere ahead of the chest, which is 1 m above the feet.
        /// For reach 2.7 the centre is 1.35 ahead and the radius about 1.76. When trees is true,
        /// world objects that AnsuzTrollWorld accepts are struck too. The attack animation plays
        /// whether or not anything was hit.
        /// </summary>
        internal static void Bite(Player p, float reach, float damage, bool trees)
        {
            var origin = p.transform.position + Vector3.up;
            var dir = p.GetLookDir();
            var hit = new HashSet<GameObject>();
            foreach (var c in Physics.OverlapSphere(origin + dir * (reach * 0.5f), reach * 0.65f, MagiaRuniczna.MagiaLmbExtras.HitMask(), QueryTriggerInteraction.Ignore))
            {
                if (!c || c.transform.IsChildOf(p.transform)) continue;
                var ch = c.GetComponentInParent<Character>();
                if (ch)
                {
                    if (!MagiaRuniczna.MagiaHostileFilter.IsValidEnemy(ch, p.GetPlayerID()) || !hit.Add(ch.gameObject)) continue;
                    var toward = ch.GetCenterPoint() - origin;
                    // A dot product of at least 0.15 keeps targets within about 81 degrees of the
                    // look direction, and Clear requires an open line.
                    if (Vector3.Dot(dir, toward.normalized) < .15f || !Clear(p, origin, ch.GetCenterPoint(), ch.transform)) continue;
                    var attack = Hit(p, ch.GetCenterPoint(), toward.normalized, damage);
                    attack.m_hitCollider = c;
                    ch.Damage(attack);
                    continue;
                }
                if (!trees) continue;
                var target = AnsuzTrollWorld.Target(c, out var standing);
                if (!target) continue;
                var point = c.ClosestPoint(origin);
                // The hit set goes to Strike as well, so characters and objects share one per-bite
                // record.
                if (Clear(p, origin, point, target.transform)) AnsuzTrollWorld.Strike(p, c, point, dir, damage, hit);
            }
            AnsuzVisualState.Attack(p, "attack");
        }

        /// <summary>
        /// Builds a blunt player hit with push force 15. Pulse overrides the push force and adds
        /// the status effect.
        /// </summary>
        internal static HitData Hit(Player p, Vector3 point, Vector3 dir, float damage)
        {
            var h = new HitData { m_point = point, m_dir = dir, m_hitType = HitData.HitType.PlayerHit, m_pushForce = 15f };
            h.m_damage.m_blunt = damage;
            h.SetAttacker(p);
            return h;
        }
        /// <summary>
        /// Any collider on the line that belongs to neither the player nor the target blocks, so
        /// the order of RaycastAll results does not matter.
        /// </summary>
        private static bool Clear(Player p, Vector3 from, Vector3 to, Transform target)
        {
            foreach (var r in Physics.RaycastAll(from, (to - from).normalized, Vector3.Distance(from, to), MagiaRuniczna.MagiaLmbExtras.HitMask(), QueryTriggerInteraction.Ignore))
                if (r.collider && !r.collider.transform.IsChildOf(p.transform) && !r.collider.transform.IsChildOf(target)) return false;
            return true;
        }
        /// <summary>
        /// Sends a zero-damage hit carrying push and status to every non-boss valid enemy within
        /// radius, measured between transforms, that has an open line. The ring visual spawns even
        /// when nothing is affected.
        /// </summary>
        private static void Pulse(Player p, float radius, float force, int status)
        {
            foreach (var ch in Character.GetAllCharacters())
            {
                if (!MagiaRuniczna.MagiaHostileFilter.IsValidEnemy(ch, p.GetPlayerID()) ||
                    ch.m_boss || Vector3.Distance(ch.transform.position, p.transform.position) > radius) continue;
                if (!Clear(p, p.GetCenterPoint(), ch.GetCenterPoint(), ch.transform)) continue;
                var d = (ch.transform.position - p.transform.position).normalized;
                var h = Hit(p, ch.GetCenterPoint(), d, 0f);
                h.m_pushForce = force;
                h.m_statusEffectHash = status;
                ch.Damage(h);
            }
            AnsuzSerpentRing.Spawn(p.transform.position, radius, .6f, new Color(.7f, .85f, 1f, .6f), "");
        }
    }
}
