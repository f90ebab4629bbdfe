/*
 * Helpers for a scripted test scenario that drives the player through combat, crafting and aiming
 * checks and writes its findings to a shared report through R. They read private game state by
 * reflection: the player's hands, animator, stamina and crafting flag, the inventory window's
 * recipe list, and tree health. They also compute health, centers and bounds of world objects and
 * build a floating floor grid for the test. Diag956 installs Harmony prefixes once, so game
 * messages and crafting attempts are logged as they happen. Shared static fields link the steps:
 * Platform956 stores s_P, s_f, s_right and s_back, and EnsureAnvil depends on s_cs, s_anvSpot and
 * s_anvAt. Finish ends the run: it removes the spawned objects, saves the report text and quits
 * the application.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MagiaRuniczna
{
    internal static partial class MagiaSwiat955
    {
        /// <summary>
        /// Converts Euler x and z from the 0..360 range to a signed range, so 350 becomes -10 and
        /// 10 stays 10; y is left unchanged, and values of exactly 180 stay 180.
        /// </summary>
        static Vector3 Ang(Vector3 e) { return new Vector3(e.x > 180f ? e.x - 360f : e.x, e.y, e.z > 180f ? e.z - 360f : e.z); }
        /// <summary>
        /// Depth-first, pre-order search by exact name that includes t itself and returns the first
        /// match. It returns null for a null root or when nothing matches.
        /// </summary>
        static Transform FindDeep(Transform t, string name)
        {
            if (t == null) return null;
            if (t.name == name) return t;
            foreach (Transform c in t) { var r = FindDeep(c, name); if (r != null) return r; }
            return null;
        }
        static void Finish()
        {
            // Cleanup has its own try, so a failure while removing objects cannot stop the report
            // from being written. The list is cleared only after each of its objects has been
            // passed to Kill.
            try { ClearTmp(); foreach (var g in s_fixed) Kill(g); s_fixed.Clear(); } catch (Exception e) { MagiaLog.Site("MagiaSwiat955.Sprzatanie", e); }
            // The report goes to s_dir when it is set, otherwise to the BepInEx root folder. It is
            // written before Quit is called, so the last run's data is on disk.
            try { File.WriteAllText(Path.Combine(s_dir ?? Paths.BepInExRootPath, "raport.txt"), s_rep.ToString()); }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat955.Report", e); }
            MagiaRunicznaPlugin.Log?.LogInfo("0.40.955 świat testowy: koniec – zamykam grę");
            Application.Quit();
        }
        /// <summary>
        /// Returns a health value, trying the sources in order: a Character, then a Destructible,
        /// then a TreeBase or TreeLog read through reflection. It returns -1 for null input or when
        /// no source gives a value. Each of the two try blocks logs its own exception, so a
        /// Character failure still lets the Destructible and tree checks run.
        /// </summary>
        static float HpOf(GameObject go)
        {
            if (go == null) return -1f;
            try { var ch = go.GetComponent<Character>() ?? go.GetComponentInParent<Character>(); if (ch != null) return ch.GetHealth(); }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat956.HpCh", e); }
            try
            {
                var d = go.GetComponent<Destructible>() ?? go.GetComponentInParent<Destructible>();
                if (d != null) return d.m_health;
                // The tree types are checked in this order, and only a float m_health field is
                // accepted. A missing field or a value of another type moves on to the next type.
                foreach (var t in new System.Type[] { typeof(TreeBase), typeof(TreeLog) })
                {
                    var c = go.GetComponentInParent(t);
                    if (c == null) continue;
                    var f = AccessTools.Field(t, "m_health");
                    if (f != null) { var v = f.GetValue(c); if (v is float) return (float)v; }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat956.HpDest", e); }
            return -1f;
        }
        /// <summary>
        /// Prefers the animator held by the player's m_zanim sync component. If that cannot be
        /// read, it falls back to the first Animator found in the children, which may belong to
        /// another part of the model.
        /// </summary>
        static Animator BodyAnim959(Player pl)
        {
            if (pl == null) return null;
            try { var z = Traverse.Create(pl).Field("m_zanim").GetValue<ZSyncAnimation>(); if (z != null) { var an = Traverse.Create(z).Field("m_animator").GetValue<Animator>(); if (an != null) return an; } }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat959.BodyAnim", e); }
            try { return pl.GetComponentInChildren<Animator>(); } catch (Exception e) { MagiaLog.Site("MagiaSwiat959.BodyAnim2", e); return null; }
        }
        static void LogCraft959(Player pl, CraftingStation st, string tag)
        {
            try
            {
                var an = BodyAnim959(pl);
                // The -99 and -1 values mark that no animator was found, so they are never
                // mistaken for real parameter values.
                int crafting = an != null ? an.GetInteger("crafting") : -99;
                int statei = an != null ? an.GetInteger("statei") : -99;
                float statef = an != null ? an.GetFloat("statef") : -99f;
                float speed = an != null ? an.speed : -1f;
                bool inCS = false;
                try { inCS = Traverse.Create(pl).Field("m_inCraftingStation").GetValue<bool>(); } catch (Exception e) { MagiaLog.Site("MagiaSwiat959.InSt", e); }
                var layers = new StringBuilder();
                // For each animator layer it appends the weight, the first clip's name (or the
                // state's shortNameHash when no clip is playing) and the normalized time within
                // the state.
                if (an != null) { layers.Append(" an=").Append(an.gameObject.name); for (int i = 0; i < an.layerCount; i++) { var info = an.GetCurrentAnimatorStateInfo(i); string clip = ""; var ci = an.GetCurrentAnimatorClipInfo(i); if (ci != null && ci.Length > 0 && ci[0].clip != null) clip = ci[0].clip.name; layers.Append(" L").Append(i).Append(" w=").Append(an.GetLayerWeight(i).ToString("0.00")).Append(" clip=").Append(string.IsNullOrEmpty(clip) ? info.shortNameHash.ToString() : clip).Append(" t=").Append(info.normalizedTime.ToString("0.00")); } }
                int us = st != null ? st.m_useAnimation : -1;
                R(tag + ": useAnimation " + us + ", zanim crafting " + crafting + ", statei " + statei + ", statef " + statef.ToString("0.00") +
                  ", inCraftingStation " + inCS + ", speed " + speed.ToString("0.00") + ", stacja " + (st != null ? st.name : "BRAK") + ", gui " + (InventoryGui.IsVisible() ? "otwarte" : "ZAMKNIĘTE") + layers);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat959.LogCraft", e); }
        }
        static void LogGrip959(Player pl, string tag)
        {
            // Local helper that describes one equipped object: its parent bone, its local pose and
            // the first MeshFilter found, including inactive ones, with the mesh's bounds size,
            // center and longest axis.
            string Dump(GameObject go, string label)
            {
                if (go == null) return label + "=brak";
                string parent = go.transform.parent != null ? go.transform.parent.name : "-";
                var mf = go.GetComponentInChildren<MeshFilter>(true);
                string geo = "brak siatki";
                if (mf != null && mf.sharedMesh != null)
                {
                    var b = mf.sharedMesh.bounds;
                    var sz = b.size;
                    // Ties favour X, then Y. For example, a size of (0.1, 1.2, 0.1) gives Y, and
                    // (1, 1, 0.5) gives X.
                    string longAxis = sz.x >= sz.y && sz.x >= sz.z ? "X" : (sz.y >= sz.z ? "Y" : "Z");
                    geo = mf.name + " mesh=" + mf.sharedMesh.name + " bounds=" + sz.ToString("F3") + " śr.=" + b.center.ToString("F3") + " oś=" + longAxis + " local " + mf.transform.localPosition.ToString("F3") + " " + mf.transform.localRotation.eulerAngles.ToString("F1");
                }
                return label + "=" + go.name + " kość=" + parent + " local " + go.transform.localPosition.ToString("F3") + " " + go.transform.localRotation.eulerAngles.ToString("F1") + " " + geo;
            }
            try
            {
                var cur = pl != null ? pl.GetCurrentWeapon() : null;
                var an = BodyAnim959(pl);
                int statei = an != null ? an.GetInteger("statei") : -99;
                float statef = an != null ? an.GetFloat("statef") : -99f;
                ItemDrop.ItemData l = null, r = null;
                try { l = Traverse.Create(pl).Field("m_leftItem").GetValue<ItemDrop.ItemData>(); r = Traverse.Create(pl).Field("m_rightItem").GetValue<ItemDrop.ItemData>(); } catch (Exception e) { MagiaLog.Site("MagiaSwiat959.Hands", e); }
                var ve = Traverse.Create(pl.GetComponent<VisEquipment>());
                // The right-hand instance is preferred; the left-hand one is described only when
                // the right hand holds nothing.
                var handInst = ve.Field("m_rightItemInstance").GetValue<GameObject>() ?? ve.Field("m_leftItemInstance").GetValue<GameObject>();
                var backInst = ve.Field("m_rightBackItemInstance").GetValue<GameObject>();
                string typ = cur != null && cur.m_shared != null ? cur.m_shared.m_itemType.ToString() : "?";
                string anim = cur != null && cur.m_shared != null ? cur.m_shared.m_animationState.ToString() : "?";
                R(tag + ": typ=" + typ + " anim=" + anim + " statei=" + statei + " statef=" + statef.ToString("0.00") +
                  " m_right=" + (r != null && r.m_shared != null ? r.m_shared.m_name : "brak") + " m_left=" + (l != null && l.m_shared != null ? l.m_shared.m_name : "brak") +
                  " " + Dump(handInst, "dłoń") + " " + Dump(backInst, "plecy"));
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat959.LogGrip", e); }
        }
        /// <summary>
        /// Returns the Character's center point when there is one. Otherwise it uses the center of
        /// the first renderer's bounds, and as a last resort the position raised by 0.6 m. A null
        /// object gives Vector3.zero.
        /// </summary>
        static Vector3 CenterOf(GameObject go)
        {
            if (go == null) return Vector3.zero;
            try { var ch = go.GetComponent<Character>() ?? go.GetComponentInParent<Character>(); if (ch != null) return ch.GetCenterPoint(); }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat956.CenterCh", e); }
            var rend = go.GetComponentInChildren<Renderer>();
            if (rend != null) return rend.bounds.center;
            return go.transform.position + Vector3.up * 0.6f;
        }
        /// <summary>
        /// Fills stamina to 100 through reflection before starting the attack; the field is looked
        /// up on Player first and on Humanoid if not found. The item is only checked for null and
        /// is not passed on. The result is StartAttack's return value, or false on null input or an
        /// exception.
        /// </summary>
        static bool StartAtk956(Player pl, ItemDrop.ItemData it, bool secondary)
        {
            if (pl == null || it == null) return false;
            try
            {
                var fi = AccessTools.Field(typeof(Player), "m_stamina") ?? AccessTools.Field(typeof(Humanoid), "m_stamina");
                if (fi != null) fi.SetValue(pl, 100f);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat956.Stamina", e); }
            try { return pl.StartAttack(null, secondary); }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat956.StartAtk", e); return false; }
        }
        /// <summary>
        /// Horizontal distance to the test wall with height ignored. For example, a player at
        /// (3,5,4) and a wall at (0,0,0) give 5. It returns -1 when there is no player or no test
        /// wall.
        /// </summary>
        static float WallDistXZ(Player p)
        {
            if (p == null) return -1f;
            try
            {
                if (MagiaEngineer946.TestWallHas)
                {
                    var pp = p.transform.position; pp.y = 0;
                    var wp = MagiaEngineer946.TestWallPos; wp.y = 0;
                    return Vector3.Distance(pp, wp);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat956.WallDist", e); }
            return -1f;
        }
        /// <summary>
        /// Logs the last muzzle position, direction and aim point recorded by MagiaEngineer946.
        /// When a target is given, it adds the angle between the shot direction and the line from
        /// the muzzle to the target's center, and how far the aim point lies from that center.
        /// </summary>
        static void LogAim957(string g, GameObject target)
        {
            try
            {
                var mz = MagiaEngineer946.TestLastMuzzle; var dir = MagiaEngineer946.TestLastDir; var aim = MagiaEngineer946.TestLastAim;
                string txt = g + " celownik: wylot " + mz.ToString("F2") + ", punkt " + aim.ToString("F2") + ", kierunek " + dir.ToString("F3");
                if (target != null)
                {
                    var c = CenterOf(target);
                    // A direction of near-zero length has no defined angle, so -1 is logged
                    // instead.
                    float ang = dir.sqrMagnitude > 0.000001f ? Vector3.Angle(dir, c - mz) : -1f;
                    txt += ", cel " + target.name + " kąt " + ang.ToString("0.0") + "°, punkt celownika od środka celu " + Vector3.Distance(aim, c).ToString("0.00") + " m";
                }
                R(txt);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat956.LogAim", e); }
        }
        /// <summary>
        /// Runs only once: a non-null s_h956 means the patches are already in place. The field is
        /// set before patching, so a patching failure is not retried. Both prefixes return void, so
        /// the original methods always run after them.
        /// </summary>
        static void Diag956()
        {
            if (s_h956 != null) return;
            try
            {
                s_h956 = new HarmonyLib.Harmony("magiaruniczna.swiat956.diag");
                var msg = AccessTools.Method(typeof(Player), "Message");
                if (msg != null) s_h956.Patch(msg, new HarmonyMethod(typeof(MagiaSwiat955), "MsgPre"));
                var dc = AccessTools.Method(typeof(InventoryGui), "DoCrafting");
                if (dc != null) s_h956.Patch(dc, new HarmonyMethod(AccessTools.Method(typeof(MagiaSwiat955), "DcPre")) { priority = 800 });
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat956.Diag", e); }
        }
        /// <summary>
        /// Harmony matches the parameters by the names type and msg. Nothing is logged unless
        /// s_msgLog is on and the message is not empty.
        /// </summary>
        static void MsgPre(MessageHud.MessageType type, string msg)
        {
            if (!s_msgLog) return;
            if (string.IsNullOrEmpty(msg)) return;
            R("  komunikat gry (" + type.ToString() + "): " + msg);
        }
        /// <summary>
        /// Before crafting runs, recomputes and logs the checks that decide it. The target quality
        /// is 1 for a new item, or the upgraded item's quality plus 1, so upgrading a quality-2
        /// item gives Q3.
        /// </summary>
        static void DcPre(InventoryGui __instance, Player player)
        {
            try
            {
                var tr = Traverse.Create(__instance);
                var rec = tr.Field("m_craftRecipe").GetValue<Recipe>();
                var up = tr.Field("m_craftUpgradeItem").GetValue<ItemDrop.ItemData>();
                int q = up == null ? 1 : up.m_quality + 1;
                var cur = player != null ? player.GetCurrentCraftingStation() : null;
                bool req = rec != null && player.HaveRequirements(rec, false, q, 1);
                // When nothing is being upgraded there is no item to find, so this check counts as
                // passed.
                bool inBackpack = up == null || player.GetInventory().ContainsItem(up);
                // An upgrade adds no new item, so free space is checked only for new crafts, using
                // the recipe's output amount.
                bool room = up != null || (rec != null && player.GetInventory().CanAddItem(rec.m_item.gameObject, rec.m_amount));
                R("  DoCrafting: " + (rec != null && rec.m_item != null ? rec.m_item.name : "-") + " Q" + q + ", stacja " + (cur != null ? cur.m_name + " poz. " + cur.GetLevel(true) : "BRAK") + ", wymagania " + req + ", ulepszany w plecaku " + inBackpack + ", miejsce " + room);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat956.DcPre", e); }
        }
        /// <summary>
        /// Coroutine that does nothing if there is no anvil, or if the player is already at it with
        /// the window open and within use distance. Otherwise it turns the player to face it,
        /// closes any open window and interacts again. If the window is still closed after that, it
        /// sets the station and opens the window directly. The waits give each step time to take
        /// effect before the next check.
        /// </summary>
        static IEnumerator EnsureAnvil(Player pl, InventoryGui gui)
        {
            if (s_cs == null) yield break;
            // The distance is measured before the early exit, only so it can be written to the
            // report line.
            float d = Vector3.Distance(pl.transform.position, s_cs.transform.position);
            if (pl.GetCurrentCraftingStation() == s_cs && InventoryGui.IsVisible() && s_cs.InUseDistance(pl)) yield break;
            R("  okno kowadła: stacja " + (pl.GetCurrentCraftingStation() != null ? "jest" : "BRAK") + ", okno " + (InventoryGui.IsVisible() ? "otwarte" : "zamknięte") + ", odległość " + d.ToString("0.00") + " m – otwieram ponownie");
            Look(pl, s_anvSpot, s_anvAt, 2.5f); yield return new WaitForSeconds(0.5f);
            try { if (InventoryGui.IsVisible()) gui.Hide(); } catch (Exception e) { MagiaLog.Site("MagiaSwiat956.Reopen0", e); }
            yield return new WaitForSeconds(0.3f);
            try { s_cs.Interact(pl, false, false); } catch (Exception e) { MagiaLog.Site("MagiaSwiat956.Reopen", e); }
            yield return new WaitForSeconds(0.8f);
            if (!InventoryGui.IsVisible()) { pl.SetCraftingStation(s_cs); gui.Show(null, 3); yield return new WaitForSeconds(0.8f); }
        }
        static IEnumerator Platform956(Player pl)
        {
            // Objects left by earlier runs are removed first; if any were found, the one-second
            // wait gives the removal time before new pieces are placed.
            int left = Leftovers(pl.transform.position);
            R("resztki poprzednich przebiegów usunięte: " + left);
            if (left > 0) yield return new WaitForSeconds(1.0f);
            Vector3 g = Ground(pl.transform.position);
            // Forward is flattened to the ground plane. If it is almost vertical, world forward is
            // used so the cross product and LookRotation still get a valid direction.
            var f = pl.transform.forward; f.y = 0; if (f.sqrMagnitude < 1e-4f) f = Vector3.forward; f.Normalize();
            var right = Vector3.Cross(Vector3.up, f);
            var back = Quaternion.LookRotation(f);
            Vector3 P0 = g + Vector3.up * 45f;
            // A 13 by 13 grid of floor pieces 2 m apart, built 45 m above the ground, so the piece
            // centers reach 12 m from the middle along the right and forward axes.
            for (int i = -6; i <= 6; i++) for (int j = -6; j <= 6; j++) Fixed("wood_floor", P0 + right * (i * 2f) + f * (j * 2f), back);
            yield return new WaitForSeconds(1.5f);
            float fy = P0.y;
            // Casts down from 3 m above the grid over 10 m, ignoring triggers, to find the real
            // top of the floor. It keeps the planned height if nothing is hit.
            if (Physics.Raycast(P0 + Vector3.up * 3f, Vector3.down, out var hit, 10f, ~0, QueryTriggerInteraction.Ignore)) fy = hit.point.y;
            // Saves the platform point and axes in shared fields for later steps, then moves the
            // player 6 m to the right of the center.
            s_P = new Vector3(P0.x, fy, P0.z);
            s_plat = s_P; s_platOn = true; s_f = f; s_right = right; s_back = back;
            R("podest: " + s_P.ToString("F2"));
            Park(pl, s_P + right * 6f);
            yield return new WaitForSeconds(1.0f);
        }
        /// <summary>
        /// Combines the world bounds of the enabled renderers on active objects, skipping particle
        /// and line renderers. If none are found, it returns false with a zero-size box at the
        /// object's position, or at the origin for null.
        /// </summary>
        static bool WB(GameObject go, out Bounds b)
        {
            b = new Bounds(go != null ? go.transform.position : Vector3.zero, Vector3.zero);
            bool got = false;
            if (go == null) return false;
            foreach (var r in go.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || !r.enabled) continue;
                if (r is ParticleSystemRenderer || r is LineRenderer) continue;
                if (!got) { b = r.bounds; got = true; } else b.Encapsulate(r.bounds);
            }
            return got;
        }
        /// <summary>
        /// Reads the private hand slots by reflection and returns null on failure. The left-hand
        /// version works the same way.
        /// </summary>
        static ItemDrop.ItemData RI956(Player pl) { try { return Traverse.Create(pl).Field("m_rightItem").GetValue<ItemDrop.ItemData>(); } catch (Exception e) { MagiaLog.Site("MagiaSwiat956.RI", e); return null; } }
        static ItemDrop.ItemData LI956(Player pl) { try { return Traverse.Create(pl).Field("m_leftItem").GetValue<ItemDrop.ItemData>(); } catch (Exception e) { MagiaLog.Site("MagiaSwiat956.LI", e); return null; } }
        // liczy przedmioty o nazwie/prefabie zawierającym fragment
        static int CountByName(Player pl, string part)
        {
            // Adds up stack sizes, not item entries. The match is a case-insensitive substring of
            // either the display name or the drop prefab name, so an empty fragment matches every
            // item. On an exception, the count gathered so far is returned.
            int n = 0;
            try
            {
                foreach (var it in pl.GetInventory().GetAllItems())
                {
                    if (it == null || it.m_shared == null) continue;
                    if ((it.m_shared.m_name ?? "").IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0
                        || (it.m_dropPrefab != null && it.m_dropPrefab.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0)) n += it.m_stack;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat956.CountByName", e); }
            return n;
        }
        static void Setup956(Player pl)
        {
            // Turns on god mode, fixes the time of day at the debug value 0.45 and hides the HUD,
            // so the test runs under the same conditions each time.
            try { pl.SetGodMode(true); if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.45f; } if (Hud.instance != null) Hud.instance.m_userHidden = true; }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat956.Setup", e); }
        }
        static int Count(Player pl, string prefab)
        {
            // The inventory counts by display name, so the prefab is resolved first. A return of
            // -1 means an error, which keeps it apart from a real count of 0.
            try { return pl.GetInventory().CountItems(ItemName(prefab), -1, true); }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat956.Count", e); return -1; }
        }
        static string ItemName(string prefab)
        {
            // Falls back to the prefab string itself when ObjectDB is not ready or the prefab has
            // no ItemDrop.
            var gopref = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var it = gopref != null ? gopref.GetComponent<ItemDrop>() : null;
            return it != null ? it.m_itemData.m_shared.m_name : prefab;
        }
        static void Give(Player pl, string prefab, int n)
        {
            // Zero or negative amounts are ignored. Otherwise n items of the prefab are added in a
            // single AddItem call.
            if (n <= 0) return;
            try { pl.GetInventory().AddItem(prefab, n, 1, 0, 0, "", false, false); } catch (Exception e) { MagiaLog.Site("MagiaSwiat956.Give " + prefab, e); }
        }
        /// <summary>
        /// Returns the first inventory item whose drop prefab name matches exactly, case included,
        /// or null if there is none.
        /// </summary>
        static ItemDrop.ItemData Find(Player pl, string prefab)
        {
            try
            {
                foreach (var it in pl.GetInventory().GetAllItems())
                {
                    if (it == null || it.m_dropPrefab == null) continue;
                    if (it.m_dropPrefab.name == prefab) return it;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat956.Find", e); }
            return null;
        }
        /// <summary>
        /// Walks the inventory window's private list of available recipes by reflection and returns
        /// the index of the matching entry, or -1. A new craft matches an entry with no item
        /// attached; an upgrade matches an entry whose item has quality fromQuality. For example,
        /// fromQuality 2 finds the entry that upgrades a quality-2 item.
        /// </summary>
        static int FindRecipeIndex(InventoryGui gui, string prefab, bool upgrade, int fromQuality)
        {
            var list = Traverse.Create(gui).Field("m_availableRecipes").GetValue() as System.Collections.IList;
            if (list == null) return -1;
            for (int i = 0; i < list.Count; i++)
            {
                var rs = Traverse.Create(list[i]);
                var rec = rs.Property("Recipe").GetValue<Recipe>();
                var upd = rs.Property("ItemData").GetValue<ItemDrop.ItemData>();
                if (rec == null || rec.m_item == null || rec.m_item.name != prefab) continue;
                if (!upgrade && upd == null) return i;
                if (upgrade && upd != null && upd.m_quality == fromQuality) return i;
            }
            return -1;
        }
    }
}
