/*
 * Throws a rock along a fixed ballistic arc and mirrors it on other clients through the thrower's
 * ZDO. The local player calls Throw, which writes origin, velocity and a launch stamp in
 * milliseconds, then spawns its own copy; for remote players Observe reads that stamp and a
 * per-player Peer spawns a display-only copy. Each copy's Update places itself on the same
 * time-based arc, but only the thrower's copy sphere-casts for hits, deals damage and writes the
 * end stamp that makes the remote copies vanish. The rock's look is one mesh searched for in game
 * prefabs and cached in statics for every rock, with a grey sphere as fallback.
 */
using BepInEx.Logging;
using MagiaRuniczna;
using System;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RuneOfAnsuz
{
    // Głaz rzucany w formie trolla. Wygląd bierzemy z prefabu gry,
    // a gdy siatki brak, zostaje zapasowa kamienna kula.
    internal sealed class AnsuzRock : MonoBehaviour
    {
        /// <summary>
        /// Reusable sphere-cast query, one per flying rock.
        /// </summary>
        private readonly MagiaProjectileQuery _query = new MagiaProjectileQuery();
        /// <summary>
        /// Thrower; when it is gone, Update destroys the rock.
        /// </summary>
        private Player _player;
        private Vector3 _origin;
        private Vector3 _velocity;
        /// <summary>
        /// Launch time in network seconds; Update measures flight time from it, and Finish writes
        /// it in milliseconds to End.
        /// </summary>
        private double _launch;
        /// <summary>
        /// True only on the thrower's client; only that copy casts for hits, deals damage and
        /// writes End.
        /// </summary>
        private bool _authority;
        /// <summary>
        /// Material created for the fallback sphere and owned by this rock; null when the game mesh
        /// is used, because that mesh's materials are shared.
        /// </summary>
        private Material _material;
        /// <summary>
        /// Cache shared by every rock and filled by TakeMeshes; s_size is the cached mesh's largest
        /// bounding-box side and s_from the source name shown in logs.
        /// </summary>
        private static Mesh s_mesh;
        private static Material[] s_mats;
        private static float s_size = 1f;
        private static string s_from;
        /// <summary>
        /// Time.time before which Visual will not search the prefabs again while no mesh is cached.
        /// </summary>
        private static float s_retryAt;

        /// <summary>
        /// Largest dimension, in metres, that the game mesh is scaled to.
        /// </summary>
        internal const float RockSize = 1.1f;

        internal const string TrollProjectile = "troll_throw_projectile";
        /// <summary>
        /// ZDO keys on the thrower's object; Stamp and End both hold launch times in milliseconds,
        /// so End &gt;= Stamp means that throw has ended.
        /// </summary>
        private const string Stamp = "ansuz_rock_stamp";
        private const string Origin = "ansuz_rock_origin";
        private const string Velocity = "ansuz_rock_velocity";
        private const string End = "ansuz_rock_end";

        /// <summary>
        /// Network time in seconds, or 0 while there is no ZNet.
        /// </summary>
        private static double Now =>
            ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;

        internal static void Throw(Player p)
        {
            // Only the local player throws here; other players' throws arrive through Observe.
            if (p == null || p != Player.m_localPlayer) return;
            Vector3 dir = p.GetLookDir().normalized;
            Vector3 from = p.transform.position + Vector3.up * 2.4f + p.transform.forward * 2f;
            Vector3 velocity = dir * 26f + Vector3.up * 3f;
            // Launch lies 0.4 s ahead, and until then Update keeps the rock waiting at its origin.
            double launch = Now + 0.4;
            ZNetView v = p.GetComponent<ZNetView>();
            // Only the ZDO owner writes the throw; End is reset to 0 so that the new Stamp exceeds
            // it and observers treat the throw as live.
            if (v != null && v.IsValid() && v.IsOwner())
            {
                ZDO z = v.GetZDO();
                z.Set(Origin, from);
                z.Set(Velocity, velocity);
                z.Set(End, 0L);
                z.Set(Stamp, (long)(launch * 1000.0));
            }
            Spawn(p, from, velocity, launch, true);
            AnsuzVisualState.Attack(p, "throw");
        }

        internal static void Observe(Player p)
        {
            // Runs for every player except the local one.
            if (p == null || p == Player.m_localPlayer) return;
            ZNetView view = p.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            long stamp = view.GetZDO().GetLong(Stamp, 0L);
            // Skips a missing stamp and stamps more than 3 s in the past, matching the 3 s flight
            // limit in Update; a stamp still in the future passes, because the difference is
            // negative.
            if (stamp <= 0L || Now - stamp / 1000.0 > 3.0) return;
            Peer peer = p.GetComponent<Peer>();
            // One Peer is added per remote player and then reused.
            if (peer == null) peer = p.gameObject.AddComponent<Peer>();
            peer.Hear(p, view.GetZDO(), stamp);
        }

        /// <summary>
        /// Remembers the last stamp it spawned, so repeated Observe calls with the same stamp
        /// produce one rock.
        /// </summary>
        private sealed class Peer : MonoBehaviour
        {
            private long _last;

            internal void Hear(Player p, ZDO z, long stamp)
            {
                if (_last == stamp) return;
                _last = stamp;
                // If End has already reached this stamp, the owner has finished the throw, so no
                // copy is spawned.
                if (z.GetLong(End, 0L) >= stamp) return;
                Vector3 from = z.GetVec3(Origin, p.transform.position);
                Vector3 velocity = z.GetVec3(Velocity, Vector3.zero);
                // The stamp is turned back into seconds so the copy follows the owner's time
                // curve.
                Spawn(p, from, velocity, stamp / 1000.0, false);
            }
        }

        /// <summary>
        /// Builds the visual, logs its visibility once, then attaches an AnsuzRock that carries the
        /// flight state; if Visual yields null, nothing flies.
        /// </summary>
        private static void Spawn(Player p, Vector3 from, Vector3 velocity, double launch, bool authority)
        {
            Material own;
            GameObject glaz = Visual(out own);
            if (glaz == null) return;
            glaz.transform.position = from;
            try
            {
                // Counts all renderers and the enabled, active ones, growing bounds that start at
                // the origin, so the logged world size covers every visible renderer.
                int on = 0, all = 0;
                Bounds b = new Bounds(from, Vector3.zero);
                foreach (Renderer r in glaz.GetComponentsInChildren<Renderer>(true))
                {
                    all++;
                    if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                    on++;
                    b.Encapsulate(r.bounds);
                }
                MagiaLog.Once(RuneOfAnsuzPlugin.Log, "ansuz.rock.vis",
                    "Ansuz głaz trolla: widoczność – renderery włączone "
                        + on + "/" + all + ", skala "
                        + glaz.transform.lossyScale.x.ToString("0.00")
                        + ", rozmiar w świecie " + b.size.magnitude.ToString("0.00")
                        + " m, źródło " + (s_from ?? "kula") + (authority ? "" : " (u innego gracza)"),
                    LogLevel.Info);
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzRock.Vis", ex); }
            AnsuzRock c = glaz.AddComponent<AnsuzRock>();
            c._player = p;
            c._origin = from;
            c._velocity = velocity;
            c._launch = launch;
            c._authority = authority;
            c._material = own;
        }

        /// <summary>
        /// When a mesh is cached, it goes on a child "model" scaled so its largest side equals
        /// RockSize; for example, s_size 2.2 gives fit 0.5 and a 1.1 m rock. Otherwise the root
        /// becomes a squashed grey sphere whose new material is returned through own.
        /// </summary>
        private static GameObject Visual(out Material own)
        {
            own = null;
            // While nothing is cached, the prefabs are searched at most once every 20 s.
            if (s_mesh == null && Time.time >= s_retryAt) Find();
            GameObject o = new GameObject("AnsuzGlaz");
            if (s_mesh != null && s_mats != null && s_mats.Length > 0)
            {
                GameObject m = new GameObject("model");
                m.transform.SetParent(o.transform, false);
                // The 0.01 floor keeps the scale finite for a zero-sized mesh.
                float fit = RockSize / Mathf.Max(0.01f, s_size);
                m.transform.localScale = Vector3.one * fit;
                // Offsetting by the scaled bounds centre puts the mesh's middle on the root's
                // pivot, which both the spin and the sphere cast use.
                m.transform.localPosition = -s_mesh.bounds.center * fit;
                m.AddComponent<MeshFilter>().sharedMesh = s_mesh;
                m.AddComponent<MeshRenderer>().sharedMaterials = s_mats;
                return o;
            }
            own = AnsuzSolidLook.Material("AnsuzKamien", new Color(0.48f, 0.47f, 0.43f));
            o.transform.localScale = new Vector3(0.95f, 0.8f, 0.85f);
            o.AddComponent<MeshFilter>().sharedMesh = MagiaRuniczna.FxUtil.GetSphereMesh();
            if (own != null)
                o.AddComponent<MeshRenderer>().sharedMaterial = own;
            return o;
        }

        /// <summary>
        /// Searches the troll projectile prefab first, then the projectiles of the primary and
        /// secondary attacks of the Troll's default items, then the Stone prefab; each earlier
        /// failure is appended to any and shown in the source name.
        /// </summary>
        private static void Find()
        {
            // The retry time is set before searching, so a failed or throwing search also waits 20
            // s.
            s_retryAt = Time.time + 20f;
            try
            {
                ZNetScene scene = ZNetScene.instance;
                if (scene == null) return;
                string any = "";

                // Najpierw własny prefab pocisku trolla.
                GameObject proj = scene.GetPrefab(AnsuzRock.TrollProjectile);
                if (proj == null) any += TrollProjectile + " brak w ZNetScene; ";
                else if (Take(proj)) s_from = proj.name;
                else any += TrollProjectile + " bez siatki; ";

                // The Troll prefab is only read when the projectile gave no mesh.
                GameObject troll = s_mesh == null ? scene.GetPrefab("Troll") : null;
                Humanoid h = troll != null ? troll.GetComponent<Humanoid>() : null;
                if (h != null && h.m_defaultItems != null)
                    foreach (GameObject def in h.m_defaultItems)
                    {
                        ItemDrop d = def != null ? def.GetComponent<ItemDrop>() : null;
                        ItemDrop.ItemData.SharedData s =
                            d != null && d.m_itemData != null ? d.m_itemData.m_shared : null;
                        foreach (Attack atk in s != null ? new Attack[] { s.m_attack, s.m_secondaryAttack } : new Attack[0])
                        {
                            GameObject shot = atk != null ? atk.m_attackProjectile : null;
                            if (shot != null && Take(shot)) { s_from = shot.name; break; }
                            if (shot != null) any += shot.name + " bez siatki; ";
                        }
                        // Stops at the first item whose projectile gave a mesh.
                        if (s_mesh != null) break;
                    }
                if (s_mesh == null)
                {
                    GameObject stone = scene.GetPrefab("Stone");
                    if (stone != null && Take(stone)) s_from = "Stone (zapas: " + any + ")";
                }
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzRock.Find", ex); }
            // Reported once, with either the chosen source, mesh name, material count and scaling,
            // or the fallback.
            MagiaLog.Once(RuneOfAnsuzPlugin.Log, "ansuz.rock.look",
                "Ansuz głaz trolla: wygląd " + (s_mesh != null
                    ? "z gry – " + s_from + " (siatka " + s_mesh.name + ", materiały " + s_mats.Length
                        + ", rozmiar " + s_size.ToString("0.00") + " m → " + RockSize + " m)"
                    : "BRAK siatki z gry – zapasowa kula"),
                LogLevel.Info);
        }

        private static bool Take(GameObject prefab)
        {
            // Pocisk może trzymać siatkę w m_visual; tam szukamy najpierw.
            Projectile p = prefab.GetComponent<Projectile>();
            // Falls back to the whole prefab when m_visual is missing, is the prefab itself, or
            // yields nothing.
            if (p != null && p.m_visual != null && p.m_visual != prefab && TakeMeshes(p.m_visual))
                return true;
            return TakeMeshes(prefab);
        }

        /// <summary>
        /// Keeps the mesh with the most vertices among skinned and plain renderers that have
        /// materials, compared also with any mesh already cached, then stores that mesh's largest
        /// bounds side in s_size; returns true whenever any mesh is cached.
        /// </summary>
        private static bool TakeMeshes(GameObject prefab)
        {
            foreach (SkinnedMeshRenderer smr in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr == null || smr.sharedMesh == null) continue;
                if (smr.sharedMaterials == null || smr.sharedMaterials.Length == 0) continue;
                if (s_mesh == null || smr.sharedMesh.vertexCount > s_mesh.vertexCount)
                { s_mesh = smr.sharedMesh; s_mats = smr.sharedMaterials; }
            }
            MeshFilter best = null;
            MeshRenderer bestR = null;
            foreach (MeshFilter f in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer rr = f != null ? f.GetComponent<MeshRenderer>() : null;
                // A MeshFilter counts only with a MeshRenderer on the same object.
                if (f == null || f.sharedMesh == null || rr == null) continue;
                if (rr.sharedMaterials == null || rr.sharedMaterials.Length == 0) continue;
                if (best == null || f.sharedMesh.vertexCount > best.sharedMesh.vertexCount)
                { best = f; bestR = rr; }
            }
            if (best != null && (s_mesh == null || best.sharedMesh.vertexCount > s_mesh.vertexCount))
            { s_mesh = best.sharedMesh; s_mats = bestR.sharedMaterials; }
            if (s_mesh == null) return false;
            Vector3 sz = s_mesh.bounds.size;
            s_size = Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z));
            return true;
        }

        /// <summary>
        /// Position t seconds after launch is origin + v·t + ½·g·t²; with gravity at −9.81 m/s²,
        /// the 3 m/s upward kick adds 3 − 4.905 ≈ −1.9 m after one second.
        /// </summary>
        private Vector3 At(float t)
        {
            return _origin + _velocity * t + Physics.gravity * (0.5f * t * t);
        }

        private void Update()
        {
            if (_player == null) { Destroy(gameObject); return; }
            // Both copies derive position from the same launch time, so they agree on the arc
            // without sending positions.
            float dt = (float)(Now - _launch);
            // Any rock still flying 3 s after launch ends.
            if (dt > 3f) { Finish(); return; }
            // Remote copies compare End with their launch milliseconds minus 1, absorbing a
            // millisecond that truncation can lose when the stamp goes to seconds and back.
            ZNetView nv = _player.GetComponent<ZNetView>();
            // U innych graczy głaz znika, gdy właściciel zapisze koniec lotu.
            if (!_authority && nv != null && nv.IsValid()
                && nv.GetZDO().GetLong(End, 0L) >= (long)(_launch * 1000.0) - 1)
            {
                // Plays the impact sound only if the copy had already launched.
                if (dt >= 0f) AnsuzSfx.PlayAt(transform.position, "troll.uderzenie");
                Destroy(gameObject);
                return;
            }
            // Before launch the rock stays still at its origin.
            if (dt < 0f) return;
            Vector3 pos = At(dt);
            Vector3 seg = pos - transform.position;
            // Only the thrower's copy casts, and only over a segment longer than about 3 mm.
            if (_authority && seg.sqrMagnitude > 1e-5f)
            {
                RaycastHit hit = new RaycastHit();
                bool found = false;
                // Spośród trafień wygrywa najbliższe.
                int on = _query.Cast(transform.position, 0.4f, seg.normalized, seg.magnitude, MagiaLmbExtras.HitMask());
                // A negative count from the query ends the flight.
                if (on < 0) { Finish(); return; }
                for (int i = 0; i < on; i++)
                {
                    RaycastHit cand = _query.Hits[i];
                    // The thrower's own colliders and the rock's are ignored.
                    if (cand.collider == null
                        || cand.collider.transform.IsChildOf(_player.transform)
                        || cand.collider.transform.IsChildOf(transform)) continue;
                    if (found && cand.distance >= hit.distance) continue;
                    found = true;
                    hit = cand;
                }
                if (found)
                {
                    // An enemy valid for the thrower takes a hit built with 60; any other hit
                    // collider, including a non-enemy character, goes to AnsuzTrollWorld.Strike
                    // with the same 60.
                    Character ch = hit.collider.GetComponentInParent<Character>();
                    bool enemy = ch != null && MagiaHostileFilter.IsValidEnemy(ch, _player.GetPlayerID());
                    if (ch != null && enemy)
                    {
                        HitData hd = AnsuzFormAbilities.Hit(_player, hit.point, seg.normalized, 60f);
                        hd.m_hitCollider = hit.collider;
                        ch.Damage(hd);
                    }
                    else AnsuzTrollWorld.Strike(_player, hit.collider,
                        hit.point, seg.normalized, 60f, null);
                    // Snaps to the impact point so the sound plays where the rock struck.
                    transform.position = hit.point;
                    AnsuzSfx.PlayAt(hit.point, "troll.uderzenie");
                    Finish();
                    return;
                }
            }
            // With no hit, the rock moves along the arc and tumbles 80°/s around X and 50°/s
            // around Y.
            transform.position = pos;
            transform.Rotate(80f * Time.deltaTime, 50f * Time.deltaTime, 0f);
        }

        /// <summary>
        /// The owner records End as this throw's launch milliseconds, so remote copies see End
        /// reach their stamp and vanish; the rock is then destroyed.
        /// </summary>
        private void Finish()
        {
            if (_authority && _player != null)
            {
                ZNetView nv = _player.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && nv.IsOwner())
                    nv.GetZDO().Set(End, (long)(_launch * 1000.0));
            }
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Only the fallback material belongs to the rock; cached prefab materials are shared
            // and left alone.
            if (_material != null) Destroy(_material);
        }
    }
}
