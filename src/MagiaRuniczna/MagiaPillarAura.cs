/*
 * Runs the owner-side and local effects of the runes set in a rune pillar. OwnerTick receives the
 * pillar's pool and a per-rune timer by reference and deducts upkeep for the elapsed dt. It then
 * builds a Ctx, calls the rune's Owner callback and copies Ctx.Pool and Ctx.Timer back, so
 * callbacks such as GuardOwner can spend the pool and schedule their next run. LocalTick calls the
 * rune's Local callback on each client. The Eihwaz and Uruz callbacks keep a short-lived status
 * effect on the local player while they are inside the circle. Guard spawns guardians tagged with
 * the pillar's ZDOID, which lets CountGuards cap their number per pillar.
 */
using System;
using Jotunn.Managers;
using Jotunn.Utils;
using MagiaRuniczna.Core;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Aury Słupa Runicznego: praca właściciela (<see cref="OwnerTick"/>) i efekty
    /// u lokalnego gracza (<see cref="LocalTick"/>).
    /// </summary>
    internal static class MagiaPillarAura
    {
        internal const float MannazPeriod = 10f;
        /// <summary>
        /// Pool cost of one guardian spawn. GuardOwner does nothing until the pool holds at least
        /// this much.
        /// </summary>
        internal const float SummonCost = 20f;
        internal const float SummonLife = 60f;
        internal const float SummonGap = 2f;
        internal const int SummonsDefault = 3;
        internal const int SummonsMax = 5;
        /// <summary>
        /// Share of drained health given to each player in the circle. For example, 10 drained
        /// means every such player heals 1.5.
        /// </summary>
        internal const float NaudizHealShare = 0.15f;
        internal const float AuraLinger = 3f;
        /// <summary>
        /// ZDO key holding the source pillar's ZDOID on each guardian; CountGuards reads it back.
        /// </summary>
        internal const string ZSummonSource = "mr_slup_src";
        internal const float FullCharge = 1f;

        /// <summary>Mannaz, <b>co 10 s</b>: odsyła do
        /// <see cref="RuneOfMannaz.MannazMark.MarkFromPoint"/>.</summary>
        internal static void MannazOwner(Ctx c)
        {
            // A timer at 0 marks on the first call, then every 10 seconds after that.
            c.Timer -= c.Dt;
            if (c.Timer > 0f) return;
            c.Timer = 10f;
            RuneOfMannaz.MannazMark.MarkFromPoint(c.Centre, c.Radius, c.Level);
        }

        /// <summary>Sigel: co 2 s przywołuje <b>jednego</b> strażnika naraz, gdy jest co
        /// najmniej jeden wróg w zasięgu, a strażników na krąg jeszcze nie ma dość. Każde
        /// przywołanie kosztuje 20 z zapasu słupa.</summary>
        internal static void GuardOwner(Ctx c)
        {
            c.Timer -= c.Dt;
            // The timer keeps running down while the pool is short, so spawning resumes as soon as
            // the pool reaches 20.
            if (c.Timer > 0f || c.Pool < SummonCost) return;
            // When no guardian spawns (no enemy in range, cap reached or no prefab), the pool and
            // timer are left as they are and the attempt repeats next tick.
            if (!Guard(c.Pc, c.Pr.Id, c.Radius, c.Level, c.MaxSummons, c.Slot)) return;
            // Example: a pool of 50 spawns one guardian and drops to 30 with a 2 s wait. The next
            // spawn leaves 10, and spawning then stops until the pool refills.
            c.Pool -= SummonCost;
            c.Timer = 2f;
        }

        /// <summary>
        /// Thurisaz: twarda bariera. Wróg na brzegu kręgu dostaje obrażenia (przebicie
        /// i cięcie) zależne od poziomu Thurisaza, odrzut 40 i połowę zachwiania.
        /// </summary>
        internal static void ThurisazOwner(Ctx c) { Thurisaz(c.Centre, c.Radius, c.Level, c.Dt); }

        /// <summary>Naudiz: wysysa życie wrogów w kręgu, widocznych z glifu, i leczy graczy
        /// w kręgu częścią wyssanego.</summary>
        internal static void NaudizOwner(Ctx c) { Naudiz(c.Pc, c.Radius, c.Level, c.Dt); }

        /// <summary>Wróg dla aur słupa.</summary>
        internal static bool Hostile(Character ch)
        {
            return MagiaHostileFilter.IsValidEnemy(ch, 0L);
        }

        internal static float ThurisazPerSecond(int level, Character ch)
        {
            // The level is clamped to 1 through 4, and the target's max health and boss flag feed
            // the damage formula. A null character counts as 0 health and not a boss.
            return RuneOfThurisaz.RuneOfThurisazPlugin.WallDamageFor(Mathf.Clamp(level, 1, 4),
                ch != null ? MrEffects.MaxHp(ch) : 0f,
                ch != null && MrEffects.Boss(ch));
        }

        private static void Thurisaz(Vector3 c, float r, int level, float dt)
        {
            foreach (var ch in Character.GetAllCharacters())
            {
                if (!Hostile(ch)) continue;
                var d = ch.transform.position - c;
                d.y = 0f;
                // Horizontal distance from the centre. With r = 10, only enemies between 8.8 m and
                // 10.6 m fall in the damage band checked next.
                float dist = d.magnitude;
                // Pierścień obrażeń przy brzegu kręgu.
                if (dist < r - 1.2f || dist > r + 0.6f) continue;
                // Pushes the enemy outward from the centre. Vector3.forward is a fallback for an
                // enemy standing almost exactly on the centre.
                Vector3 dir = dist > 0.01f ? d / dist : Vector3.forward;
                var hd = new HitData();
                // Per-second damage is multiplied by dt, so the total per second does not depend
                // on frame rate. It is split 55% pierce and 45% slash.
                float total = ThurisazPerSecond(level, ch) * dt;
                hd.m_damage.m_pierce = total * 0.55f;
                hd.m_damage.m_slash = total * 0.45f;
                hd.m_point = ch.GetCenterPoint();
                hd.m_dir = dir;
                hd.m_pushForce = 40f;
                hd.m_staggerMultiplier = 0.5f;
                try { ch.Damage(hd); } catch (Exception e) { MagiaLog.Site("MagiaPillarAura.Thurisaz#1", e); }
            }
        }

        private static void Naudiz(MagiaPillarPiece pc, float r, int level, float dt)
        {
            // Falls back to 2 per second if DrainFor throws.
            float drain = 2f;
            try { drain = RuneOfNaudiz.RuneOfNaudizPlugin.DrainFor(level); }
            catch (Exception e) { MagiaLog.Site("MagiaPillarAura.Naudiz#1", e); }
            // Range and line of sight are both measured from the glyph, not from the pillar base.
            Vector3 from = pc.GlyphWorld;
            float drained = 0f;
            foreach (var ch in Character.GetAllCharacters())
            {
                if (!Hostile(ch)) continue;
                Vector3 to = ch.GetCenterPoint();
                if (Vector3.Distance(from, to) > r) continue;
                RaycastHit hit;
                // The enemy is skipped only when the line hits something other than that enemy or
                // this pillar. A clear line, or a hit on either of them, counts as visible.
                if (Physics.Linecast(from, to, out hit, s_rayMask) && hit.collider != null
                    && hit.collider.GetComponentInParent<Character>() != ch
                    && hit.collider.GetComponentInParent<MagiaPillarPiece>() != pc) continue;
                // Clamped to the target's remaining health so the total excludes overkill. With
                // drain 5, dt 0.2 and an enemy at 0.5 health, 0.5 is drained instead of 1.
                float amount = Mathf.Min(drain * dt, ch.GetHealth());
                if (amount <= 0f) continue;
                var hd = new HitData();
                hd.m_damage.m_damage = amount;
                hd.m_point = to;
                hd.m_dir = (from - to).normalized;
                // The amount counts toward healing only if Damage did not throw.
                try { ch.Damage(hd); drained += amount; }
                catch (Exception e) { MagiaLog.Site("MagiaPillarAura.Naudiz#2", e); }
            }
            if (drained <= 0f) return;
            float heal = drained * NaudizHealShare;
            foreach (var pl in Player.GetAllPlayers())
            {
                // Players are measured in 3D from the pillar base, not from the glyph. Every
                // player in range gets the full heal share; it is not divided among them.
                if (pl == null || pl.IsDead()
                    || Vector3.Distance(pl.transform.position, pc.transform.position) > r) continue;
                try { pl.Heal(heal, true); }
                catch (Exception e) { MagiaLog.Site("MagiaPillarAura.Naudiz#3", e); }
            }
        }

        /// <summary>Ile żywych przywołańców należy do TEGO słupa (<c>ZSummonSource</c>):
        /// przywołaniec gracza nie wlicza się do sigla.</summary>
        internal static int CountGuards(MagiaPillarPiece pc, float r)
        {
            int n = 0;
            // The parameter r is not used, so guardians of this pillar are counted wherever they
            // are.
            var me = pc.ZdoId;
            foreach (var ch in Character.GetAllCharacters())
            {
                if (ch == null || ch.IsDead()) continue;
                var zn = ch.GetComponent<ZNetView>();
                var z = zn != null && zn.IsValid() ? zn.GetZDO() : null;
                // Guardians are matched by their ZDOID tag, so summons from other sources do not
                // count toward the pillar's cap.
                if (z != null && z.GetZDOID(ZSummonSource) == me) n++;
            }
            return n;
        }

        /// <summary>
        /// Przywołuje <b>jednego</b> strażnika przy słupie, zwróconego ku najbliższemu
        /// wrogowi. Algiz bierze go z <c>RuneOfAlgiz</c>, inne runy z <c>RuneOfDanceMacabre</c>;
        /// rodzaj losuje się z maski gniazda i poziomu, a życie to pełny zapas runy.
        /// </summary>
        private static bool Guard(MagiaPillarPiece pc, MagiaRuneId id, float r, int level, int maxSummons, int slot)
        {
            var me = Player.m_localPlayer;
            // The local player becomes the guardian's owner in Init, so no spawn happens without
            // one.
            if (me == null) return false;
            Character target = null;
            float best = float.MaxValue;
            foreach (var ch in Character.GetAllCharacters())
            {
                if (!Hostile(ch)) continue;
                float dist = Vector3.Distance(ch.transform.position, pc.transform.position);
                // Finds the nearest hostile within r of the pillar in 3D; ties keep the first one
                // found.
                if (dist > r || dist >= best) continue;
                best = dist;
                target = ch;
            }
            if (target == null) return false;
            // Limits the cap to between 1 and 5, whatever the caller passes.
            int cap = Mathf.Clamp(maxSummons, 1, 5);
            if (CountGuards(pc, r + 40f) >= cap) return false;
            var d = target.transform.position - pc.transform.position;
            d.y = 0f;
            // Faces the target horizontally, falling back to forward when the target is almost
            // exactly at the pillar.
            d = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward;
            // The spawn point is 1.6 m toward the target.
            var pos = pc.transform.position + d * 1.6f;
            try
            {
                // On land the spawn height snaps to solid ground. On a ship it keeps the pillar's
                // height.
                if (!pc.OnShip && ZoneSystem.instance != null
                    && ZoneSystem.instance.GetSolidHeight(pos, out var h, 1000))
                    pos.y = h;
            }
            catch (Exception e) { MagiaLog.Site("MagiaPillarAura.Guard#1", e); }
            var rot = Quaternion.LookRotation(d);
            GameObject go = null;
            // Combines the guardian kinds chosen for this slot with the kinds unlocked at this
            // rune level. Pick draws one kind from the result at random, and a negative value
            // means none is available.
            int mask = MagiaPillarGuards.Effective(pc.GuardKindsAt(slot), MagiaPillarGuards.UnlockedMask(id, level));
            int kind = MagiaPillarGuards.Pick(mask, UnityEngine.Random.value);
            if (kind < 0) return false;
            try
            {
                if (id == MagiaRuneId.Algiz)
                {
                    var k = (RuneOfAlgiz.SummonKind)kind;
                    var prefab = RuneOfAlgiz.SummonTypes.ResolvePrefab(k);
                    if (prefab == null) return false;
                    go = UnityEngine.Object.Instantiate(prefab, pos + Vector3.up * 0.2f, rot);
                    // The tag is set right after instantiation so that CountGuards counts the new
                    // guardian on the next attempt.
                    Tag(go, pc);
                    int lb = Stars(id, level);
                    var ch = go.GetComponent<Character>();
                    // Character level is stars plus one, so 1 or 2 extra stars become level 2 or
                    // 3.
                    if (ch != null && lb > 0) ch.SetLevel(lb + 1);
                    var hu = go.GetComponent<Humanoid>();
                    if (hu != null)
                        RuneOfAlgiz.SummonLoadout.Force(hu, k);
                    var f = go.AddComponent<RuneOfAlgiz.AlgizFamiliar>();
                    float lifetime = FullLife(id, level);
                    // The lifetime is the full-charge duration from FullLife.
                    f.Init(me, k, lifetime, 0f, 1f);
                    MagiaRunicznaPlugin.Log?.LogInfo("Słup: strażnik " + MagiaPillarGuards.Name(id, kind) + ", "
                        + MagiaPillarSaturationWords.Of(level) + ", " + lb + "★, " + lifetime.ToString("0")
                        + " s (maska " + mask + ")");
                    // Sends the guardian straight at the enemy that triggered the spawn.
                    f.SetHunt(target);
                }
                else
                {
                    var k = (RuneOfDanceMacabre.SummonKind)kind;
                    var prefab = RuneOfDanceMacabre.SummonTypes.ResolvePrefab(k);
                    if (prefab == null) return false;
                    go = UnityEngine.Object.Instantiate(prefab, pos + Vector3.up * 0.2f, rot);
                    Tag(go, pc);
                    int lb = Stars(id, level);
                    var ch = go.GetComponent<Character>();
                    if (ch != null && lb > 0) ch.SetLevel(lb + 1);
                    var hu = go.GetComponent<Humanoid>();
                    if (hu != null)
                        RuneOfDanceMacabre.SummonLoadout.Force(hu, k);
                    var f = go.AddComponent<RuneOfDanceMacabre.DanceMinion>();
                    float lifetime = FullLife(id, level);
                    f.Init(me, k, lifetime, 0f, 1f, 1);
                    MagiaRunicznaPlugin.Log?.LogInfo("Słup: strażnik " + MagiaPillarGuards.Name(id, kind) + ", "
                        + MagiaPillarSaturationWords.Of(level) + ", " + lb + "★, " + lifetime.ToString("0")
                        + " s (maska " + mask + ")");
                    f.SetHunt(target);
                }
            }
            catch (Exception e)
            {
                MagiaLog.Once(MagiaRunicznaPlugin.Log, "slup.guard",
                    "Słup runiczny, przywołanie: " + e.Message, BepInEx.Logging.LogLevel.Warning);
                // If the object was created before the exception, the spawn still counts, so
                // GuardOwner charges the pool and starts the timer.
                return go != null;
            }
            try { MagiaSoftTone.Play(MagiaSoftTone.Voice.Gebo, pos, true, 0.5f); }
            catch (Exception e) { MagiaLog.Site("MagiaPillarAura.Guard#2", e); }
            return true;
        }

        /// <summary>Pełne życie przywołańca dla id runy i poziomu, na pełnym zapasie.</summary>
        internal static float FullLife(MagiaRuneId id, int level)
        {
            // Charge is fixed at 1, so pillar guardians always get the rune's full-charge
            // lifetime.
            return id == MagiaRuneId.Algiz
                ? RuneOfAlgiz.RuneOfAlgizPlugin.DurationForCharge(level, 1f)
                : RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.DurationForCharge(level, 1f);
        }

        /// <summary>Losuje dodatkowe gwiazdki przywołańca (0-2).</summary>
        private static int Stars(MagiaRuneId id, int level)
        {
            float c2, c3;
            if (id == MagiaRuneId.Algiz)
                RuneOfAlgiz.RuneOfAlgizPlugin.StarOdds(level, 1f, out c2, out c3);
            else
                RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.StarOdds(level, 1f, out c2, out c3);
            float roll = UnityEngine.Random.value;
            // Example: with c3 0.1 and c2 0.3, a roll below 0.1 gives 2 stars, below 0.4 gives 1
            // star, and anything else gives none.
            return roll < c3 ? 2 : (roll < c3 + c2 ? 1 : 0);
        }

        private static void Tag(GameObject go, MagiaPillarPiece pc)
        {
            var zn = go != null ? go.GetComponent<ZNetView>() : null;
            // The tag is written only when the object has a valid networked view; otherwise the
            // guardian is not counted toward the cap.
            if (zn != null && zn.IsValid()) zn.GetZDO().Set(ZSummonSource, pc.ZdoId);
        }

        /// <summary>
        /// Layers that can block the Naudiz line-of-sight check.
        /// </summary>
        internal static readonly int s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

        internal static void LocalTick(MagiaPillarPiece pc, PillarRune pr, int level, float radius, bool active)
        {
            // Runes without a Local callback do nothing here. Failures are logged once per rune
            // id, so a repeated error does not flood the log every tick.
            if (pr.Local == null) return;
            try { pr.Local(pc, level, radius, active); }
            catch (Exception e)
            {
                MagiaLog.Once(MagiaRunicznaPlugin.Log, "slup.aura." + pr.Id,
                    "Słup runiczny, aura " + pr.Id + ": " + e.Message, BepInEx.Logging.LogLevel.Warning);
            }
        }

        /// <summary>Lokalny gracz w promieniu kręgu albo null.</summary>
        internal static Player LocalInside(MagiaPillarPiece pc, float radius)
        {
            var me = Player.m_localPlayer;
            if (me == null || me.IsDead()) return null;
            var d = me.transform.position - pc.transform.position;
            d.y = 0f;
            // Horizontal distance, inclusive of the radius.
            return d.magnitude <= radius ? me : null;
        }

        internal static void NaudizLocal(MagiaPillarPiece pc, int level, float radius, bool active)
        {
            // The drain visual is added on first use and kept alive while the aura is active; it
            // is switched off once the aura stops.
            var hm = pc.GetComponent<PillarDrainFx>();
            if (active)
            {
                if (hm == null) hm = pc.gameObject.AddComponent<PillarDrainFx>();
                hm.Keep(pc, radius);
            }
            else if (hm != null) hm.Off();
        }

        internal static void EihwazLocal(MagiaPillarPiece pc, int level, float radius, bool active)
        {
            // Nothing is refreshed when the aura is inactive or the player is outside the circle,
            // so the 3-second lifetime lets the effect fade out.
            var me = active ? LocalInside(pc, radius) : null;
            var man = me != null ? me.GetSEMan() : null;
            if (man == null) return;
            var se = man.GetStatusEffect(SE_SlupEihwaz.Hash) as SE_SlupEihwaz;
            // An effect already on the player is reused, so only one copy exists.
            if (se == null) se = man.AddStatusEffect(SE_SlupEihwaz.Make(level, PillarRune.All[MagiaRuneId.Eihwaz])) as SE_SlupEihwaz;
            // Fill is rounded so Apply recomputes only when the pool moves by a 5% step. ResetTime
            // on every tick keeps the effect alive while the player stays inside.
            if (se != null) { se.Apply(level, SE_SlupEihwaz.FillOf(pc.Pool, pc.Cap())); se.ResetTime(); }
        }

        internal static void UruzLocal(MagiaPillarPiece pc, int level, float radius, bool active)
        {
            var me = active ? LocalInside(pc, radius) : null;
            var man = me != null ? me.GetSEMan() : null;
            if (man == null) return;
            var se = man.GetStatusEffect(SE_SlupUruz.Hash) as SE_SlupUruz;
            if (se == null) se = man.AddStatusEffect(SE_SlupUruz.Make(level, PillarRune.All[MagiaRuneId.Uruz])) as SE_SlupUruz;
            if (se != null) { se.Apply(level); se.ResetTime(); }
        }

        internal static Sprite IconSprite(PillarRune pr)
        {
            return pr != null ? MagiaRuneDisplay.IconSprite(pr.Id) : null;
        }

        // --------------------------------------------------------- stan pomocniczy
        internal sealed class Ctx
        {
            /// <summary>
            /// One Ctx is built per OwnerTick call. Callbacks edit Pool and Timer on it, and
            /// OwnerTick writes both back to the caller's ref values.
            /// </summary>
            internal MagiaPillarPiece Pc; internal PillarRune Pr;
            internal int Level; internal float Radius, Dt;
            /// <summary>Gniazdo strażnika.</summary>
            internal int Slot; internal int MaxSummons;
            /// <summary>Zapas słupa; zmiany wracają do właściciela.</summary>
            internal float Pool;
            internal float Timer;
            /// <summary>
            /// Read live from the pillar's transform, so it follows a moving pillar, for example
            /// one on a ship.
            /// </summary>
            internal Vector3 Centre { get { return Pc.transform.position; } }
        }

        internal static bool OwnerTick(MagiaPillarPiece pc, PillarRune pr, int level, float radius, int maxSummons,
            ref float pool, float dt, ref float timerA, int slot = 0)
        {
            // Upkeep scaled to this tick's length.
            float upkeep = pr.UpkeepFor(level, radius) * dt;
            // A rune with no upkeep and no Owner callback always counts as running.
            if (pr.Upkeep <= 0f && pr.Owner == null) return true;
            // Returns false when the pool cannot cover this tick's upkeep or is practically empty.
            // In that case nothing is charged and the callback does not run.
            if (pool < upkeep || pool <= 0.01f) return false;
            var ctx = new Ctx
            {
                Pc = pc, Pr = pr, Level = level, Radius = radius, Dt = dt,
                Slot = slot, MaxSummons = maxSummons, Pool = pool, Timer = timerA,
            };
            bool acting = true;
            // Defaults to acting if the check throws. When the check returns false, no upkeep is
            // charged but the Owner callback still runs.
            try { acting = MagiaActing.Pillar(pr.Id, pc.transform.position, radius); }
            catch (Exception e) { MagiaLog.Site("MagiaPillarAura.Acting", e); }
            // Updates the caller's pool and the Ctx copy together, so the callback sees the pool
            // after upkeep.
            if (acting) ctx.Pool = pool -= upkeep;
            if (pr.Owner == null) return true;
            try { pr.Owner(ctx); }
            catch (Exception e) { MagiaLog.Site("MagiaPillarAura.Owner." + pr.Id, e); }
            // Copies back whatever the callback spent and the timer it set.
            pool = ctx.Pool; timerA = ctx.Timer;
            return true;
        }
    }

    /// <summary>Eihwaz ze słupa: wytrzymałość, szybkość i skok w kręgu.</summary>
    public class SE_SlupEihwaz : SE_Stats
    {
        public const string SEName = "SE_MagiaSlupEihwaz";
        /// <summary>
        /// Key used to find an existing copy of this effect on the player.
        /// </summary>
        public static readonly int Hash = "SE_MagiaSlupEihwaz".GetStableHashCode();

        private int _level;
        /// <summary>
        /// Starts at -1, a value FillOf never returns, so the first Apply with a fill always
        /// recomputes.
        /// </summary>
        private float _fill = -1f;

        internal static SE_SlupEihwaz Make(int level, PillarRune pr)
        {
            var se = ScriptableObject.CreateInstance<SE_SlupEihwaz>();
            se.name = SEName;
            se.m_name = "Eihwaz ze słupa";
            se.m_tooltip = "Wytrzymałość ze Słupa runicznego. Gaśnie chwilę po wyjściu z kręgu.";
            // A 3-second lifetime lets the effect fade shortly after the player leaves the circle,
            // because refreshes stop then.
            se.m_ttl = 3f;
            se.m_icon = MagiaPillarAura.IconSprite(pr);
            se.Apply(level);
            return se;
        }

        /// <summary>Wypełnienie zapasu słupa, zaokrąglone do 5%.</summary>
        internal static float FillOf(float pool, float cap)
        {
            // The negated check also returns 0 when cap is NaN.
            if (!(cap > 0.01f)) return 0f;
            // Rounds to steps of 1/20. Example: a pool of 37 with cap 100 gives 0.37 × 20 = 7.4,
            // rounded to 7, so a fill of 0.35.
            return Mathf.Round(Mathf.Clamp01(pool / cap) * 20f) / 20f;
        }

        internal void Apply(int level) { Apply(level, 1f); }

        internal void Apply(int level, float fill)
        {
            // Skips the recompute when level and fill are unchanged.
            if (_level == level && Mathf.Approximately(_fill, fill)) return;
            _level = level;
            _fill = fill;
            // Turns the stamina cost multiplier into an offset: a multiplier of 0.8 becomes -0.2.
            float cost = RuneOfEihwaz.RuneOfEihwazPlugin.StaminaCostMulFor(level) - 1f;
            m_runStaminaDrainModifier = cost;
            m_runStaminaUseModifier = cost;
            m_jumpStaminaUseModifier = cost;
            m_swimStaminaUseModifier = cost;
            m_staminaRegenMultiplier = 1f + RuneOfEihwaz.RuneOfEihwazPlugin.StaminaRegenBonusFor(level);
            m_speedModifier = RuneOfEihwaz.RuneOfEihwazPlugin.SprintSpeedBonusFor(level);
            m_swimSpeedModifier = RuneOfEihwaz.RuneOfEihwazPlugin.SwimSpeedBonusFor(level);
            m_jumpModifier = new Vector3(0f, RuneOfEihwaz.RuneOfEihwazPlugin.JumpBonusFor(level, fill), 0f);
            // Negated so the reduction lowers fall damage.
            m_fallDamageModifier = -RuneOfEihwaz.RuneOfEihwazPlugin.FallDamageReduceFor(level);
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            if (character == null) return;
            try
            {
                // Applies the bonus only while swimming or running; walking speed is left alone.
                if (character.IsSwimming()) speed += baseSpeed * m_swimSpeedModifier;
                else if (character.IsRunning()) speed += baseSpeed * m_speedModifier;
            }
            catch (Exception e) { MagiaLog.Site("MagiaPillarAura.ModifySpeed#1", e); }
            // Stops speed from going negative when the modifiers are negative.
            if (speed < 0f) speed = 0f;
        }
    }

    /// <summary>Uruz ze słupa: mniej obrażeń w kręgu.</summary>
    public class SE_SlupUruz : SE_Stats
    {
        public const string SEName = "SE_MagiaSlupUruz";
        public static readonly int Hash = "SE_MagiaSlupUruz".GetStableHashCode();

        /// <summary>
        /// Damage reduction as a fraction from 0 to 1.
        /// </summary>
        internal float Reduce;

        internal static SE_SlupUruz Make(int level, PillarRune pr)
        {
            var se = ScriptableObject.CreateInstance<SE_SlupUruz>();
            se.name = SEName;
            se.m_name = "Uruz ze słupa";
            se.m_tooltip = "Mniej obrażeń w kręgu Słupa runicznego. Gaśnie chwilę po wyjściu z kręgu.";
            se.m_ttl = 3f;
            se.m_icon = MagiaPillarAura.IconSprite(pr);
            se.Apply(level);
            return se;
        }

        internal static float ReduceFor(int level)
        {
            float cap = 20f;
            try { cap = RuneOfUruz.RuneOfUruzPlugin.ResistCapFor(level); }
            catch (Exception e) { MagiaLog.Site("MagiaPillarAura.ReduceFor#1", e); }
            // Converts the cap from percent to a fraction: 20 becomes 0.2. If ResistCapFor throws,
            // the 20 fallback is used.
            return Mathf.Clamp01(cap / 100f);
        }

        internal void Apply(int level) { Reduce = ReduceFor(level); }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            base.OnDamaged(hit, attacker);
            // Scales the incoming hit by 1 - Reduce; with Reduce 0.2 the player takes 80% of the
            // damage.
            if (hit != null && Reduce > 0f) hit.ApplyModifier(1f - Reduce);
        }
    }
}
