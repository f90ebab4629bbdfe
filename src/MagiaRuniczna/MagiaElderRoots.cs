/*
 * Fires a root projectile taken from an existing game prefab on the player's behalf, and filters
 * what player-fired roots may hit. Find runs the search once per session and caches the
 * projectile, its speed and the names the filter recognises. Shoot instantiates that prefab for a
 * player. Apply installs prefixes on Projectile.OnHit and Aoe.OnHit. The prefixes act only on
 * objects whose names match the cached set, so nothing is filtered until Find has succeeded.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Miotacz Starszego: pocisk korzeni z prefabu Starszego z gry
    /// (ten sam, którego używa przeciw graczowi). Jeśli pocisk przy trafieniu
    /// tworzy stwora (pole m_spawnOnHit), u gracza jest on pomijany
    /// (ostrzeżenie raz w logu).
    /// </summary>
    public static class MagiaElderRoots
    {
        /// <summary>
        /// Set at the first lookup made while a scene exists and never reset here, so a failed
        /// search is not retried.
        /// </summary>
        private static bool s_searched;

        public static GameObject Projectile { get; private set; }

        /// <summary>Nazwy prefabów pocisku (i obiektu tworzonego przy trafieniu),
        /// rozpoznawane jako nasze.</summary>
        private static readonly HashSet<string> s_names =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Keeps this default when the chosen attack's velocity is 1 or less, or when the
        /// projectile comes from the fallback prefab scan.
        /// </summary>
        public static float Speed { get; private set; } = 30f;
        public static bool FilterPatched { get; private set; }
        /// <summary>
        /// Reading Ready runs Find, so the first check may trigger the whole search.
        /// </summary>
        public static bool Ready => Find() != null;

        public static GameObject Find()
        {
            if (Projectile != null) return Projectile;
            // Without a scene this returns null without marking the search as done, so a later
            // call tries again.
            if (s_searched || ZNetScene.instance == null) return null;
            s_searched = true;

            var diag = new System.Text.StringBuilder("Korzenie Starca: szukanie pocisku Starszego: ");
            try
            {
                var gd = ZNetScene.instance.GetPrefab("gd_king");
                var h = gd != null ? gd.GetComponent<Humanoid>() : null;
                if (h != null)
                {
                    // Default items and random weapons go into one list, and candidates are scored
                    // in that order.
                    var items = new List<GameObject>();
                    if (h.m_defaultItems != null) items.AddRange(h.m_defaultItems);
                    if (h.m_randomWeapon != null) items.AddRange(h.m_randomWeapon);
                    GameObject best = null;
                    float bestVel = 0f; int bestScore = -1;
                    foreach (var o in items)
                    {
                        var id = o != null ? o.GetComponent<ItemDrop>() : null;
                        var atk = id != null && id.m_itemData != null && id.m_itemData.m_shared != null
                            ? id.m_itemData.m_shared.m_attack : null;
                        if (atk == null) continue;
                        var proj = atk.m_attackProjectile;
                        // o is non-null here because a non-null attack requires its ItemDrop.
                        diag.Append(o.name).Append(" -> ").Append(proj != null ? proj.name : "-");
                        var pcmp = proj != null ? proj.GetComponent<Projectile>() : null;
                        if (pcmp != null && pcmp.m_spawnOnHit != null)
                            diag.Append(" (przy trafieniu ").Append(pcmp.m_spawnOnHit.name).Append(")");
                        diag.Append("; ");
                        if (pcmp == null) continue;
                        // Najpierw atak z "shoot" w nazwie przedmiotu, potem pocisk
                        // z "root" w nazwie; przy remisie zostaje pierwszy.
                        int score = (o.name.IndexOf("shoot", StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : 0)
                            + (proj.name.IndexOf("root", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0);
                        // Example: an item whose name contains "shoot" and whose projectile name
                        // contains "root" scores 3. An item with only "shoot" scores 2. The strict
                        // comparison keeps the earlier candidate when scores are equal.
                        if (score > bestScore)
                        {
                            bestScore = score;
                            best = proj;
                            bestVel = atk.m_projectileVel;
                        }
                    }
                    if (best != null)
                    {
                        Projectile = best;
                        if (bestVel > 1f) Speed = bestVel;
                    }
                }
                else diag.Append("brak gd_king; ");

                // Ostatnia deska ratunku: pocisk po nazwie z listy wszystkich
                // prefabów.
                if (Projectile == null)
                {
                    // Takes the first prefab in list order whose name contains "gdking" and that
                    // has a Projectile component. Its speed is not read, so Speed keeps its
                    // current value.
                    foreach (var o in ZNetScene.instance.m_prefabs)
                    {
                        if (o == null) continue;
                        var n = o.name;
                        if (n.IndexOf("gdking", StringComparison.OrdinalIgnoreCase) >= 0
                            && o.GetComponent<Projectile>() != null)
                        {
                            Projectile = o;
                            diag.Append("z listy prefabów: ").Append(n).Append("; ");
                            break;
                        }
                    }
                }

                if (Projectile != null)
                {
                    // Both the projectile name and its on-hit object name are recorded. Ours
                    // matches these by prefix, so spawned copies whose names carry Unity's
                    // "(Clone)" suffix still match.
                    s_names.Add(Projectile.name);
                    var pr = Projectile.GetComponent<Projectile>();
                    if (pr != null && pr.m_spawnOnHit != null) s_names.Add(pr.m_spawnOnHit.name);
                    diag.Append("wybrany ").Append(Projectile.name)
                        .Append(", prędkość ").Append(Speed.ToString("0"));
                }
                else diag.Append("NIE ZNALEZIONO – zostają korzenie moda");
            }
            catch (Exception ex) { diag.Append("błąd ").Append(ex.Message); }
            // The log goes out once per completed search, including after an exception. A
            // projectile chosen before the exception stays cached.
            MagiaRunicznaPlugin.Log?.LogInfo(diag.ToString());
            return Projectile;
        }

        /// <summary>
        /// Returns false when there is no prefab or player, or when setup throws, so the caller can
        /// tell that nothing was fired.
        /// </summary>
        public static bool Shoot(Player p, Vector3 origin, Vector3 target, HitData hit)
        {
            var prefab = Find();
            if (prefab == null || p == null) return false;
            try
            {
                var dir = (target - origin).normalized;
                var go = UnityEngine.Object.Instantiate(prefab, origin, Quaternion.LookRotation(dir));
                var proj = go.GetComponent<Projectile>();
                // The prefab's Projectile component was confirmed in Find, but the check guards
                // the fresh copy.
                if (proj == null) { UnityEngine.Object.Destroy(go); return false; }
                var so = proj.m_spawnOnHit;
                // Only this instance's field is cleared, so the prefab keeps its on-hit object.
                // The warning is logged once, under its key.
                if (so != null && so.GetComponent<Character>() != null)
                {
                    MagiaLog.Once(MagiaRunicznaPlugin.Log, "elderroots.spawnchar",
                        "Korzenie Starca: " + so.name + " to stwór, nie jest tworzony",
                        BepInEx.Logging.LogLevel.Warning);
                    proj.m_spawnOnHit = null;
                }
                // These settings apply to the spawned copy only, overriding whatever the prefab
                // carries.
                proj.m_dodgeable = true;
                // Lot prosto: bez grawitacji i oporu.
                proj.m_gravity = 0f; proj.m_drag = 0f;
                // The player becomes the owner, which is what the OnHit prefixes later read back
                // through the field accessors.
                proj.Setup(p, dir * Speed, -1f, hit, null, null);
                return true;
            }
            catch (Exception ex)
            {
                MagiaLog.Once(MagiaRunicznaPlugin.Log, "elderroots.shoot",
                    "Korzenie Starca: pocisk Starszego zawiódł: " + ex.Message,
                    BepInEx.Logging.LogLevel.Warning);
                return false;
            }
        }

        /// <summary>Właściciel pocisku/pola – filtr trafień dotyczy tylko naszych
        /// obiektów wystrzelonych przez gracza; reszta bez zmian.</summary>
        private static AccessTools.FieldRef<Projectile, Character> s_projOwner;
        private static AccessTools.FieldRef<Aoe, Character> s_aoeOwner;

        /// <summary>
        /// Field accessors are built before any patching. If either throws, the catch skips both
        /// patches and FilterPatched stays false.
        /// </summary>
        public static void Apply(Harmony h)
        {
            try
            {
                s_projOwner = AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
                s_aoeOwner = AccessTools.FieldRefAccess<Aoe, Character>("m_owner");
                int n = 0;
                var m1 = AccessTools.Method(typeof(Projectile), "OnHit");
                if (m1 != null)
                {
                    h.Patch(m1, prefix: new HarmonyMethod(typeof(MagiaElderRoots), nameof(ProjPrefix)));
                    n++;
                }
                var m2 = AccessTools.Method(typeof(Aoe), "OnHit");
                if (m2 != null)
                {
                    h.Patch(m2, prefix: new HarmonyMethod(typeof(MagiaElderRoots), nameof(AoePrefix)));
                    n++;
                }
                // FilterPatched is true only when both OnHit methods were found and patched. A
                // partial result is logged with its count.
                FilterPatched = n == 2;
                MagiaRunicznaPlugin.Log?.LogInfo($"Korzenie Starca: filtr sojuszników " +
                    (FilterPatched ? "założony" : $"NIEPEŁNY ({n}/2)"));
            }
            catch (Exception ex) { MagiaRunicznaPlugin.Log?.LogWarning($"Korzenie Starca: filtr sojuszników: {ex.Message}"); }
        }

        /// <summary>
        /// True only for an object owned by a Player whose name starts with one of the names
        /// recorded by Find. An empty set makes it false for every object.
        /// </summary>
        private static bool Ours(GameObject go, Character owner)
        {
            if (go == null || owner == null || !(owner is Player) || s_names.Count == 0) return false;
            string n = go.name;
            foreach (var nm in s_names)
                if (n.StartsWith(nm, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>Nie trafia właściciela; inne postacie przepuszcza tylko,
        /// gdy filtr wrogości uzna je za wroga gracza.</summary>
        private static bool Allowed(Collider col, Character owner)
        {
            // Hits on no collider, or on colliders with no Character above them, such as terrain,
            // pass through unchanged.
            if (col == null) return true;
            var t = col.GetComponentInParent<Character>();
            if (t == null) return true;
            // Returning false here makes the prefix skip OnHit, so the owner never takes its own
            // hit.
            if (t == owner) return false;
            long pid = 0L;
            // If the cast fails, the player id stays 0 and the enemy check runs with that id.
            try { pid = ((Player)owner).GetPlayerID(); } catch (Exception ex) { MagiaLog.Site("MagiaElderRoots.Allowed#1", ex); }
            return MagiaHostileFilter.IsValidEnemy(t, pid);
        }

        /// <summary>
        /// Harmony skips the original OnHit when this returns false. Any exception returns true, so
        /// the game's normal hit handling still runs.
        /// </summary>
        private static bool ProjPrefix(Projectile __instance, object[] __args)
        {
            try
            {
                // The first OnHit argument is taken as the collider. Any other type yields null,
                // which Allowed treats as allowed.
                var collider = __args != null && __args.Length > 0 ? __args[0] as Collider : null;
                var owner = s_projOwner != null ? s_projOwner(__instance) : null;
                if (!Ours(__instance.gameObject, owner)) return true;
                if (!Allowed(collider, owner)) return false;
                var hitSti = collider != null ? collider.GetComponentInParent<Character>() : null;
                // The announcement is made only for hits that passed the filter and landed on a
                // Character.
                if (hitSti != null) MagiaBindrune.AnnounceCage(owner as Player, hitSti);
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaElderRoots.L157", ex); return true; }
        }

        /// <summary>
        /// Works like ProjPrefix but for the area object, whose owner comes through its own field
        /// accessor.
        /// </summary>
        private static bool AoePrefix(Aoe __instance, object[] __args)
        {
            try
            {
                var collider = __args != null && __args.Length > 0 ? __args[0] as Collider : null;
                var owner = s_aoeOwner != null ? s_aoeOwner(__instance) : null;
                if (!Ours(__instance.gameObject, owner)) return true;
                if (!Allowed(collider, owner)) return false;
                var hitSti = collider != null ? collider.GetComponentInParent<Character>() : null;
                if (hitSti != null) MagiaBindrune.AnnounceCage(owner as Player, hitSti);
                // Pole bez własnego efektu statusu dostaje efekt korzeni.
                if (string.IsNullOrEmpty(__instance.m_statusEffect))
                    __instance.m_statusEffect = "MagiaKorzenieStarca";
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaElderRoots.L173", ex); return true; }
        }
    }
}
