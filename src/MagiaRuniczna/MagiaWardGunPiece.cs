/*
 * Adds a hammer piece, cloned from the vanilla ward stone, that costs nothing to build but needs a
 * rune-bearing ward stone item, and gives that item back when the piece is destroyed. Register
 * waits for vanilla prefabs before Build runs. Apply installs Harmony patches on placement,
 * destruction and resource drop. Placement works as a pair: the prefix checks the item and the
 * per-player limit, records the rune in static pending fields and reserves the item, and the
 * postfix finishes the reservation according to the placement result. Destroyed pieces return
 * their item through the host component instead of dropping resources.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.813: Młotek -> Zaklęty kamień strażniczy (własna runa, koszt 0, limit z drzewka), zwrot po zniszczeniu.
    /// </summary>
    internal static class MagiaWardGunPiece
    {
        /// <summary>
        /// Set only once Build has registered the piece; stays false if the vanilla ward prefab or
        /// the clone is missing.
        /// </summary>
        internal static bool Registered;

        private static GameObject s_prefab;
        private static AccessTools.FieldRef<Player, GameObject> s_ghost;
        /// <summary>
        /// Time of the last refusal message or the last accepted placement. Both refusal branches
        /// show at most one message per 1.5 seconds against it, so a refusal right after an
        /// accepted placement shows no message.
        /// </summary>
        private static float s_pendingAt;

        public static void Register()
        {
            try
            {
                // Cloning needs the vanilla prefabs loaded, so building waits for this event.
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
            }
            catch (Exception e)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("WardGunPiece: rejestracja " + e.Message);
            }
        }

        private static void OnVanilla()
        {
            // Unsubscribing first means the build runs at most once, even if the event fires again
            // or Build throws.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            try
            {
                Build();
            }
            catch (Exception e)
            {
                MagiaRunicznaPlugin.Log?.LogError("WardGunPiece: " + e);
            }
        }

        private static void Build()
        {
            GameObject ward = PrefabManager.Instance.GetPrefab("guard_stone");
            if (ward == null)
            {
                MagiaRunicznaPlugin.Log?.LogError("WardGunPiece: brak guard_stone");
                return;
            }

            // The icon is borrowed from the vanilla ward; if it can't be read, the piece is
            // registered with a null icon rather than failing.
            Sprite icon = null;
            try
            {
                Piece wp = ward.GetComponent<Piece>();
                if (wp != null)
                {
                    icon = wp.m_icon;
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaWardGunPiece.Icon", ex);
            }

            // The single requirement names the rune ward stone item with amount 0, so placing
            // consumes nothing while the piece stays tied to that item.
            PieceConfig config = new PieceConfig
            {
                Name = "$piece_magiaruniczna_wardgun",
                Description = "$piece_magiaruniczna_wardgun_desc",
                PieceTable = "Hammer",
                Category = "Rune World",
                CraftingStation = "",
                Icon = icon,
                Requirements = new[]
                {
                    new RequirementConfig("MagiaRuniczna_WardStone", 0, 0, false),
                },
            };

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab("MagiaRuniczna_WardGun", "guard_stone");
            if (prefab == null)
            {
                MagiaRunicznaPlugin.Log?.LogError("WardGunPiece: klon nieudany");
                return;
            }

            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = "$piece_magiaruniczna_wardgun";
                piece.m_description = "$piece_magiaruniczna_wardgun_desc";
                // Zeroing the cloned vanilla costs and turning off recovery keeps the build free
                // and stops deconstruction from refunding the ward's normal materials.
                if (piece.m_resources != null)
                {
                    foreach (Piece.Requirement r in piece.m_resources)
                    {
                        if (r != null)
                        {
                            r.m_recover = false;
                            r.m_amount = 0;
                        }
                    }
                }
                MagiaPieceRules.PlaceAnywhere(piece, "Zaklęty kamień");
            }

            // The host component comes with every placed instance; DestroyPre looks it up there to
            // return the item.
            prefab.AddComponent<MagiaWardGunPieceHost>();
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, config));
            s_prefab = prefab;
            Registered = true;
            MagiaRunicznaPlugin.Log?.LogInfo("WardGunPiece: MagiaRuniczna_WardGun w młotku (klon guard_stone).");
        }

        /// <summary>
        /// Each target method is looked up by name and patched only if found; any exception is
        /// logged instead of propagating.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                MagiaWardStoneUse626.Apply(h);
                s_ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
                // Only the overload taking a single Piece is patched.
                MethodInfo mTry = AccessTools.Method(typeof(Player), "TryPlacePiece", new Type[] { typeof(Piece) });
                if (mTry != null)
                {
                    h.Patch(mTry, prefix: new HarmonyMethod(typeof(MagiaWardGunPiece), "TryPlacePre"),
                        postfix: new HarmonyMethod(typeof(MagiaWardGunPiece), "TryPlacePost"));
                }
                MethodInfo mDes = AccessTools.Method(typeof(WearNTear), "Destroy");
                if (mDes != null)
                {
                    h.Patch(mDes, prefix: new HarmonyMethod(typeof(MagiaWardGunPiece), "DestroyPre"));
                }
                MethodInfo mDrop = AccessTools.Method(typeof(Piece), "DropResources");
                if (mDrop != null)
                {
                    h.Patch(mDrop, prefix: new HarmonyMethod(typeof(MagiaWardGunPiece), "DropResourcesPre"));
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaWardGunPiece.Apply", e);
            }
        }

        internal static bool IsOurs(Piece p)
        {
            return p != null && IsOursName(p.name);
        }

        /// <summary>
        /// Instances are named like "MagiaRuniczna_WardGun(Clone)", so everything from the first
        /// '(' is cut before comparing; a '(' at index 0 is left in place. The prefix test also
        /// accepts any longer name that starts with the prefab name.
        /// </summary>
        internal static bool IsOursName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            string n = name;
            int i = n.IndexOf('(');
            if (i > 0)
            {
                n = n.Substring(0, i);
            }
            return n == "MagiaRuniczna_WardGun" || n.StartsWith("MagiaRuniczna_WardGun", StringComparison.Ordinal);
        }

        /// <summary>
        /// Harmony prefix: returning true lets the game place the piece, while returning false with
        /// __result false refuses it. Other players, other pieces and any exception fall through to
        /// normal placement.
        /// </summary>
        private static bool TryPlacePre(Player __instance, Piece piece, ref bool __result)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || piece == null || !IsOurs(piece))
                {
                    return true;
                }
                // An item selected via MagiaWardStoneUse626 wins; otherwise one is looked up in
                // the inventory.
                ItemDrop.ItemData wand = MagiaWardStoneUse626.Selected(__instance)
                                         ?? MagiaWardStone.FindIn(__instance.GetInventory());
                int rune = MagiaWardStone.RuneOf(wand);
                // Bez Zaklętego kamienia (RuneOf == -1) odmawiamy jeszcze przed postawieniem.
                if (wand == null || rune < 0)
                {
                    if (Time.time - s_pendingAt > 1.5f)
                    {
                        s_pendingAt = Time.time;
                        __instance.Message(MessageHud.MessageType.Center, MagiaLang.Tr("Potrzebujesz Zaklętego kamienia strażniczego z Kręgu."), 0, null);
                    }
                    __result = false;
                    return false;
                }

                // The per-player cap comes from the skill tree and is compared with the player's
                // guns already placed elsewhere.
                if (!MagiaWardReturnRules.AcceptHammerPlace(
                        MagiaWardGun.OwnedElsewhere(__instance.GetPlayerID(), null),
                        MagiaDrzewka.WardMaxFor(__instance.GetPlayerID())))
                {
                    if (Time.time - s_pendingAt > 1.5f)
                    {
                        s_pendingAt = Time.time;
                        __instance.Message(MessageHud.MessageType.Center,
                            MagiaLang.Tr("Limit 5 Mocy Strażnika"), 0, null);
                    }
                    __result = false;
                    return false;
                }

                // The rune is written both here and on the host, stamped with the current time, so
                // the spawned piece can pick it up. The item is reserved before the game places
                // the piece.
                s_pendingRune = rune; // 0.40.626: runa z użytego itemu (RuneOf, bez ostatniej z przodu)
                s_pendingAt = Time.time;
                MagiaWardGunPieceHost.PendingRune = rune;
                MagiaWardGunPieceHost.PendingAt = Time.time;
                MagiaWardStoneUse626.Reserve(__instance, wand);
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "WardGunPiece (0.40.745): TryPlacePre PendingRune=" + rune + " item=" + (wand.m_shared != null ? wand.m_shared.m_name : "?"));
                return true;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaWardGunPiece.TryPlacePre", e);
                return true;
            }
        }

        /// <summary>
        /// Harmony postfix. It also runs after the prefix refused; then __result is false and the
        /// reservation is finished as failed. Resetting s_pendingRune to -1 keeps a later placement
        /// from reusing this rune.
        /// </summary>
        private static void TryPlacePost(Player __instance, Piece piece, bool __result)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || !IsOurs(piece))
                {
                    return;
                }
                MagiaWardStoneUse626.Finish(__instance, __result && s_pendingRune >= 0);
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "WardGunPiece (0.40.745): TryPlacePost result=" + __result + " pendingLeft=" + MagiaWardGunPieceHost.PendingRune);
                s_pendingRune = -1;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaWardGunPiece.TryPlacePost", e);
            }
        }

        /// <summary>
        /// Destruction always proceeds. Pieces carrying the host component hand their item back
        /// first, and a failure there is logged without blocking the destroy.
        /// </summary>
        private static bool DestroyPre(WearNTear __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return true;
                }
                MagiaWardGunPieceHost host = __instance.GetComponent<MagiaWardGunPieceHost>();
                if (host == null)
                {
                    return true;
                }
                host.ReturnItem();
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaWardGunPiece.DestroyPre", e);
            }
            return true;
        }

        /// <summary>
        /// Skipping the drop for our pieces means the only thing returned on destruction is the
        /// item given back by the host.
        /// </summary>
        private static bool DropResourcesPre(Piece __instance)
        {
            try
            {
                if (__instance != null && IsOurs(__instance))
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaWardGunPiece.DropResourcesPre", e);
            }
            return true;
        }

        /// <summary>
        /// -1 means no placement is pending; TryPlacePre sets it and TryPlacePost clears it.
        /// </summary>
        private static int s_pendingRune = -1;
    }
}
