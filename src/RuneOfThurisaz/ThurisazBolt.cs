using System;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfThurisaz
{
    /// <summary>
    /// Pocisk Thurisaz — kolec lecący po prostej do punktu celu. Po dotarciu (lub po upływie
    /// <c>BoltFlightSeconds</c>) wywołuje uderzenie <see cref="PressureWave.Fire"/>; w trybie wyłącznie wizualnym
    /// pokazuje tylko błysk trafienia.
    /// </summary>
    public class ThurisazBolt : MonoBehaviour
    {
        private Vector3 _target;
        private Player _mage;
        private int _level;
        private float _charge;
        private float _dmgCharge;
        private float _born;
        private bool _done;
        private Material _mat;
        private Material _tipMat;
        private Transform _spin;
        private bool _hidden;
        private bool _first;
        private bool _visualOnly;   // true = tylko efekt wizualny, BEZ obrażeń
        private float _damageMul = 1f;
        private float _speed = 28f;

        private void Start()
        {
            // wirujący symbol runy oplatający pocisk — znika razem z boltem.
            MagiaRuniczna.MagiaRuneFx.Attach(this, MagiaRuniczna.MagiaRuneId.Thurisaz);
        }

        /// <summary>
        /// Uwolnienie strzału. <paramref name="aimPoint"/> = miejsce w świecie, na które celuje gracz —
        /// wyznacza wspólny kierunek i zbieg włóczni.
        /// Liczba włóczni wynika z naładowania (<see cref="ThurisazChargeOrb.SpikeCount"/>); rozchodzą się wachlarzem
        /// w stronę celu. Opcjonalne <paramref name="origins"/> podają miejsca startu kolejnych włóczni.
        /// </summary>
        public static void LaunchVolley(Vector3 from, Vector3 aimPoint, Player mage, int level, float charge,
            Vector3[] origins = null, int originCount = 0, bool visualOnly = false)
        {
            // A negative charge counts as zero, but values above 1 are kept because each spike's
            // damage uses the unclipped charge.
            float c = Mathf.Max(0f, charge);
            // The spike count comes from the clipped charge, so overcharge adds damage but never
            // adds spikes.
            int n = ThurisazChargeOrb.SpikeCount(c);
            Vector3 fwd = aimPoint - @from;
            // If the aim point is within 0.1 units of the start, there is no usable direction, so
            // this falls back to the mage's facing, or world forward when there is no mage.
            if (fwd.sqrMagnitude < 0.01f) fwd = mage != null ? mage.transform.forward : Vector3.forward;
            fwd.Normalize();
            // When the flight direction is nearly vertical, the cross product is close to zero,
            // and the next line substitutes world right so the fan still has a sideways axis.
            Vector3 side = Vector3.Cross(Vector3.up, fwd);      // bok dla wachlarza rozchodzącego się w stronę celu
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            side.Normalize();
            float spawnSpread = 0.20f; // udział obrażeń każdej włóczni
            // Half-width of the fan at the target. Examples: n=1 gives 0; n=3 gives
            // Lerp(0,0.35,0.5)=0.175; n=5 gives 0.35; n=8 gives 0.35*1.6=0.56.
            float divergence = Mathf.Lerp(0f, 0.35f, Mathf.Clamp01((n - 1) / 4f))
                               * Mathf.Max(1f, n / 5f);        // powyżej 5 włóczni wachlarz dodatkowo się poszerza
            for (int i = 0; i < n; i++)
            {
                // A single spike uses frac 0.5, which puts it exactly on the aim point.
                float frac = n == 1 ? 0.5f : i / (float)(n - 1);
                Vector3 dest = aimPoint + side * Mathf.Lerp(-divergence, divergence, frac);
                // Supplied origins are used only for the first originCount spikes. The rest start
                // beside from, 0.06 apart and centred; for n=3 the offsets are -0.06, 0 and 0.06.
                Vector3 startPos = (origins != null && i < originCount)
                    ? origins[i] : @from + side * ((i - (n - 1) * 0.5f) * 0.06f);
                // Each spike starts 0.035 s after the previous one, so with 5 spikes the last one
                // leaves 0.14 s after the first.
                LaunchOne(startPos, dest, mage, level, c, spawnSpread, i * 0.035f, visualOnly);
            }
        }

        /// <summary>Strzał z <paramref name="from"/> do <paramref name="to"/> bez podanych miejsc startu.</summary>
        public static void Launch(Vector3 from, Vector3 to, Player mage, int level, float charge)
            => LaunchVolley(from, to, mage, level, charge, null, 0, false);

        /// <summary>
        /// Jeden pocisk lecący z miejsca <paramref name="from"/> do <paramref name="to"/>.
        /// <paramref name="charge"/> 0..1: im wyżej naładowany, tym większy i szybszy.
        /// <paramref name="damageMul"/> skaluje udział w obrażeniach (0.05..1).
        /// </summary>
        private static void LaunchOne(Vector3 from, Vector3 to, Player mage, int level, float charge, float damageMul, float stagger,
                                      bool visualOnly = false)
        {
            var go = new GameObject("ThurisazBolt") { transform = { position = from } };
            var b = go.AddComponent<ThurisazBolt>();
            b._target = to;
            b._mage = mage;
            b._level = level;
            b._charge = Mathf.Clamp01(charge);     // kolor/poświata wg procentu naładowania
            b._dmgCharge = Mathf.Max(0f, charge);  // obrażenia wg nieprzyciętego naładowania
            // The damage share is clamped to 0.05..1, so a volley can never make a spike deal
            // nothing.
            b._damageMul = Mathf.Clamp(damageMul, 0.05f, 1f);
            // Speed runs from 24 units/s at zero charge to 40 units/s at full charge.
            b._speed = Mathf.Lerp(24f, 40f, b._charge);   // szybciej lecą, im mocniej naładowane
            b._born = Time.time + stagger;          // start z ewentualnym rozstrzałem czasowym (jedna po drugiej)
            // Only the undelayed spike is marked first, so a volley shows a single hit message.
            b._first = stagger <= 0.001f;
            b._visualOnly = visualOnly;             // tylko efekt wizualny — bez obrażeń
            b.BuildVisual();
            // Delayed spikes are created at their start position but stay invisible until Update
            // reaches _born.
            if (stagger > 0.001f) b.SetVisible(false); // ukryty do startu
        }

        /// <summary>Wszystkie renderery i światła tego boltu włącz/wyłącz razem.</summary>
        private void SetVisible(bool on)
        {
            _hidden = !on;
            var rs = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++) if (rs[i] != null) rs[i].enabled = on;
            var lights = GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++) if (lights[i] != null) lights[i].enabled = on;
        }

        /// <summary>
        /// Buduje wygląd pocisku: stożkowy kolec z wstęgą, kulkę na czubku i punktowe światło.
        /// </summary>
        private void BuildVisual()
        {
            string fx0;
            Shader shader = MagiaRuniczna.FxUtil.FindTransparentShader(out fx0);
            if (shader == null) return;

            _mat = new Material(shader) { name = "RoT_BoltSpike" };
            MagiaRuniczna.FxUtil.SetMatColor(_mat, ThurisazCone.HeatTint(_charge));

            float len = Mathf.Lerp(0.7f, 1.3f, _charge);
            float rad = Mathf.Lerp(0.07f, 0.13f, _charge);

            // kolec skalowany wg naładowania
            var spike = new GameObject("Spike");
            spike.transform.SetParent(transform, false);
            spike.AddComponent<MeshFilter>().sharedMesh = ThurisazCone.Mesh();
            spike.AddComponent<MeshRenderer>().sharedMaterial = _mat;
            spike.transform.localRotation = Quaternion.FromToRotation(Vector3.up, Vector3.forward);   // oś stożka (Y) na kierunek lotu (Z)
            spike.transform.localPosition = Vector3.zero;
            spike.transform.localScale = new Vector3(rad * 2.4f, len, rad * 2.4f);
            _spin = spike.transform; // obrót wokół własnej osi kolca
            ThurisazCone.MakeRibbon(spike.transform, shader);   // wstęga wokół trzonu

            // kolory wstęgi wg naładowania
            var line = spike.GetComponentInChildren<LineRenderer>();
            if (line != null)
            {
                line.startColor = new Color(0.35f, 0.04f, 0.02f, 0.2f);
                line.endColor = ThurisazCone.TipTint(_charge);
            }

            // kulka na czubku
            _tipMat = new Material(shader) { name = "RoT_BoltTip" };
            MagiaRuniczna.FxUtil.SetMatColor(_tipMat, ThurisazCone.TipTint(_charge));
            var tip = new GameObject("Tip");
            tip.transform.SetParent(transform, false);
            tip.AddComponent<MeshFilter>().sharedMesh = MagiaRuniczna.FxUtil.GetSphereMesh();
            tip.AddComponent<MeshRenderer>().sharedMaterial = _tipMat;
            tip.transform.localPosition = new Vector3(0f, 0f, len * 0.5f);
            tip.transform.localScale = new Vector3(0.22f, 0.22f, 1.5f) * Mathf.Lerp(0.07f, 0.13f, _charge);

            // poświata
            var lgo = new GameObject("Light");
            lgo.transform.SetParent(transform, false);
            var l = lgo.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = RuneVisual.RingColor;
            l.intensity = 1.4f;
            l.range = 4.5f;
            l.shadows = LightShadows.None;
        }

        private void Update()
        {
            if (_done) return;
            if (Time.time < _born) return;       // jeszcze nie wystartował (rozstrzał czasowy)
            if (_hidden) SetVisible(true);      // moment odpalenia pocisku
            Vector3 d = _target - transform.position;
            float dist = d.magnitude;
            float step = _speed * Time.deltaTime;
            // If the config entry is missing, the flight cap falls back to 7.2 s. Past the cap,
            // the spike snaps to the target and impacts even if it is still far away.
            float long_ = RuneOfThurisazPlugin.BoltFlightSeconds != null ? RuneOfThurisazPlugin.BoltFlightSeconds.Value : 7.2f;
            // Landing when the remaining distance fits in one step prevents overshooting. Because
            // dist is greater than step from here on, dist is nonzero and the division below is
            // well defined.
            if (dist <= step || (Time.time - _born) > long_) { transform.position = _target; Impact(); return; }
            Vector3 dir = d / dist;
            transform.position += dir * step;
            if (dir.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
            if (_spin != null)
                _spin.localRotation = Quaternion.FromToRotation(Vector3.up, Vector3.forward) * Quaternion.AngleAxis((Time.time - _born) * 480f, Vector3.up);
        }

        private void Impact()
        {
            // This guard stops a spike from dealing damage or destroying itself twice.
            if (_done) return;
            _done = true;
            int n = 0;
            if (_visualOnly)
            {
                // tylko efekt: bez obrażeń — sam błysk trafienia.
                try { ThurisazEffects.ImpactFlash(_target, _charge); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("ThurisazBolt.Impact#1", ex); }
                DestroyBoltMats();
                Destroy(gameObject);
                return;
            }

            // If Fire throws, n stays 0, so no message is shown, but the spike is still destroyed
            // below.
            try { n = PressureWave.Fire(_target, _mage, _level, _dmgCharge, _damageMul); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("ThurisazBolt.Impact#2", ex); }
            if (_mage != null && n > 0)
            {
                try { if (_first) _mage.Message(MessageHud.MessageType.TopLeft, string.Format("Thurisaz: kolec ({0})", n)); }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("ThurisazBolt.Impact#3", ex); }
            }
            // The spike and tip materials were created per bolt, so they are destroyed here to
            // avoid leaking one pair per shot.
            DestroyBoltMats();
            Destroy(gameObject);
        }

        // Materiały boltu i wstęgi są klonami — niszczymy je razem z obiektem.
        private void DestroyBoltMats()
        {
            if (_mat != null) Destroy(_mat);
            if (_tipMat != null) Destroy(_tipMat);
            if (_spin != null)
            {
                var line = _spin.GetComponentInChildren<LineRenderer>();
                // The ribbon material is also destroyed with the bolt.
                if (line != null && line.sharedMaterial != null) Destroy(line.sharedMaterial);
            }
        }
    }
}
