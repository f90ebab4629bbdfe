/*
 * Turns the breaking of a rune circle into a timed area burst that hits enemies around it and
 * syncs to every peer. FromObject runs on the player who broke the circle. It looks up the
 * circle's rule entry by prefab and computes a power value from the circle's ZDO. It then packs a
 * nonce, rule index, position, power and the player's ZDO id. It hands that package to OnBurst
 * locally and broadcasts it as a routed RPC. OnBurst checks and deduplicates the package, draws
 * the expanding ring, and applies the per-rune effect to enemies this peer owns. Tick must keep
 * running so the RPC stays registered and Gebo frenzies advance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaCircleBurst
    {
        /// <summary>
        /// Senders and receivers must use the same RPC name, because the routed RPC is registered
        /// and invoked under this exact string.
        /// </summary>
        internal const string Rpc = "MR_ZerwanieKregu";

        /// <summary>
        /// Cached copy of the config value, so the hot paths check a plain bool; it stays true
        /// until Bind runs.
        /// </summary>
        internal static bool On = true;
        internal static ConfigEntry<bool> Cfg;
        internal static void Bind(ConfigFile cfg, string sec)
        {
            // The setting defaults to enabled and is marked admin-only for the configuration
            // manager.
            Cfg = cfg.Bind(sec, "ZerwanieKreguV1", true, new ConfigDescription(
                "0.40.552 (Telnoza): zerwanie kręgu prawym przyciskiem myszy z Księgą daje "
                + "impuls na wrogów wokół kręgu (siła z puli kręgu i wlewów z ostatnich 60 s): "
                + "Kenaz fala ognia, Tiwaz przygniecenie, Berkano trucizna, Jeran korzenie, "
                + "Fehu żar, Wunjo utrata celu i ucieczka słabszych, Othala odepchnięcie, "
                + "Laguz fala wody z mrozem, Ingwaz drzazgi, Dagaz i Sowilo oślepienie, Gebo "
                + "szał (zamiast zwrotu zapasu), Thurisaz kolce. Bez impulsu: Raidho, Pertho, "
                + "znaki, przywołańce, gaśnięcie samo z siebie, Moje kręgi. Wyłączone: zdjęcie "
                + "jak przed 0.40.552.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Keeps On in step with later edits; the next line takes the value already loaded from
            // the file.
            Cfg.SettingChanged += (s, e) => On = Cfg.Value;
            On = Cfg.Value;
        }

        /// <summary>
        /// s_seen and s_seenOrder together form a window of the last 64 nonces: the set answers
        /// lookups, the queue records arrival order for eviction.
        /// </summary>
        static readonly HashSet<int> s_seen = new HashSet<int>();
        static readonly Queue<int> s_seenOrder = new Queue<int>();
        /// <summary>
        /// Fired counts bursts started on this peer; Applied counts enemies this peer applied an
        /// effect to.
        /// </summary>
        internal static int Fired;
        internal static int Applied;
        /// <summary>
        /// The ZRoutedRpc instance the handler was last registered on; when the instance is
        /// replaced, registration runs again.
        /// </summary>
        static ZRoutedRpc s_reg;

        /// Rejestruje RPC, gdy instancja się zmienia, i prowadzi szał.
        internal static void Tick()
        {
            // The instance is recorded even when Register throws, so a failing registration is
            // logged once per instance rather than on every tick.
            if (ZRoutedRpc.instance != null && s_reg != ZRoutedRpc.instance)
            {
                try { ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnBurst); s_reg = ZRoutedRpc.instance; }
                catch (Exception ex) { MagiaLog.Site("MagiaCircleBurst.Register", ex); s_reg = ZRoutedRpc.instance; }
            }
            // Frenzies only advance while Tick is called; an empty list skips the scan.
            if (s_frenzy.Count > 0) TickFrenzy();
        }

        /// Siłę impulsu liczymy z ZDO zdejmowanego kręgu.
        internal static bool FromObject(GameObject go)
        {
            // Returns false when the feature is off or nothing usable is found; the return value
            // tells the caller whether a burst was sent.
            if (!On || go == null) return false;
            try
            {
                Player me = Player.m_localPlayer;
                if (me == null) return false;

                ZNetView nv = go.GetComponentInParent<ZNetView>();
                // The ZDO can be null for an object without a valid net view; later steps then
                // fall back to zero power.
                ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;

                string prefab = null;
                try
                {
                    // The prefab name comes first from the ZDO's prefab hash, which gives the
                    // registered prefab rather than the name of a spawned clone.
                    if (zdo != null && ZNetScene.instance != null)
                    {
                        GameObject pf = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                        if (pf != null) prefab = pf.name;
                    }
                }
                catch (Exception ex) { MagiaLog.Site("MagiaCircleBurst.Prefab", ex); }
                // Fallback when the ZDO route gives nothing: the prefab name is taken from the net
                // view's object, or from go itself.
                if (string.IsNullOrEmpty(prefab))
                    prefab = Utils.GetPrefabName(nv != null ? nv.gameObject : go);

                int specIdx = MagiaCircleBurstRules.Find(prefab);
                // Objects whose prefab is not in the rule table produce no burst and let the
                // caller handle the removal as before.
                if (specIdx < 0) return false;          // kontrola po prefabie

                var sp = MagiaCircleBurstRules.Specs[specIdx];
                // Pour is read from the ZDO float named by the rule; a rule without a key name, or
                // a missing ZDO, contributes 0.
                float pour = zdo != null && sp.Pour != null ? zdo.GetFloat(sp.Pour, 0f) : 0f;
                // Recent pour is looked up by the circle's ZDO id string at the current time; with
                // no ZDO it is 0.
                float last = zdo != null
                    ? MagiaCircleBurstRules.Recent(zdo.m_uid.ToString(), Time.time) : 0f;
                // Power01 combines the stored pool with recent pours; receivers clamp it to 0..1
                // again, so the value on the wire is not trusted.
                float power = MagiaCircleBurstRules.Power01(pour, last);

                // Wire layout, read back in the same order by OnBurst: format 1, nonce, rule
                // index, position, power, the breaking player's ZDO id.
                ZPackage pkg = new ZPackage();
                pkg.Write(1);
                // A random nonce marks this burst, so a second delivery of the same package is
                // dropped by OnBurst's seen-set.
                pkg.Write(UnityEngine.Random.Range(1, int.MaxValue));
                pkg.Write(specIdx);
                pkg.Write(go.transform.position);
                pkg.Write(power);
                // Stays ZDOID.None if the player has no valid net view; receivers then skip the
                // owner check and find no attacker.
                ZDOID who = ZDOID.None;
                try
                {
                    ZNetView mv = me.GetComponent<ZNetView>();
                    if (mv != null && mv.IsValid()) who = mv.GetZDO().m_uid;
                }
                catch (Exception ex) { MagiaLog.Site("MagiaCircleBurst.Who", ex); }
                pkg.Write(who);

                Fired++;
                // Logged once per rune key, so repeated bursts of the same rune do not flood the
                // log.
                MagiaLog.Once("burst." + sp.Rune,
                    "[Zerwanie kręgu] " + sp.Rune + ": pula " + pour.ToString("0")
                    + " + wlewy 60 s " + last.ToString("0")
                    + " → siła " + power.ToString("0.00"), LogLevel.Info);
                pkg.SetPos(0);
                // The local call reads from a new package built from the bytes, so reading here
                // does not move the read position of pkg before it is broadcast.
                OnBurst(ZNet.GetUID(), new ZPackage(pkg.GetArray()));
                if (ZRoutedRpc.instance != null)
                {
                    // Registers the handler first if the RPC instance has just changed.
                    Tick();
                    // Target 0L addresses every peer; if the package also comes back here, the
                    // nonce check makes it a no-op.
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
                }
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCircleBurst.FromObject", ex); return false; }
        }

        static void OnBurst(long sender, ZPackage pkg)
        {
            try
            {
                // Packages of any other format number are ignored without reading further.
                if (pkg == null || pkg.ReadInt() != 1) return;
                int nonce = pkg.ReadInt();
                int specIdx = pkg.ReadInt();
                Vector3 pos = pkg.ReadVector3();
                float power = pkg.ReadSingle();
                ZDOID who = pkg.ReadZDOID();
                // The rule index comes from the network, so it is range-checked before it is used
                // to index Specs.
                if (specIdx < 0 || specIdx >= MagiaCircleBurstRules.Specs.Length) return; // brak ufania
                // Only power and the x coordinate are checked for NaN or infinity before the
                // values are used.
                if (float.IsNaN(power) || float.IsInfinity(power)
                    || float.IsNaN(pos.x) || float.IsInfinity(pos.x)) return;
                // A nonce already in the window means this burst was handled; once more than 64
                // nonces are held, the oldest are evicted.
                if (!s_seen.Add(nonce)) return;                    // już obsłużone
                s_seenOrder.Enqueue(nonce);
                while (s_seenOrder.Count > 64) s_seen.Remove(s_seenOrder.Dequeue());

                // cudze RPC: tylko gdy nadawca jest właścicielem ZDO gracza
                if (ZNet.instance != null && sender != ZNet.GetUID() && who != ZDOID.None)
                {
                    ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(who) : null;
                    if (z != null && z.GetOwner() != sender) return;
                }

                // Example: a power of 1.7 from a peer becomes 1, and -0.2 becomes 0, before radius
                // and scale are derived.
                power = Mathf.Clamp01(power);
                var sp = MagiaCircleBurstRules.Specs[specIdx];
                float radius = MagiaCircleBurstRules.Radius(specIdx, power);

                // Every receiving peer draws the ring, even when no enemy is in range or owned
                // here.
                ShowWave(pos, radius, sp.Kind);

                // The attacker is resolved from the sender's ZDO id so damage is credited to that
                // player where the instance exists locally; otherwise hits carry no attacker.
                Character attacker = null;
                try
                {
                    if (who != ZDOID.None && ZNetScene.instance != null)
                    {
                        GameObject ao = ZNetScene.instance.FindInstance(who);
                        if (ao != null) attacker = ao.GetComponent<Character>();
                    }
                }
                catch (Exception ex) { MagiaLog.Site("MagiaCircleBurst.Attacker", ex); }

                // Scale is computed once per burst and shared by every enemy, while For adjusts
                // the effect per target for bosses.
                float scale = MagiaCircleBurstRules.Scale(power);
                foreach (Character ch in Character.GetAllCharacters())
                {
                    if (ch == null) continue;
                    if (!MagiaHostileFilter.IsValidEnemy(ch, 0L)) continue;
                    ZNetView nv = ch.GetComponent<ZNetView>();
                    // Effects are applied only by the peer that owns the enemy; each peer runs
                    // this loop, so an enemy is affected by its owner alone.
                    if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;      // tylko właściciel
                    // Distance is full 3D from the circle's position, so height differences count
                    // toward the radius.
                    if (Vector3.Distance(pos, ch.transform.position) > radius) continue;

                    var e = MagiaCircleBurstRules.For(sp.Kind, scale, ch.IsBoss());
                    Apply(ch, sp.Kind, e, pos, attacker);
                    Applied++;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCircleBurst.OnBurst", ex); }
        }

        /// <summary>
        /// Chooses the effect for the rune kind; Effect fields mean different things per kind, such
        /// as Slow being a slow fraction for Tiwaz and Laguz but bleed damage per second for
        /// Thurisaz.
        /// </summary>
        static void Apply(Character ch, MagiaCircleBurstRules.Fx kind,
            MagiaCircleBurstRules.Effect e, Vector3 from, Character attacker)
        {
            Vector3 dir = ch.transform.position - from; dir.y = 0f;
            // Within 0.1 m of the centre, a direction cannot be taken from the offset, so the
            // enemy's facing is used for push.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : ch.transform.forward;

            switch (kind)
            {
                case MagiaCircleBurstRules.Fx.Fire:         // Kenaz
                    Hit(ch, dir, attacker, e.Push, d => d.m_fire = e.Damage); break;
                case MagiaCircleBurstRules.Fx.Crush:        // Tiwaz
                    Hit(ch, dir, attacker, 0f, d => d.m_blunt = e.Damage);
                    Slow(ch, e.Slow, e.Seconds); break;
                case MagiaCircleBurstRules.Fx.Poison:       // Berkano
                    Hit(ch, dir, attacker, 0f, d => d.m_poison = e.Damage); break;
                case MagiaCircleBurstRules.Fx.Root:         // Jeran
                    Hold(ch, e.Slow, e.Seconds); break;
                case MagiaCircleBurstRules.Fx.Ember:        // Fehu — to samo co wybuch ognia
                    Hit(ch, dir, attacker, e.Push, d => d.m_fire = e.Damage); break;
                case MagiaCircleBurstRules.Fx.Calm:         // Wunjo — utrata celu
                    Calm(ch, from, e.Seconds); break;
                case MagiaCircleBurstRules.Fx.Shove:        // Othala — wypchnięcie
                    Hit(ch, dir, attacker, e.Push, d => d.m_blunt = e.Damage); break;
                case MagiaCircleBurstRules.Fx.FrostWave:    // Laguz
                    Hit(ch, dir, attacker, e.Push, d => d.m_frost = e.Damage);
                    Slow(ch, e.Slow, e.Seconds); break;
                case MagiaCircleBurstRules.Fx.Splinters:    // Ingwaz
                    Hit(ch, dir, attacker, e.Push, d => d.m_pierce = e.Damage); break;
                case MagiaCircleBurstRules.Fx.Blind:        // Dagaz, Sowilo
                    Blind(ch, e.Seconds); break;
                case MagiaCircleBurstRules.Fx.Frenzy:       // Gebo — zamiast wracającego zapasu
                    // Gebo does not hit directly; it queues a frenzy that starts after 0.3 s and
                    // deals at least 3 damage per hit.
                    if (e.Seconds > 0f)
                        s_frenzy.Add(new Frenzy
                        {
                            Ch = ch, Until = Time.time + e.Seconds,
                            Next = Time.time + 0.3f, Dmg = Mathf.Max(3f, e.Damage)
                        });
                    break;
                case MagiaCircleBurstRules.Fx.Spikes:       // Thurisaz — kolce
                    Hit(ch, dir, attacker, e.Push, d => d.m_pierce = e.Damage);
                    Bleed(ch, e.Slow, e.Seconds, attacker); break;
            }
        }

        /// <summary>
        /// Lets each rune case set one damage field through a lambda; all other types stay 0 when
        /// the DamageTypes struct is built.
        /// </summary>
        sealed class HitDataBox
        {
            internal float m_fire, m_blunt, m_poison, m_frost, m_pierce;
            internal HitData.DamageTypes Get()
            {
                return new HitData.DamageTypes { m_fire = m_fire, m_blunt = m_blunt,
                    m_poison = m_poison, m_frost = m_frost, m_pierce = m_pierce };
            }
        }

        static void Hit(Character ch, Vector3 dir, Character attacker, float push,
            System.Action<HitDataBox> set)
        {
            try
            {
                var box = new HitDataBox();
                set(box);
                HitData hit = new HitData();
                hit.m_point = ch.GetCenterPoint();
                hit.m_dir = dir;
                hit.m_pushForce = push;
                hit.m_damage = box.Get();
                if (attacker != null) hit.SetAttacker(attacker);
                // Nothing is sent when both total damage and push are zero, for example when the
                // rule gives a scaled damage of 0 and no push.
                if (hit.GetTotalDamage() <= 0f && push <= 0f) return;
                ch.Damage(hit);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCircleBurst.Hit", ex); }
        }

        /// <summary>
        /// Reuses an effect the character already has, otherwise adds one by hash; returns null if
        /// there is no SEMan or the hash is 0.
        /// </summary>
        static StatusEffect AddSe(Character ch, int hash)
        {
            SEMan sem = ch.GetSEMan();
            if (sem == null || hash == 0) return null;
            StatusEffect se = sem.GetStatusEffect(hash);
            if (se == null) { sem.AddStatusEffect(hash); se = sem.GetStatusEffect(hash); }
            return se;
        }

        /// <summary>
        /// Zero or negative fraction or duration means no slow; an existing slow has its timer
        /// reset and is merged with the new values.
        /// </summary>
        static void Slow(Character ch, float fraction, float secs)
        {
            if (fraction <= 0f || secs <= 0f) return;
            try
            {
                var se = AddSe(ch, RuneOfThurisaz.SE_ThurisazSlow.Hash)
                         as RuneOfThurisaz.SE_ThurisazSlow;
                if (se != null) { se.ResetTime(); se.Merge(fraction, secs); }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCircleBurst.Slow", ex); }
        }

        /// <summary>
        /// The hold effect is looked up by the stable hash of its name and cast to the Thurisaz
        /// hold type; if the cast fails nothing is applied.
        /// </summary>
        static void Hold(Character ch, float fraction, float secs)
        {
            if (fraction <= 0f || secs <= 0f) return;
            try
            {
                var se = AddSe(ch, "SE_RuneOfThurisazHold".GetStableHashCode())
                         as RuneOfThurisaz.SE_ThurisazHold;
                if (se != null) { se.ResetTime(); se.Merge(fraction, secs); }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCircleBurst.Hold", ex); }
        }

        /// <summary>
        /// Bleed is reconfigured with the burst's damage per second, duration and attacker each
        /// time it is applied.
        /// </summary>
        static void Bleed(Character ch, float dps, float secs, Character attacker)
        {
            if (dps <= 0f || secs <= 0f) return;
            try
            {
                var se = AddSe(ch, RuneOfThurisaz.SE_ThurisazBleed.Hash)
                         as RuneOfThurisaz.SE_ThurisazBleed;
                if (se != null) { se.ResetTime(); se.Configure(dps, secs, attacker); }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCircleBurst.Bleed", ex); }
        }

        static void Blind(Character ch, float secs)
        {
            if (secs <= 0f) return;
            try
            {
                // The blind effect's lifetime is overwritten with this burst's duration after its
                // timer is reset.
                StatusEffect se = AddSe(ch, MagiaEnchantSowilo.BlindHash);
                if (se != null) { se.ResetTime(); se.m_ttl = secs; }
                DropTarget(ch);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCircleBurst.Blind", ex); }
        }

        /// <summary>
        /// Reflected handle to MonsterAI's target field, looked up on first use and shared by
        /// DropTarget and SetTarget.
        /// </summary>
        static FieldInfo s_target;
        static void DropTarget(Character ch)
        {
            try
            {
                // Characters whose AI is not a MonsterAI keep their target untouched.
                MonsterAI ai = ch.GetBaseAI() as MonsterAI;
                if (ai == null) return;
                if (s_target == null) s_target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
                s_target?.SetValue(ai, null);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCircleBurst.DropTarget", ex); }
        }

        static void SetTarget(Character ch, Character target)
        {
            try
            {
                MonsterAI ai = ch.GetBaseAI() as MonsterAI;
                if (ai == null) return;
                if (s_target == null) s_target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
                s_target?.SetValue(ai, target);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCircleBurst.SetTarget", ex); }
        }

        /// <summary>
        /// Every enemy in range loses its target; only those that Weak accepts by max health and
        /// boss status are also made to flee from the circle.
        /// </summary>
        static void Calm(Character ch, Vector3 from, float secs)
        {
            if (secs <= 0f) return;
            DropTarget(ch);
            if (MagiaCircleBurstRules.Weak(ch.GetMaxHealth(), ch.IsBoss()))
                MagiaLmbExtras.Fear(ch, from, secs);
        }

        // ---------- Gebo: szał zamiast zwrotu zapasu ----------

        sealed class Frenzy
        {
            /// <summary>
            /// Ch is the frenzied enemy, Until is when the frenzy ends, Next is the time of the
            /// next scan, and Dmg is slash damage per hit.
            /// </summary>
            internal Character Ch;
            internal float Until, Next, Dmg;
        }
        static readonly List<Frenzy> s_frenzy = new List<Frenzy>();

        /// <summary>
        /// Iterates backward so RemoveAt does not skip the next entry.
        /// </summary>
        static void TickFrenzy()
        {
            float t = Time.time;
            for (int i = s_frenzy.Count - 1; i >= 0; i--)
            {
                Frenzy f = s_frenzy[i];
                // An entry ends when its character is gone, dead or past Until; a surviving
                // character has its forced target cleared.
                if (f.Ch == null || f.Ch.IsDead() || t >= f.Until)
                {
                    if (f.Ch != null && !f.Ch.IsDead()) DropTarget(f.Ch);
                    s_frenzy.RemoveAt(i); continue;
                }
                if (t < f.Next) continue;
                // After the first scan at 0.3 s, scans repeat once per second per frenzy.
                f.Next = t + 1f;
                // Picks the nearest valid enemy closer than 8 m; example: enemies at 5 m and 2.5 m
                // give the one at 2.5 m, which is also close enough to hit.
                Character best = null; float bd = 8f;
                foreach (Character ch in Character.GetAllCharacters())
                {
                    if (ch == null || ch == f.Ch) continue;
                    if (!MagiaHostileFilter.IsValidEnemy(ch, 0L)) continue;
                    float d = Vector3.Distance(ch.transform.position, f.Ch.transform.position);
                    if (d < bd) { bd = d; best = ch; }
                }
                if (best == null) continue;
                SetTarget(f.Ch, best);
                Vector3 dirv = best.transform.position - f.Ch.transform.position; dirv.y = 0f;
                // The frenzied enemy is pointed at any target under 8 m but only deals damage when
                // the target is within 3 m.
                if (bd <= 3f)
                {
                    try
                    {
                        HitData hd = new HitData();
                        hd.m_point = best.GetCenterPoint();
                        hd.m_dir = dirv.sqrMagnitude > 0.01f ? dirv.normalized : best.transform.forward;
                        // Damage is pure slash with the frenzied enemy credited as attacker.
                        hd.m_damage = new HitData.DamageTypes { m_slash = f.Dmg };
                        hd.SetAttacker(f.Ch);
                        best.Damage(hd);
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaCircleBurst.Frenzy", ex); }
                }
            }
        }

        // ---------- fala kręgu (kosmetyka) ----------

        static readonly Color[] s_colors =
        {
            new Color(1.0f, 0.45f, 0.1f),  new Color(0.75f, 0.75f, 0.85f), new Color(0.45f, 1.0f, 0.3f),
            new Color(0.35f, 0.85f, 0.25f),new Color(1.0f, 0.7f, 0.2f),    new Color(0.8f, 0.6f, 1.0f),
            new Color(1.0f, 0.85f, 0.5f),  new Color(0.4f, 0.75f, 1.0f),   new Color(0.75f, 0.55f, 0.3f),
            new Color(1.0f, 1.0f, 0.85f),  new Color(1.0f, 0.2f, 0.2f),    new Color(0.85f, 0.85f, 0.95f)
        };

        /// <summary>
        /// Purely visual: spawns a short-lived line ring at the burst position on the local peer.
        /// </summary>
        static void ShowWave(Vector3 pos, float radius, MagiaCircleBurstRules.Fx kind)
        {
            try
            {
                GameObject go = new GameObject("MagiaZerwanieKregu")
                {
                    transform = { position = pos }
                };
                LineRenderer lr = go.AddComponent<LineRenderer>();
                Shader sh = Shader.Find("Sprites/Default");
                // If the shader is not found, the renderer keeps its default material.
                if (sh != null) lr.material = new Material(sh);
                lr.useWorldSpace = true;
                lr.loop = true;
                lr.positionCount = 40;
                lr.widthMultiplier = 0.25f;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                // The rune kind's numeric value minus one picks the colour; values outside 1..12
                // clamp to the first or last entry.
                Color col = s_colors[Mathf.Clamp((int)kind - 1, 0, s_colors.Length - 1)];
                go.AddComponent<Wave>().Init(lr, pos, radius, col);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCircleBurst.Wave", ex); }
        }

        /// <summary>
        /// Grows the ring from 0.5 m to the burst radius over 0.6 s while fading it out, then
        /// destroys its material and object.
        /// </summary>
        sealed class Wave : MonoBehaviour
        {
            LineRenderer _lr;
            Vector3 _pos;
            float _r, _t;
            Color _c;

            internal void Init(LineRenderer lr, Vector3 pos, float r, Color c)
            {
                _lr = lr; _pos = pos; _r = r; _c = c;
            }

            void Update()
            {
                _t += Time.deltaTime;
                // Example: at 0.3 s k is 0.5, so with a radius of 8.5 the ring is at 4.5 m and
                // half transparent.
                float k = Mathf.Clamp01(_t / 0.6f);
                if (_lr == null || k >= 1f)
                {
                    if (_lr != null && _lr.material != null) Destroy(_lr.material);
                    Destroy(gameObject);
                    return;
                }
                float r = Mathf.Lerp(0.5f, _r, k);
                for (int i = 0; i < 40; i++)
                {
                    float a = (i / 40f) * Mathf.PI * 2f;
                    // The 40 points are placed 0.4 m above the centre; loop closes the last point
                    // back to the first.
                    _lr.SetPosition(i, _pos + new Vector3(Mathf.Cos(a) * r, 0.4f,
                        Mathf.Sin(a) * r));
                }
                Color c = _c; c.a = 1f - k;
                _lr.startColor = c; _lr.endColor = c;
            }
        }
    }
}
