/*
 * Every Kenaz hit, whether a direct strike, the ring, the ground flame or a burn tick, goes
 * through Deal. Deal scales the fire part by the target's fire modifier, adds plain and pickaxe
 * damage unscaled, applies the hit and records the amount under its source. Note keeps per-source
 * sums and counts in static arrays and, about every LogEvery seconds, logs them through Line and
 * then zeroes them. KenazDot spreads a burn total over DotSeconds and pays one slice per second
 * through Deal, so each slice is scaled by the fire modifier again when it lands.
 */
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfKenaz
{
    internal static class KenazDamage
    {
        internal const float LogEvery = 5f;
        /// <summary>
        /// Values index s_sum and s_cnt and must keep the order Line prints them in; a new member
        /// also needs longer arrays.
        /// </summary>
        internal enum Src { Uderzenie, Krag, Plomien, Palenie }

        /// <summary>
        /// Immune and Ignore give 0, so no fire damage lands; Normal and any modifier not listed
        /// here fall to 1.
        /// </summary>
        internal static float FireMul(HitData.DamageModifier m)
        {
            switch (m)
            {
                case HitData.DamageModifier.SlightlyResistant: return 0.75f;
                case HitData.DamageModifier.Resistant: return 0.5f;
                case HitData.DamageModifier.VeryResistant: return 0.25f;
                case HitData.DamageModifier.SlightlyWeak: return 1.25f;
                case HitData.DamageModifier.Weak: return 1.5f;
                case HitData.DamageModifier.VeryWeak: return 2f;
                case HitData.DamageModifier.Immune:
                case HitData.DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }

        internal static HitData Build(float fireAmount, HitData.DamageModifier fireMod)
        {
            HitData hit = new HitData();
            // Negative amounts clamp to 0 before scaling. For example, 10 against Resistant gives
            // 5.
            hit.m_damage.m_damage = Mathf.Max(0f, fireAmount) * FireMul(fireMod);
            hit.m_hitType = HitData.HitType.Undefined;
            return hit;
        }

        /// <summary>0.42.148 jedno miejsce obrażeń Kenaz: zwykłe uderzenie, krąg, płomień i Palenie.</summary>
        internal static float Deal(Character ch, float fireAmount, Character attacker, Vector3 dir,
            Src src, float pickaxe = 0f, short toolTier = 0, float plain = 0f)
        {
            // The check covers all three channels together, so a hit with only pickaxe or plain
            // damage still goes through.
            if (ch == null || ch.IsDead() || fireAmount + pickaxe + plain <= 0.001f)
            {
                return 0f;
            }
            HitData.DamageModifier fm = HitData.DamageModifier.Normal;
            // If the lookup throws, fm stays Normal and the fire part is dealt at full value.
            try { fm = ch.GetDamageModifiers().GetModifier(HitData.DamageType.Fire); }
            catch (System.Exception e) { MagiaLog.Site("KenazDamage.Deal#mod", e); }
            HitData hit = Build(fireAmount, fm);
            // Plain damage joins the same channel after scaling, so resistances don't reduce it:
            // fire 10 on Resistant plus plain 2 gives 7.
            hit.m_damage.m_damage += Mathf.Max(0f, plain);
            hit.m_damage.m_pickaxe = pickaxe;
            hit.m_toolTier = toolTier;
            hit.m_point = ch.GetCenterPoint();
            // A near-zero direction can't be normalized reliably, so it falls back to straight up.
            hit.m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.up;
            hit.m_pushForce = 0f;
            if (attacker != null) hit.SetAttacker(attacker);
            // Total is read before Damage and includes pickaxe. With the 7 above and pickaxe 3,
            // Deal returns and logs 10.
            float total = hit.m_damage.m_damage + pickaxe;
            ch.Damage(hit);
            Note(src, total);
            return total;
        }

        private static readonly float[] s_sum = new float[4];
        private static readonly int[] s_cnt = new int[4];
        /// <summary>
        /// A value of -1 means no logging window is open yet.
        /// </summary>
        private static float s_flushAt = -1f;

        internal static void Note(Src src, float amount)
        {
            int i = (int)src;
            s_sum[i] += amount;
            s_cnt[i]++;
            float now = Time.time;
            // The first Note opens the window. The Note that closes it is still counted in the
            // printed line.
            if (s_flushAt < 0f) s_flushAt = now + LogEvery;
            if (now < s_flushAt) return;
            s_flushAt = now + LogEvery;
            if (MagiaDiag.Allow("kenaz.dmg"))
            {
                MagiaRunicznaPlugin.Log?.LogInfo(Line());
            }
            // Buckets reset even when the diagnostic switch blocks the log, so skipped windows
            // don't pile into the next one.
            for (int k = 0; k < s_sum.Length; k++)
            {
                s_sum[k] = 0f;
                s_cnt[k] = 0;
            }
        }

        internal static string Line()
        {
            return "Kenaz obrażenia (ostatnie ~" + LogEvery.ToString("0") + " s, bez Palenia gry): "
                + "uderzenie " + s_sum[0].ToString("0.0") + " (" + s_cnt[0] + "×), "
                + "krąg " + s_sum[1].ToString("0.0") + " (" + s_cnt[1] + "×), "
                + "płomień na ziemi " + s_sum[2].ToString("0.0") + " (" + s_cnt[2] + "×), "
                + "palenie " + s_sum[3].ToString("0.0") + " (" + s_cnt[3] + "×)";
        }
    }

    /// <summary>0.42.148 Jedna rzecz: co sekundę tyle, ile wyliczyliśmy – całość rozłożona na 5 s.</summary>
    internal class KenazDot : MonoBehaviour
    {
        internal const float DotSeconds = 5f;
        private Character _ch;
        private Character _attacker;
        private float _left;
        private float _perTick;
        private float _next;

        internal static void Add(Character ch, Character attacker, float total)
        {
            if (ch == null || total <= 0.001f) return;
            // An existing component is reused, so repeated adds stack into one pool. For example,
            // 12 left plus 8 added gives 20, paid at 4 per tick.
            KenazDot d = ch.GetComponent<KenazDot>();
            if (d == null)
            {
                d = ch.gameObject.AddComponent<KenazDot>();
                // The tick clock starts only for a new component, so later adds don't push the
                // next tick back.
                d._next = Time.time + 1f;
            }
            d._ch = ch;
            d._attacker = attacker;
            d._left += total;
            d._perTick = PerTick(d._left);
        }

        internal static float PerTick(float left)
        {
            return left / DotSeconds;
        }

        private void Update()
        {
            // A leftover of 0.001 or less ends the burn and removes the component.
            if (_ch == null || _ch.IsDead() || _left <= 0.001f)
            {
                Object.Destroy(this);
                return;
            }
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            // 0.42.150 ostatnia reszta w tym samym ticku – inaczej +1 % i dziwne „99”.
            float slice = Mathf.Min(_perTick, _left);
            // _left drops before Deal, so a tick that throws still uses up its slice.
            _left -= slice;
            try { KenazDamage.Deal(_ch, slice, _attacker, Vector3.up, KenazDamage.Src.Palenie); }
            catch (System.Exception e) { MagiaLog.Site("KenazDot.Update#1", e); }
        }
    }
}
