using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Sadzonka: po czasie od sadzenia wyrasta z niej drzewko następnego stopnia
    /// (NextPrefab), które dziedziczy dzikość, wysokość i wariant.
    /// </summary>
    public class MagiaTeczoweGrow960 : MonoBehaviour
    {
        /// <summary>
        /// The value is stored as seconds + 1, so 0 keeps meaning "no planting time yet" even when
        /// the clock reads 0.
        /// </summary>
        internal const string ZPlantTime966 = "mr966_t0";  // trwały czas sadzenia w ZDO, żeby mijający czas nie zależał od RAM ani reloadu
        public string NextPrefab;
        public int FromStage;
        public float Sec = 30f * 60f;
        private float _next;  // co 3 s: właściciel sadzonki sprawdza czy już jej pora wyrosnąć
        private bool _done;
        private ZNetView _zv;
        private const float CheckEvery966 = 3f;

        private void Start()
        {
            try
            {
                _zv = GetComponent<ZNetView>();
                // Stopień i czas sadzenia zapisane w ZDO sadzonki.
                if (_zv != null && _zv.GetZDO() != null && _zv.IsOwner())
                {
                    _zv.GetZDO().Set("mr960_stage", FromStage);
                    // An existing planting time is kept, so a reload or an owner change does not
                    // restart the countdown.
                    if (_zv.GetZDO().GetLong(ZPlantTime966, 0L) <= 0L) _zv.GetZDO().Set(ZPlantTime966, (long)Now() + 1L);
                }
                MagiaTeczoweDrzewo960.ApplyInstanceHeight(gameObject);
                // A random first delay spreads the checks of many saplings across frames instead
                // of running them all in one.
                _next = Time.time + Random.Range(0.5f, 3f);
            }
            catch (System.Exception ex) { MagiaLog.Site("Teczowe960.GrowStart", ex); }
        }

        private static double Now()
        {
            try { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d; }
            catch (System.Exception ex) { MagiaLog.Site("Teczowe966.GrowNow", ex); return 0d; }
        }

        private void Update()
        {
            if (_done) return;
            if (Time.time < _next) return;
            _next = Time.time + CheckEvery966;
            try
            {
                if (_zv == null) _zv = GetComponent<ZNetView>();
                if (_zv == null || !_zv.IsValid() || !_zv.IsOwner()) return;  // wzrost liczy właściciel sadzonki
                var zdo = _zv.GetZDO();
                long t0 = zdo.GetLong(ZPlantTime966, 0L);
                double now = Now();
                // The return is needed because Now() can give 0 without a network, and then the
                // next check retries.
                if (t0 <= 0L) { zdo.Set(ZPlantTime966, (long)now + 1L); return; } // brak czasu sadzenia: zaczynamy odliczanie od teraz
                // Sec is in game seconds; the default of 1800 means a stage grows 30 minutes after
                // planting.
                if (now - t0 < Sec) return;
                GrowNow();
            }
            catch (System.Exception ex) { MagiaLog.Site("Teczowe966.GrowTick", ex); }
        }

        /// <summary>Zamienia sadzonkę w drzewko następnego stopnia.</summary>
        internal void GrowNow()
        {
            if (_done) return;
            try
            {
                var zn = GetComponent<ZNetView>();
                if (zn != null && !zn.IsOwner()) return;  // tylko właściciel, inaczej powstawałyby klony
                bool wild = zn != null && zn.GetZDO() != null && zn.GetZDO().GetInt("mr960_wild", 0) == 1;
                Vector3 pos = transform.position; Quaternion rot = transform.rotation;
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(NextPrefab) : null;
                if (prefab == null) return;
                var go = Instantiate(prefab, pos, rot);
                if (go == null) return;
                // The flag also stops Update and repeated GrowNow calls from spawning a second
                // tree.
                _done = true;  // dopiero po udanym spawnie, inaczej utracilibyśmy sadzonkę bez drzewka
                var gz = go.GetComponent<ZNetView>();
                if (gz != null && gz.GetZDO() != null)
                {
                    gz.GetZDO().Set("mr960_stage", FromStage + 1);  // stopień drzewka po wzroście
                    gz.GetZDO().Set("mr960_wild", wild ? 1 : 0);  // dzikość przechodzi na drzewko
                    // The new tree gets a fresh time here, so a following stage waits its full Sec
                    // again.
                    gz.GetZDO().Set(ZPlantTime966, (long)Now() + 1L); // wyrosłe drzewko zaczyna własne odliczanie, nie dziedziczy czasu sadzenia
                    try
                    {
                        // Wysokość z sadzonki (i wariant liści) odziedziczona na wyrośnięte drzewko.
                        float h = 0f; int variant = 0;
                        if (zn != null && zn.GetZDO() != null) { h = zn.GetZDO().GetFloat("mr963_h", 0f); variant = zn.GetZDO().GetInt("mr966_var", 0); }
                        // Only a recorded height of about 22 or more is carried over; smaller or
                        // missing values leave the new tree at its own default.
                        if (h >= 21.99f) gz.GetZDO().Set("mr963_h", MagiaTeczowe960Rules.ClampMatureHeight(h));
                        if (variant > 0) gz.GetZDO().Set("mr966_var", variant);
                    }
                    catch (System.Exception ex) { MagiaLog.Site("Teczowe963.GrowH", ex); }
                }
                // Wysokość instancji stosowana od razu na nowym drzewku.
                MagiaTeczoweDrzewo960.ApplyInstanceHeight(go);
                MagiaRunicznaPlugin.Log?.LogInfo("Jotunowe Drzewo 988: wyrosło ze stopnia " + FromStage + " na " + (FromStage + 1)
                    + ", miejsce (" + pos.x.ToString("0") + ", " + pos.y.ToString("0") + ", " + pos.z.ToString("0") + ")");
                var wv = go.GetComponent<MagiaTeczoweWariant966>();
                if (wv != null) wv.Apply();  // wariant z ZDO stosowany od razu
                var chop = GetComponent<MagiaTeczoweChop960>();  // sadzonka znika bez łupu
                // The flag is set before destroying, so the chop logic does not drop wood or a
                // sapling when the sapling disappears.
                if (chop != null) chop.NoDrops966 = true;
                if (zn != null) zn.Destroy();
                else Destroy(gameObject);
            }
            catch (System.Exception ex) { MagiaLog.Site("Teczowe960.Grow", ex); }
        }
    }
}
