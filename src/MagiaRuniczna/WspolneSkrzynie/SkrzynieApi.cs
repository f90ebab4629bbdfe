/*
 * Defines request and response contracts that each write themselves into a ZPackage. Requests add
 * an id and source and target inventories; responses add an id, a success flag and an amount.
 */
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna.WspolneSkrzynie
{
    public interface IPackage
    {
        ZPackage WriteToPackage();
    }

    public interface IRequest : IPackage
    {
        int RequestID { get; set; }
        Inventory SourceInventory { get; }
        Inventory TargetInventory { get; }
    }

    public interface IResponse : IPackage
    {
        int SourceID { get; set; }
        bool Success { get; set; }
        int Amount { get; set; }
    }
}
