/*
 * Tracks networked ground zones whose kind, radius, end time, weather and group are stored in each
 * object's ZDO. Each instance joins a static list when it wakes and leaves it when destroyed,
 * polls its ZDO at most once a second, and lets only the owner destroy it after its end time
 * passes. Per-kind counters are rebuilt whenever a kind changes or a zone goes away, so the static
 * queries can return immediately when no zone of their kind exists.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Strefa na ziemi (943): rodzaj 0 pusta / 1 pogoda / 2 odstrasza / 3 uspokaja.
    /// Stan czyta się ze ZDO raz na sekundę, nie na klatkę; wygaśnięcie usuwa owner.</summary>
    public class MagiaNornZone : MonoBehaviour
    {
        /// <summary>
        /// Holds every live instance, including ones not yet read; the queries skip destroyed Unity
        /// objects through their null check.
        /// </summary>
        internal static readonly List<MagiaNornZone> All = new List<MagiaNornZone>();
        /// <summary>
        /// Only Recount sets these. A new zone stays at kind 0 until its first Read, so it is
        /// counted from that point.
        /// </summary>
        internal static int RepelCount;
        internal static int WeatherCount;
        internal static int CalmCount; // 943: strefa uspokojenia

        private ZNetView _nv;
        private int _kind;
        private float _r;
        private long _end;
        private string _env;
        private int _group = -1; // 943: -1 = bez grupy
        private float _readAt;

        internal bool Valid { get { return _nv != null && _nv.IsValid(); } }

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            All.Add(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            Recount();
        }

        /// <summary>
        /// A full rescan, rather than increments, so a removed zone or a changed kind cannot leave
        /// a count off by one.
        /// </summary>
        private static void Recount()
        {
            int repel = 0, weather = 0, calm = 0;
            foreach (MagiaNornZone z in All)
            {
                if (z == null) continue;
                if (z._kind == 2) repel++;
                else if (z._kind == 1) weather++;
                else if (z._kind == 3) calm++;
            }
            RepelCount = repel;
            WeatherCount = weather;
            CalmCount = calm;
        }

        private void Read()
        {
            if (!Valid) return;
            ZDO z = _nv.GetZDO();
            int kind = z.GetInt("mr_norn937_rodzaj", 0);
            _r = MagiaNornRules.Clean(z.GetFloat("mr_norn937_promien", 0f));
            _end = z.GetLong("mr_norn937_koniec", 0L);
            _env = z.GetString("mr_norn937_pogoda", "");
            _group = MagiaNornRules.GroupIndex(z.GetString("mr_norn937_grupa", ""));
            // Recounts only when the kind really changes, which keeps the per-second poll cheap.
            if (kind != _kind) { _kind = kind; Recount(); }
        }

        private void Update()
        {
            // _readAt starts at 0, so the first Update reads at once, and later reads follow a
            // second apart.
            if (Time.time < _readAt) return;
            _readAt = Time.time + 1f;
            try
            {
                Read();
                if (!Valid || _kind == 0) return;
                // Only the owner destroys the expired object. Other clients keep it until it
                // disappears, but Active already reports it as inactive.
                if (_nv.IsOwner() && !MagiaNornRules.ZoneActive(_end, MagiaNornWorld.NowSec()))
                {
                    MagiaRunicznaPlugin.Log?.LogInfo(
                        "Stół Norn: strefa " + MagiaNorn942Rules.ZoneName(_kind, _env) + " wygasła w " + Fmt(transform.position));
                    _nv.Destroy();
                }
            }
            catch (System.Exception e) { MagiaLog.Site("Norn.Strefa", e); }
        }

        internal bool Active
        {
            // The end time is checked on each call, so a zone stops acting as soon as it expires,
            // even between polls.
            get { return Valid && _kind != 0 && MagiaNornRules.ZoneActive(_end, MagiaNornWorld.NowSec()); }
        }

        internal static string Fmt(Vector3 p)
        {
            // Uses only the horizontal position, rounded: (12.6, 3, −4.4) prints (13, −4).
            return "(" + Mathf.RoundToInt(p.x) + ", " + Mathf.RoundToInt(p.z) + ")";
        }

        /// <summary>943 — strefa uspokojenia trafia gracza?</summary>
        internal static bool CalmAt(Vector3 p)
        {
            if (CalmCount == 0) return false;
            foreach (MagiaNornZone z in All)
            {
                if (z == null || z._kind != 3 || !z.Active) continue;
                float dx = p.x - z.transform.position.x, dz = p.z - z.transform.position.z;
                // The first matching zone is enough, because only a yes or no is needed.
                if (MagiaNornRules.InZone(dx, dz, z._r)) return true;
            }
            return false;
        }

        /// <summary>Pogoda z najbliższej aktywnej strefy, w której stoi gracz; null = żadna.</summary>
        internal static string WeatherAt(Vector3 p)
        {
            if (WeatherCount == 0) return null;
            string best = null;
            float bestD = float.MaxValue;
            foreach (MagiaNornZone z in All)
            {
                if (z == null || z._kind != 1 || !z.Active || string.IsNullOrEmpty(z._env)) continue;
                float dx = p.x - z.transform.position.x, dz = p.z - z.transform.position.z;
                if (!MagiaNornRules.InZone(dx, dz, z._r)) continue;
                // The squared horizontal distance picks the nearest centre; on a tie, the zone
                // earlier in All wins.
                float d = dx * dx + dz * dz;
                if (d < bestD) { bestD = d; best = z._env; }
            }
            return best;
        }

        /// <summary>Czy prefab wchodzi w strefę odstraszania?
        /// Zwraca kierunek ucieczki od środka strefy.</summary>
        internal static bool Repelled(string prefab, Vector3 p, out Vector3 away)
        {
            away = Vector3.zero;
            if (RepelCount == 0 || string.IsNullOrEmpty(prefab)) return false;
            foreach (MagiaNornZone z in All)
            {
                // Zones without a group (−1) never repel, and the prefab must belong to the zone's
                // group.
                if (z == null || z._kind != 2 || z._group < 0 || !z.Active || !MagiaNornRules.InGroup(z._group, prefab)) continue;
                float dx = p.x - z.transform.position.x, dz = p.z - z.transform.position.z;
                // The radius is widened by 10, so creatures are turned away before they reach the
                // zone edge.
                if (!MagiaNornRules.InZone(dx, dz, z._r + 10f)) continue;
                // The first matching zone in list order decides, not the nearest one, and away
                // always stays horizontal.
                MagiaNornRules.FleeDir(dx, dz, out float nx, out float nz);
                away = new Vector3(nx, 0f, nz);
                return true;
            }
            return false;
        }
    }
}
