/*
 * Makes the mod's anvil crafting station behave like the game's forge, and drives the visual
 * effects of held weapons. CopyForge looks up the forge prefab through Jotunn, then copies its use
 * animation, crafting skill and effect lists onto the anvil. AttachInUse gives the anvil its own
 * in-use object, placed on the anvil top. Apply installs Harmony postfixes: a hammer strike after
 * crafting at the anvil, and recipe and diagnostic work when the local player spawns.
 * Eng956WeaponFx runs each LateUpdate on a weapon model to set its forearm pose, barrel recoil,
 * drum spin and emissive glow.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Etap 0.40.955: kowadło bierze od kuźni animację uderzenia, umiejętność
    // i efekty rzemiosła. Kopia obiektu inUse kuźni trafia na blat kowadła.
    internal static class MagiaEngineer955
    {
        internal const string InUseName = "MR955_ForgeInUse";
        internal const int ForgeUseAnimation = 2; // zapasowa animacja, gdy brak kuźni z gry

        /// <summary>
        /// Summary of the last CopyForge run, either the copied animation, effect counts and in-use
        /// name or the fallback reason.
        /// </summary>
        internal static string ForgeInfo = "nie kopiowano"; // autotest: czy skopiowano kuźnię
        private static float s_listAt;
        private static string s_list = "";
        internal const bool HoverListOn = false; // 0.40.957D: lista znanych przepisów zniknęła z etykiety

        /// <summary>
        /// The anvil station is changed in place, so this must run before the station is used. Any
        /// exception is logged and leaves the station with whatever fields were already set.
        /// </summary>
        internal static void CopyForge(CraftingStation cs)
        {
            if (cs == null) return;
            try
            {
                // 0.40.966: z puli Jotunn
                var forgeGo = Jotunn.Managers.PrefabManager.Instance?.GetPrefab("forge");
                CraftingStation forge = forgeGo != null
                    ? forgeGo.GetComponentInChildren<CraftingStation>(true) : null;
                // With no forge prefab, a non-zero animation already on the anvil is kept and only
                // a zero one is replaced by the fallback.
                if (forge == null)
                {
                    // 0.40.964: bez kuźni z gry – animacja zapasowa
                    if (cs.m_useAnimation == 0) cs.m_useAnimation = MagiaEngineer955.ForgeUseAnimation;
                    ForgeInfo = "brak kuźni z gry, zapas animacja " + cs.m_useAnimation;
                    MagiaRunicznaPlugin.Log?.LogWarning("0.40.955: brak „forge” – kowadło z zapasową animacją " + cs.m_useAnimation);
                    return;
                }

                // A forge animation of zero also falls back, so the anvil always ends with a
                // non-zero use animation.
                cs.m_useAnimation = forge.m_useAnimation != 0 ? forge.m_useAnimation
                    : MagiaEngineer955.ForgeUseAnimation;
                cs.m_craftingSkill = forge.m_craftingSkill;
                cs.m_craftItemEffects = forge.m_craftItemEffects;
                cs.m_craftItemDoneEffects = forge.m_craftItemDoneEffects;
                cs.m_repairItemDoneEffects = forge.m_repairItemDoneEffects;
                cs.m_craftItemDoneFailEffects = forge.m_craftItemDoneFailEffects;
                AttachInUse(cs, forge);
                ForgeInfo = "animacja " + cs.m_useAnimation + ", efekty "
                    + Count(cs.m_craftItemEffects) + "/" + Count(cs.m_craftItemDoneEffects) + "/"
                    + Count(cs.m_repairItemDoneEffects) + ", inUse "
                    + (cs.m_inUseObject != null ? cs.m_inUseObject.name : "brak");
                MagiaRunicznaPlugin.Log?.LogInfo("0.40.955: kowadło jak kuźnia – " + ForgeInfo);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaEngineer955.CopyForge", ex); }
        }

        /// <summary>
        /// The in-use object is resolved in this order: keep a child of the anvil that is not the
        /// forge's own object, reuse an earlier copy found by name, or instantiate a new copy. The
        /// early returns mean repeated calls never create a second copy.
        /// </summary>
        private static void AttachInUse(CraftingStation cs, CraftingStation forge)
        {
            if (cs == null || forge == null || cs.transform == null) return;
            // własny inUse (dziecko kowadła, nie obiekt kuźni) zostaje
            if (cs.m_inUseObject != null && cs.m_inUseObject != forge.m_inUseObject
                && cs.m_inUseObject.transform != null && cs.m_inUseObject.transform.IsChildOf(cs.transform))
                return;
            // Transform.Find with a plain name looks only at direct children, so a copy nested
            // deeper would not be found.
            var existing = cs.transform.Find(InUseName);
            if (existing != null)
            {
                cs.m_inUseObject = existing.gameObject;
                existing.gameObject.SetActive(false);
                return;
            }
            if (forge.m_inUseObject == null) return;

            // With worldPositionStays false the clone starts from the anvil's origin, and the pose
            // below is then set in the anvil's local space.
            GameObject ourGo = UnityEngine.Object.Instantiate(forge.m_inUseObject, cs.transform, false);
            ourGo.name = InUseName;
            // This is the forge in-use object's pose relative to the forge root, reused as a local
            // pose under the anvil.
            Vector3 lp = forge.transform.InverseTransformPoint(forge.m_inUseObject.transform.position);
            Quaternion lr = Quaternion.Inverse(forge.transform.rotation) * forge.m_inUseObject.transform.rotation;
            // 0.40.956: kopia na blacie kowadła – nie wyżej niż 0,15 m nad nim
            var blat = cs.transform.Find("MR946_Swiatlo");
            if (blat == null)
            {
                var viz = cs.transform.Find("MR946_KowadloViz");
                if (viz != null) blat = viz;
            }
            // Height is capped at 0.15 m above the top. For example, a top at y 0.8 with a forge
            // offset of 0.9 gives 0.8 + 0.15 = 0.95. A negative offset stays below the top.
            if (blat != null) lp = new Vector3(lp.x, blat.localPosition.y + Mathf.Min(0.15f, lp.y), lp.z);
            ourGo.transform.localPosition = lp;
            ourGo.transform.localRotation = lr;
            ourGo.transform.localScale = forge.m_inUseObject.transform.localScale;
            // The copy starts hidden.
            ourGo.SetActive(false);
            cs.m_inUseObject = ourGo;
        }
        /// <summary>
        /// Returns zero for a missing list or prefab array, so the summary string never throws.
        /// </summary>
        private static int Count(EffectList l) => (l == null || l.m_effectPrefabs == null) ? 0 : l.m_effectPrefabs.Length;

        /// <summary>
        /// Each target is looked up by name and patched on its own, so a missing method skips only
        /// its own postfix. Postfix names are strings and must match the private methods below.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            // Efekty DoCrafting: uderzenie kowadła przy rzemiośle.
            var m = AccessTools.Method(typeof(InventoryGui), "DoCrafting");
            if (m != null) h.Patch(original: m, postfix: new HarmonyMethod(typeof(MagiaEngineer955), "DoCraftingPost"));

            var hov = AccessTools.Method(typeof(CraftingStation), "GetHoverText");
            if (hov != null) h.Patch(original: hov, postfix:
                new HarmonyMethod(typeof(MagiaEngineer955), "HoverPost"));

            var spawn = AccessTools.Method(typeof(Player), "OnSpawned");
            if (spawn != null) h.Patch(original: spawn, postfix: new HarmonyMethod(typeof(MagiaEngineer955), "SpawnedPost"));
        }

        private static void SpawnedPost(Player __instance)
        {
            // Only the local player's spawn triggers the work. The recipe step and the diagnostic
            // step each have their own try, so a failure in one still lets the other run.
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                MagiaWyglad955.RecoverAudit();
                try { MagiaEngineer946.ApplyRecipes978("wejście gracza"); }
                catch (Exception ex) { MagiaLog.Site("Eng955.Przepisy411", ex); }
                try { MagiaEngineer411Diag.Log(__instance); } catch (Exception ex) { MagiaLog.Site("Eng955.Bronie411", ex); }
            }
        }

        /// <summary>
        /// The anvil is recognised by its localization token, not by prefab or component.
        /// </summary>
        private static bool Ours(CraftingStation cs)
        {
            return cs != null && cs.m_name == "$piece_magiaruniczna_kowadlo";
        }

        /// <summary>
        /// Runs after InventoryGui.DoCrafting. It plays the anvil's strike effect only when the
        /// player's current station is the anvil and carries Eng946KowadloFx.
        /// </summary>
        private static void DoCraftingPost(Player player)
        {
            try
            {
                var cs = player != null ? player.GetCurrentCraftingStation() : null;
                if (!Ours(cs)) return;
                var fx = cs.GetComponent<Eng946KowadloFx>();
                if (fx != null) fx.Strike();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaEngineer955.DoCrafting", ex); }
        }

        private static void HoverPost(CraftingStation __instance, ref string __result)
        {
            try { if (Ours(__instance)) { } }
            catch (Exception ex) { MagiaLog.Site("MagiaEngineer955.Hover", ex); }
        }

        /// <summary>
        /// Builds rich text with one line per anvil recipe. Known recipes appear green. Unknown
        /// ones list the materials the player has not yet discovered, or a hint to approach with
        /// materials when none are missing.
        /// </summary>
        private static string RecipeList(Player p)
        {
            var sbuf = new StringBuilder();
            int n = 0;
            foreach (var r in ObjectDB.instance.m_recipes)
            {
                if (r == null || r.m_item == null || r.m_craftingStation == null) continue;
                if (r.m_craftingStation.m_name != "$piece_magiaruniczna_kowadlo") continue;
                n++;
                var loc = Localization.instance != null
                    ? Localization.instance.Localize(r.m_item.m_itemData.m_shared.m_name)
                    : r.m_item.m_itemData.m_shared.m_name;
                if (p.IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name))
                {
                    sbuf.Append("\n<color=#9fd89f>").Append(loc).Append("</color>");
                    continue;
                }
                // 0.40.959D: brakujące, jeszcze nieznane materiały
                var missing = new List<string>();
                if (r.m_resources != null)
                    foreach (var req in r.m_resources)
                    {
                        // Entries with no item or a non-positive amount are skipped, so they never
                        // appear as missing.
                        if (req == null || req.m_resItem == null || req.m_amount <= 0) continue;
                        if (p.IsMaterialKnown(req.m_resItem.m_itemData.m_shared.m_name)) continue;
                        missing.Add(Localization.instance != null
                            ? Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name)
                            : req.m_resItem.m_itemData.m_shared.m_name);
                    }
                sbuf.Append("\n<color=#b0a080>").Append(loc).Append(" – ")
                    .Append(missing.Count > 0
                        ? MagiaLang.Tr("najpierw zdobądź: ") + string.Join(", ", missing.ToArray())
                        : MagiaLang.Tr("pojawi się po podejściu z materiałami"))
                    .Append("</color>");
            }
            // When no recipe names the anvil as its station, a red warning is returned instead of
            // an empty list.
            if (n == 0)
                return "\n<color=#ff8080>" + MagiaLang.Tr("Brak przepisów kowadła (sprawdź InzynierBronieV1).") + "</color>";
            return "\n<size=85%>" + sbuf.ToString() + "</size>";
        }
    }

    // Etap 0.40.956: broń trzymana w ręce – podąża za przedramieniem,
    // lufa odskakuje przy strzale, bęben się kręci, model świeci.
    internal sealed class Eng956WeaponFx : MonoBehaviour
    {
        /// <summary>
        /// Selects the behaviour branch. Kind 3 is the shield glow, kind 5 the orb (no spin,
        /// charge-based glow), and other kinds get recoil and a spin-up glow.
        /// </summary>
        public int Kind;
        public Vector3 SpinAxis = Vector3.right;
        public Vector3 RecoilAxis = Vector3.right;
        public bool FollowRoot;
        /// <summary>
        /// Base recoil distance in metres along RecoilAxis. WeaponKickMeters can only enlarge it,
        /// never shrink it.
        /// </summary>
        public float RecoilDist;
        public Vector3 IconFwd = Vector3.right;
        public Vector3 IconUp = Vector3.up;
        public float IconAngle = 35f;
        private Transform _spin, _recoil, _hand, _forearm;
        private Vector3 _recoilBase;
        private float _spinDps, _spinAngle;
        /// <summary>
        /// These three lists stay index-aligned, with one rest position and rotation captured in
        /// Start per followed transform.
        /// </summary>
        private readonly List<Transform> _follow = new List<Transform>();
        private readonly List<Vector3> _restPos = new List<Vector3>();
        private readonly List<Quaternion> _restRot = new List<Quaternion>();
        /// <summary>
        /// Starts at -1 so the first LateUpdate always writes the emission colour.
        /// </summary>
        private float _lastGlow = -1f;
        private Renderer[] _rs;
        private MaterialPropertyBlock _mpb;
        static readonly Quaternion HandBind = new Quaternion(-0.06456f, -0.02832f, -0.01262f, 0.99743f);
        private Player _owner; private bool _ownerKnown;
        /// <summary>
        /// Forearm following is enabled only when an ancestor named RightHand has a parent whose
        /// name contains ForeArm. Otherwise _hand and _forearm are cleared and FollowForearm does
        /// nothing.
        /// </summary>
        private void Start()
        {
            _spin = transform.Find("MR956_Lufy"); _recoil = transform.Find("MR956_Lufa");
            if (_recoil != null) _recoilBase = _recoil.localPosition;
            _rs = GetComponentsInChildren<Renderer>(true);
            // 0.40.960: szukamy RightHand, której rodzicem jest przedramię (ForeArm)
            for (Transform a = transform.parent; a != null; a = a.parent)
                if (a.name == "RightHand") { _hand = a; _forearm = a.parent; break; }
            if (_forearm == null || _forearm.name.IndexOf("ForeArm", StringComparison.OrdinalIgnoreCase) < 0)
            { _hand = null; _forearm = null; }
            if (_hand != null)
            {
                // FollowRoot makes the whole weapon follow the arm. Otherwise only the bracer
                // child follows, and it is skipped if that child is missing.
                var s = FollowRoot ? transform : transform.Find("MR956_Karwasz");
                if (s != null)
                {
                    _follow.Add(s);
                    _restPos.Add(s.localPosition);
                    _restRot.Add(s.localRotation);
                }
            }
            _mpb = new MaterialPropertyBlock();
        }
        /// <summary>
        /// Each frame starts from the stored rest pose, so offsets do not build up. The rest pose
        /// is expressed relative to the hand, then rebuilt around the hand position using the
        /// forearm rotation times HandBind instead of the hand's own rotation. Hand lossyScale is
        /// applied again because InverseTransformPoint removes it.
        /// </summary>
        private void FollowForearm()
        {
            if (_hand == null || _forearm == null || _follow.Count == 0) return;
            var targetRot = _forearm.rotation * HandBind;
            var invRight = Quaternion.Inverse(_hand.rotation);
            var rs = _hand.lossyScale;
            for (int i = 0; i < _follow.Count; i++)
            {
                var t = _follow[i];
                if (t == null) continue;
                var pr = t.parent; if (pr == null) continue;
                var worldPos = pr.TransformPoint(_restPos[i]);
                var worldRot = pr.rotation * _restRot[i];
                var relPos = _hand.InverseTransformPoint(worldPos);
                var relRot = invRight * worldRot;
                t.position = _hand.position + targetRot * Vector3.Scale(rs, relPos);
                t.rotation = targetRot * relRot;
            }
        }
        private bool Local()
        {
            // The owning Player is looked up once and cached, including a null result.
            if (!_ownerKnown) { _owner = GetComponentInParent<Player>(); _ownerKnown = true; }
            return _owner != null && _owner == Player.m_localPlayer;
        }
        private void LateUpdate()
        {
            try
            {
                bool mine = Local();
                float glow = 1f;

                FollowForearm();
                if (Kind == 3)
                {
                    // The shield glow pulses between 1.7 and 2.7, with sin at 6.5 rad/s, only
                    // while the local player's shield is lit. In all other cases it stays 1.
                    if (mine && MagiaEngineer946.ShieldLit) glow = 2.2f + 0.5f * Mathf.Sin(Time.time * 6.5f);
                }
                else
                {
                    // 0.40.957C: odrzut = przesunięcie lufy o dystans wzdłuż osi odrzutu
                    float age = mine ? Time.time - MagiaEngineer946.LastShotTime956(Kind) : 99f;
                    float kick = MagiaEngineer956Rules.Recoil(age);
                    // Effective recoil equals max(RecoilDist, weapon kick) × kick. For example,
                    // RecoilDist 0.05 and weapon kick 0.08 give mul 1.6, so 0.05 × 1.6 = 0.08. The
                    // 0.0001 floor avoids dividing by zero, and a RecoilDist of 0 still yields no
                    // displacement.
                    float mul = Mathf.Max(RecoilDist, MagiaEngineer957Rules.WeaponKickMeters(Kind, Eng957Feel.LastNeedles, Eng957Feel.LastCharge)) / Mathf.Max(0.0001f, RecoilDist);
                    if (_recoil != null)
                        _recoil.localPosition = _recoilBase - RecoilAxis.normalized * (RecoilDist * kick) * mul;
                    if (_spin != null && Kind != 5) // 956-S: orb nie kręci bębnem
                    {
                        // The drum is driven up during the 0.3 s after a shot, or while the swarm
                        // boost is on for kind 4.
                        _spinDps = MagiaEngineer956Rules.SpinSpeed(_spinDps,
                            age < 0.3f || (Kind == 4 && MagiaEngineer946.RojSpinBoost), Time.deltaTime);
                        if (_spinDps > 0f)
                        {
                            // The angle wraps at 360 so it stays bounded during long spinning.
                            _spinAngle = Mathf.Repeat(_spinAngle + _spinDps * Time.deltaTime, 360f);
                            _spin.localRotation = Quaternion.AngleAxis(_spinAngle, SpinAxis);
                        }
                    }
                    // 956-S: orb świeci → płonie narastająco; pistolet → krótki błysk
                    glow = (Kind == 5)
                        ? 1f + 2.4f * Eng957GromnicaOrb.CurrentCharge + 1.2f * Mathf.Clamp01(1f - age / 0.22f)
                        : 1f + 1.6f * Mathf.Clamp01(1f - age / 0.18f);
                }
                // Property blocks are rewritten only when the glow changes by more than 0.01,
                // which avoids per-renderer work on steady frames.
                if (Mathf.Abs(glow - _lastGlow) > 0.01f && _rs != null)
                {
                    _lastGlow = glow;
                    var c = Color.white * glow;
                    for (int i = 0; i < _rs.Length; i++)
                    {
                        if (_rs[i] == null) continue;
                        _rs[i].GetPropertyBlock(_mpb);
                        _mpb.SetColor("_EmissionColor", c);
                        _rs[i].SetPropertyBlock(_mpb);
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("Eng956WeaponFx", ex); enabled = false; }
        }
    }
}
