/*
 * Adds a runic door threshold piece. Register installs Polish and English texts and defers
 * building until vanilla prefabs are available. Build clones the first donor that has both Piece
 * and WearNTear, strips its meshes, colliders and extra children, and rebuilds it with a visual
 * (or an empty placeholder without graphics), a disabled solid barrier, a thin foot collider and
 * six snap points before registering it with the hammer at the workbench. MagiaDrzwi4156Barrier
 * lives on the barrier object and forwards contacts, projectile hits and damage to the parent
 * MagiaDrzwi4156Gate, which handles friendly passage and energy drain.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
internal static class MagiaDrzwi4156
{
    /// <summary>
    /// s_loc keeps the translations to a single run; s_gfx is fixed in Register before Build reads
    /// it.
    /// </summary>
    static bool s_loc, s_gfx;
    internal static void Register()
    {
        Loc();
        s_gfx = !MagiaTeczoweMat960.NoGfx();
        // The build handler is hooked only when PieceManager exists; otherwise the piece is never
        // created.
        if (PieceManager.Instance != null) PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
    }
    static void Loc()
    {
        if (s_loc) return; s_loc = true;
        try
        {
            Dictionary<string, string> pl = new Dictionary<string, string>
            { { "$mr4156_drzwi", "Runiczne drzwi" },
              { "$mr4156_drzwi_desc", "Niski próg z bindruną do otworu drzwi lub wrót. E otwiera panel: szerokość, wysokość i napełnianie zapory z przepływu. Z daleka runa świeci, po podejściu na 3 m zanika i zostaje tylko lekkie zniekształcenie powietrza. Zapora zatrzymuje wrogów, dopóki ma energię; ciosy ją wyczerpują. Gracze przechodzą zawsze." } };
            Dictionary<string, string> en = new Dictionary<string, string>
            { { "$mr4156_drzwi", "Runic Door" },
              { "$mr4156_drzwi_desc", "A low rune threshold for a doorway or gate. E opens a panel for width, height and charging the barrier from flow. The bindrune glows at a distance; within 3 m it fades and leaves only a slight shimmer in the air. The barrier blocks enemies while it has energy; hits drain it. Players can always pass." } };
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            string lang = "Polish"; loc.AddTranslation(ref lang, pl);
            // The English table is built from both dictionaries by EnglishTable, not from en
            // alone.
            lang = "English"; loc.AddTranslation(ref lang, MagiaLoc951.EnglishTable(pl, en));
        }
        catch (Exception e) { MagiaLog.Site("Drzwi4156.Loc", e); }
    }
    static void OnVanilla()
    {
        // Unsubscribing first means the build runs at most once, even if it throws.
        PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
        // A false from Build means no suitable donor or clone, and it is only logged as a warning.
        try { if (!Build()) MagiaRunicznaPlugin.Log?.LogWarning("[Drzwi 4156] nie utworzono (brak dawcy podłogi/ściany)"); }
        catch (Exception e) { MagiaLog.Site("Drzwi4156.Build", e); }
    }
    // Klon dawcy bez LODGroup, Colliderów i rendererów, własny Wizual, Warder z barierą, Stopa, snapy.
    // Zdrowie 300, noRoofWear, burnable=false.
    static bool Build()
    {
        string donorId = null; GameObject donor = null;
        foreach (string id in MagiaDrzwi4156Rules.Donors)
        {
            // A lookup that throws counts as a missing donor, and the loop moves on to the next
            // id.
            try { donor = PrefabManager.Instance.GetPrefab(id); } catch (Exception e) { MagiaLog.Site("Drzwi4156.Donor " + id, e); donor = null; }
            if (donor != null && donor.GetComponent<Piece>() != null && donor.GetComponent<WearNTear>() != null) { donorId = id; break; }
        }
        if (donorId == null) return false;
        GameObject go = PrefabManager.Instance.CreateClonedPrefab("MagiaRuniczna_DrzwiRuniczne", donorId);
        if (go == null) return false;
        go.name = "MagiaRuniczna_DrzwiRuniczne";
        LODGroup lod = go.GetComponent<LODGroup>();
        // Only the root LODGroup is removed; the renderers and filters below are stripped across
        // all children.
        if (lod != null) UnityEngine.Object.DestroyImmediate(lod);
        foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
        foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>(true)) UnityEngine.Object.DestroyImmediate(r);
        foreach (MeshFilter f in go.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.DestroyImmediate(f);
        // Walks backwards because destroying a child shifts the indices of the ones after it;
        // children with ZNetView or Piece are kept.
        for (int i = go.transform.childCount - 1; i >= 0; i--)
        {
            Transform ch = go.transform.GetChild(i);
            if (ch == null || ch.GetComponent<ZNetView>() != null || ch.GetComponent<Piece>() != null) continue;
            UnityEngine.Object.DestroyImmediate(ch.gameObject);
        }
        // Layer falls back from "piece" to "static_solid" to the default layer 0 when a name is
        // unknown.
        int layer = LayerMask.NameToLayer("piece");
        if (layer < 0) layer = LayerMask.NameToLayer("static_solid");
        if (layer < 0) layer = 0;
        go.layer = layer;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view == null) view = go.AddComponent<ZNetView>();
        // Persistent, so placed doors are saved with the world.
        view.m_persistent = true;
        Piece piece = go.GetComponent<Piece>();
        if (piece == null) piece = go.AddComponent<Piece>();
        Sprite vanilla = piece.m_icon;
        piece.m_name = "$mr4156_drzwi"; piece.m_description = "$mr4156_drzwi_desc";
        WearNTear wear = go.GetComponent<WearNTear>();
        if (wear != null)
        {
            wear.m_health = 300f; wear.m_noRoofWear = true;
            // m_burnable is set through reflection; if the field is not found, nothing changes.
            try { System.Reflection.FieldInfo fi = typeof(WearNTear).GetField("m_burnable");
                if (fi != null) fi.SetValue(wear, false); }
            catch (Exception e) { MagiaLog.Site("Drzwi4156.Burnable", e); }
        }
        if (s_gfx) MagiaDrzwi4156Look.Build(go, layer);
        else { GameObject wiz = new GameObject("Wizual"); wiz.transform.SetParent(go.transform, false); wiz.layer = layer; }
        AddBlocker(go, layer);
        AddFoot(go, layer);
        AddSnaps(go);
        if (go.GetComponent<MagiaDrzwi4156Gate>() == null) go.AddComponent<MagiaDrzwi4156Gate>();
        // Placement footprint: 2 m wide, 4 cm high and 0.3 m deep, centered 2 cm above the pivot,
        // the same size as the Stopa collider.
        Bounds footprint = new Bounds(new Vector3(0f, 0.02f, 0f),
            new Vector3(2f, 0.04f, 0.3f));
        MagiaPieceRules.EnsurePlacementFoot(go, go, footprint, "Runiczne drzwi");
        MagiaPieceRules.PlaceAnywhere(piece, "Runiczne drzwi");
        if (wear != null)
        {
            Transform wiz = go.transform.Find("Wizual");
            // If no "Wizual" child exists, every damage state falls back to the root object.
            wear.m_broken = wear.m_worn = wear.m_new = wiz != null ? wiz.gameObject : go;
            wear.m_wet = null; wear.m_snow = null; wear.m_snowWorn = null; wear.m_snowBroken = null;
        }
        Sprite icon = null;
        if (s_gfx) try
        {
            RenderManager.RenderRequest req = new RenderManager.RenderRequest(go)
            { Rotation = Quaternion.Euler(28f, -40f, 0f), Width = 128, Height = 128,
              FieldOfView = 0.55f, DistanceMultiplier = 1.05f };
            icon = RenderManager.Instance.Render(req);
        }
        catch (Exception e) { MagiaLog.Site("Drzwi4156.Icon", e); }
        piece.m_icon = icon ?? vanilla;
        RequirementConfig[] cfgReq = new RequirementConfig[MagiaDrzwi4156Rules.Costs.Length];
        for (int i = 0; i < cfgReq.Length; i++)
            cfgReq[i] = new RequirementConfig(MagiaDrzwi4156Rules.Costs[i].Item, MagiaDrzwi4156Rules.Costs[i].Amount, 0, true);
        PieceConfig pc = new PieceConfig { Name = "$mr4156_drzwi", Description = "$mr4156_drzwi_desc",
            PieceTable = "Hammer", Category = "Rune World", CraftingStation = "piece_workbench",
            Requirements = cfgReq, Enabled = true };
        PieceManager.Instance.AddPiece(new CustomPiece(go, pc));
        piece.m_enabled = true;
        // The sizes and costs in this message are fixed text, not read from the colliders or
        // Costs.
        MagiaRunicznaPlugin.Log?.LogInfo("[Drzwi 4156] klon " + donorId + ", próg "
            + 2f.ToString("0.00") + "×" + 0.62f.ToString("0.00") + "×" + 0.1f.ToString("0.00")
            + " m, zapora " + 2.2f.ToString("0.00") + " m, FineWood 4 / Iron 2 / Esencja 1" + (s_gfx ? "" : ", NoGfx"));
        return true;
    }
    // Warder: niewidzialny, fizyczny Collider bez triggera, z barierą; 2.00 x 2.20 x 0.14 m, domyślnie wyłączony.
    static void AddBlocker(GameObject go, int layer)
    {
        GameObject b = new GameObject("Warder"); b.transform.SetParent(go.transform, false); b.layer = layer;
        // A kinematic, gravity-free Rigidbody keeps the barrier in place while still raising the
        // collision callbacks on its script.
        Rigidbody rb = b.AddComponent<Rigidbody>(); rb.isKinematic = true; rb.useGravity = false;
        rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        BoxCollider c = b.AddComponent<BoxCollider>(); c.isTrigger = false;
        c.center = new Vector3(0f, 1.1f, 0f);
        // Covers 2 m of width and 2.2 m of height from the ground (center at 1.1 m) with 0.14 m of
        // depth.
        c.size = new Vector3(2f, 2.2f, 0.14f);
        // Starts disabled and blocks nothing until it is switched on.
        c.enabled = false;
        if (b.GetComponent<MagiaDrzwi4156Barrier>() == null) b.AddComponent<MagiaDrzwi4156Barrier>();
    }
    // Stopa: cienki Collider progu.
    static void AddFoot(GameObject go, int layer)
    {
        GameObject f = new GameObject("Stopa"); f.transform.SetParent(go.transform, false); f.layer = layer;
        BoxCollider c = f.AddComponent<BoxCollider>(); c.isTrigger = false;
        c.center = new Vector3(0f, 0.05f, 0f);
        c.size = new Vector3(2f, 0.04f, 0.3f);
    }
    static void AddSnaps(GameObject go)
    {
        float half = 1f;
        float z = 0.31f;
        // Four corner points sit at ±1 m and 0.31 m in front of and behind the center line, and
        // two more sit at the sill ends on the center line.
        Vector3[] snaps = { new Vector3(-half, 0f, -z), new Vector3(half, 0f, -z),
            new Vector3(-half, 0f, z), new Vector3(half, 0f, z),
            new Vector3(-half, 0f, 0f), new Vector3(half, 0f, 0f) };
        for (int i = 0; i < snaps.Length; i++)
        {
            GameObject s = new GameObject("_snappoint" + i);
            s.transform.SetParent(go.transform, false); s.transform.localPosition = snaps[i];
            // Setting a tag throws if that tag is not defined; the error is logged and the loop
            // still creates the remaining points.
            try { s.tag = "snappoint"; } catch (Exception e) { MagiaLog.Site("Drzwi4156.SnapTag", e); }
        }
    }
}

// Zapora drzwi: przepuszcza sojuszników przez bramę, HitDrainsEnergy decyduje, czy cios zużywa zaporę,
// PlayerProjectilePasses decyduje, czy strzała gracza przelatuje.
public sealed class MagiaDrzwi4156Barrier : MonoBehaviour, IDestructible, IHitProjectile
{
    MagiaDrzwi4156Gate _gate;
    /// <summary>
    /// The gate is looked up in the parents, and Pass and Damage retry the lookup whenever it is
    /// still null.
    /// </summary>
    void Awake() { _gate = GetComponentInParent<MagiaDrzwi4156Gate>(); }
    void OnCollisionEnter(Collision c) { if (c != null) Pass(c.collider); }
    void OnCollisionStay(Collision c)  { if (c != null) Pass(c.collider); }
    void OnTriggerEnter(Collider other) { Pass(other); }
    void OnTriggerStay(Collider other)  { Pass(other); }
    /// <summary>
    /// Every contact or trigger, entering or staying, is handed to IgnoreIfFriendly; errors are
    /// logged so the physics callbacks never throw.
    /// </summary>
    void Pass(Collider other) { try { if (_gate == null) _gate = GetComponentInParent<MagiaDrzwi4156Gate>(); if (_gate != null) _gate.IgnoreIfFriendly(other); } catch (Exception e) { MagiaLog.Site("Drzwi4156.BarrierPass", e); } }
    public bool OnProjectileHit(Character owner, ItemDrop.ItemData weapon, Projectile projectile, Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        try
        {
            bool ownerIsPlayer = false;
            // If the owner check fails, ownerIsPlayer stays false and the projectile is handled as
            // a non-player one.
            try { ownerIsPlayer = owner != null && owner.IsPlayer(); } catch (Exception e) { MagiaLog.Site("Drzwi4156.ProjOwner", e); }
            if (MagiaDrzwi4156Rules.PlayerProjectilePasses(ownerIsPlayer)) return false; // strzała gracza leci przez zaporę
            // Non-player projectiles, and any error in this method, return true.
            return true;
        }
        catch (Exception e) { MagiaLog.Site("Drzwi4156.ProjHit", e); return true; }
    }
    public void Damage(HitData hit)
    {
        try
        {
            if (hit == null) return;
            if (_gate == null) _gate = GetComponentInParent<MagiaDrzwi4156Gate>();
            if (_gate == null) return;
            float dmg = 0f;
            // A failed damage read returns without draining, and zero or negative total damage is
            // ignored.
            try { dmg = hit.GetTotalDamage(); } catch (Exception e) { MagiaLog.Site("Drzwi4156.HitDmg", e); return; }
            if (dmg <= 0f) return;
            bool attackerIsPlayer = false;
            try
            {
                // Without an attacker, or if the check throws, attackerIsPlayer stays false.
                Character attacker = hit.HaveAttacker() ? hit.GetAttacker() : null;
                attackerIsPlayer = attacker != null && attacker.IsPlayer();
            }
            catch (Exception e) { MagiaLog.Site("Drzwi4156.HitAttacker", e); }
            // Only hits that HitDrainsEnergy accepts for this attacker kind drain the gate, one
            // NotifyHit per hit regardless of damage amount.
            if (MagiaDrzwi4156Rules.HitDrainsEnergy(attackerIsPlayer)) _gate.NotifyHit();
        }
        catch (Exception e) { MagiaLog.Site("Drzwi4156.BarrierDmg", e); }
    }
    public DestructibleType GetDestructibleType() { return DestructibleType.Default; }
}
}
