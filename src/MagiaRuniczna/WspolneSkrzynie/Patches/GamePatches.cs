/*
 * Registers the shared-container RPCs once the game starts and sends requests to the owner of a
 * container's ZDO. Request names are handled by ContainerRPCHandler and the matching "Response"
 * names by InventoryHandler, so every peer must register the same strings. Every handler receives
 * the sender id, a ZDOID and a ZPackage.
 */
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna.WspolneSkrzynie.Patches
{
    [HarmonyPatch]
    public static class GamePatches
    {
        /// <summary>
        /// Registration happens in a postfix to Game.Start, so it runs after the game's own
        /// start-up code.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        [HarmonyPostfix]
        public static void GameStartPatch()
        {
            RegisterRPCs();
        }

        public static void RegisterRPCs()
        {
            ZRoutedRpc.instance.Register("MUC_RequestItemMove", new System.Action<long, ZDOID, ZPackage>(ContainerRPCHandler.RPC_RequestItemMove));
            ZRoutedRpc.instance.Register("MUC_RequestItemAdd", new System.Action<long, ZDOID, ZPackage>(ContainerRPCHandler.RPC_RequestItemAdd));
            ZRoutedRpc.instance.Register("MUC_RequestItemRemove", new System.Action<long, ZDOID, ZPackage>(ContainerRPCHandler.RPC_RequestItemRemove));
            ZRoutedRpc.instance.Register("MUC_RequestItemConsume", new System.Action<long, ZDOID, ZPackage>(ContainerRPCHandler.RPC_RequestItemConsume));
            ZRoutedRpc.instance.Register("MUC_RequestItemDrop", new System.Action<long, ZDOID, ZPackage>(ContainerRPCHandler.RPC_RequestDrop));

            ZRoutedRpc.instance.Register("MUC_RequestItemMoveResponse", new System.Action<long, ZDOID, ZPackage>(InventoryHandler.RPC_RequestItemMoveResponse));
            ZRoutedRpc.instance.Register("MUC_RequestItemAddResponse", new System.Action<long, ZDOID, ZPackage>(InventoryHandler.RPC_RequestItemAddResponse));
            ZRoutedRpc.instance.Register("MUC_RequestItemRemoveResponse", new System.Action<long, ZDOID, ZPackage>(InventoryHandler.RPC_RequestItemRemoveResponse));
            ZRoutedRpc.instance.Register("MUC_RequestItemConsumeResponse", new System.Action<long, ZDOID, ZPackage>(InventoryHandler.RPC_RequestItemConsumeResponse));
            ZRoutedRpc.instance.Register("MUC_RequestItemDropResponse", new System.Action<long, ZDOID, ZPackage>(InventoryHandler.RPC_RequestDropResponse));
        }

        public static void InvokeRPC(ZNetView netView, string rpc, IPackage package)
        {
            // The call targets the owner of the ZDO that P.Zdo returns for netView. It passes that
            // ZDO's m_uid and the package serialized by WriteToPackage, in the order of the
            // handlers' ZDOID and ZPackage parameters.
            ZRoutedRpc.instance.InvokeRoutedRPC(
                P.Zdo(netView).GetOwner(),
                rpc,
                new object[] { P.Zdo(netView).m_uid, package.WriteToPackage() }
            );
        }
    }
}
