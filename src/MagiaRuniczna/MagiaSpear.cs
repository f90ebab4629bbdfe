/*
 * Protects a thrown spear: small rule functions decide which item and renderers count as the
 * spear. The flight guard patches inventory methods at runtime with Harmony prefixes that refuse
 * to move the item while it carries the flight marker. Each refusal goes through Allow, which lets
 * the move through for the dead local player, for AddItem into the player's own inventory, or for
 * a stale marker. Refusals show a recall hint at most once every 1.5 seconds.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaSpear4165Rules
    {
    internal static bool IsSpearPrefab(string prefab, string spearPrefab)
    {
        // Both names must be non-empty and match exactly, with case counting.
        return !string.IsNullOrEmpty(prefab) && !string.IsNullOrEmpty(spearPrefab) && string.Equals(prefab, spearPrefab, StringComparison.Ordinal);
    }
    internal static bool SameArmed(bool armedPresent, bool currentIsArmed) { return armedPresent && currentIsArmed; }
    /// <summary>
    /// The pending throw survives only while the armed item is the spear and it is still the
    /// current one.
    /// </summary>
    internal static bool CancelPendingThrow(bool armedIsSpear, bool currentIsArmed) { return !armedIsSpear || !currentIsArmed; }
    internal static bool MayHideRightInstance(bool currentIsArmedSpear) { return currentIsArmedSpear; }
    /// <summary>
    /// Particles, flight children and unnamed renderers are never hidden. Otherwise "Spear" and
    /// "wlocznia" match in any case, while "MR411" must match case-sensitively.
    /// </summary>
    internal static bool MayHideRenderer(string name, bool isParticle, bool isFlightChild)
    {
        if(isParticle || isFlightChild || string.IsNullOrEmpty(name)) return false;
        return name.IndexOf("Spear", StringComparison.OrdinalIgnoreCase)>=0 || name.IndexOf("wlocznia", StringComparison.OrdinalIgnoreCase)>=0 || name.IndexOf("MR411", StringComparison.Ordinal)>=0;
    }
    internal static bool SelfTest(out string why)
    {
        if(!IsSpearPrefab("MR_Wlocznia","MR_Wlocznia") || IsSpearPrefab("SwordIron","MR_Wlocznia")){why="prefab włóczni"; return false;}
        if(!CancelPendingThrow(true,false) || CancelPendingThrow(true,true)){why="anulowanie po zmianie broni"; return false;}
        if(MayHideRightInstance(false) || !MayHideRightInstance(true)){why="miecz nie jest ukrywany"; return false;}
        if(MayHideRenderer("SwordIron",false,false) || !MayHideRenderer("wlocznia",false,false) || MayHideRenderer("Spear",true,false)){why="filtr modelu"; return false;}
        why="włócznia: pamiętany przedmiot, ukrywany tylko jej model";
        return true;
    }
    }

    /// <summary>
    /// Guard for the thrown spear. Install() patches every declared RemoveItem, EquipItem,
    /// DropItem, AddItem and MoveItemToThis method of the inventory-related game types with
    /// a prefix that vetoes the call while the item carries the flight marker.
    /// </summary>
    internal static class MagiaSpearFlightGuard
    {
        /// <summary>
        /// Set on the first Install so later calls return at once; the counters below are for its
        /// summary log line only.
        /// </summary>
        private static bool s_on;
        /// <summary>
        /// Time of the last refusal message, used to throttle the hints.
        /// </summary>
        private static float s_told;
        private static int s_want;
        private static int s_onCount;
        private static int s_skip;
        private static int s_bad;

    internal static void Install()
    {
        if(s_on) return;
        s_on=true;
        s_want=s_onCount=s_skip=s_bad=0;
        var hm=new Harmony("magiaruniczna.wlocznia4115");
        var sets=new string[]{ "Inventory", "Humanoid", "Player", "InventoryGrid", "ItemDrop", "Container" };
        foreach(var sn in sets)
        {
            var T=AccessTools.TypeByName(sn);
            if(T==null){Log("4115 latka: brak typu "+sn);continue;}
            var ms=AccessTools.GetDeclaredMethods(T);
            for(var i=0;i<ms.Count;i++)
            {
                var m=ms[i];
                // Abstract and generic methods are skipped because a prefix cannot be bound to
                // them directly.
                if(m==null || m.IsAbstract || m.IsGenericMethod || !Named(m.Name)) continue;
                s_want=s_want+1;
                var item=ItemParam(m);
                // The rule returns "pomin" to skip a method; any other answer names the prefix
                // shape that fits its return type and item parameter.
                var decision=MagiaLatka4115Rules.Decide(m.ReturnType.Name,item);
                if(decision=="pomin")
                {
                    s_skip=s_skip+1;
                    Log("4115 latka: POMINIĘTA "+sn+"."+m.Name+" zwrot="+m.ReturnType.Name+" parametr="+(item==null ? "brak" : item));
                    continue;
                }
                var pre=Prefix(decision);
                try
                {
                    // If patching throws, the partly applied prefix is removed from this method
                    // only, and the loop goes on with the rest.
                    hm.Patch(m,prefix:pre);
                    s_onCount=s_onCount+1;
                    Log("4115 latka: ZAŁOŻONA "+sn+"."+m.Name+" jako "+decision);
                }
                catch(Exception e)
                {
                    s_bad=s_bad+1;
                    try{hm.Unpatch(m,pre.method);}catch(Exception f){MagiaLog.Site("Wlocznia.Zdejmij",f);}
                    MagiaLog.Site("Wlocznia.Latka "+sn+"."+m.Name,e);
                    Log("4115 latka: BŁĄD "+sn+"."+m.Name+" zdjęta, inne łatki zostają");
                }
            }
        }
        // The state reads FAIL if any patch threw, even when all the others are in place.
        var stan=s_bad==0 ? "OK" : "FAIL";
        Log("4115 latki: zamierzone "+s_want+", założone "+s_onCount+", pominięte "+s_skip+", błędy "+s_bad+" "+stan);
    }
    private static bool Named(string name)
    {
        return name=="RemoveItem" || name=="EquipItem" || name=="DropItem" || name=="AddItem" ||
            name=="MoveItemToThis";
    }
    private static string ItemParam(MethodInfo m)
    {
        var ps=m.GetParameters();
        for(var i=0;i<ps.Length;i++)
        {
            // Only the first parameter of exactly ItemData type is reported; methods without one
            // get null.
            if(ps[i].ParameterType==typeof(ItemDrop.ItemData)) return ps[i].Name;
        }
        return null;
    }
    private static HarmonyMethod Prefix(string decision)
    {
        // Harmony binds prefix arguments by parameter name, so "item" and "itemData" need separate
        // prefixes; any unrecognised decision falls back to BlockBoolItem.
        var name=decision=="void-item" ? "BlockVoidItem" :
            decision=="void-data" ? "BlockVoidData" :
            decision=="bool-data" ? "BlockBoolData" : "BlockBoolItem";
        return new HarmonyMethod(typeof(MagiaSpearFlightGuard),name);
    }
    private static void Log(string line)
    {
        try{ MagiaRunicznaPlugin.Log?.LogInfo(line); }catch(Exception e){MagiaLog.Site("Wlocznia.Log",e);}
    }
    private static bool Flying(ItemDrop.ItemData item)
    {
        // A null item, or one with no custom data, counts as not flying.
        return item!=null && item.m_customData!=null && item.m_customData.ContainsKey("mr411_lot");
    }

    /// <summary>
    /// Allowed when the spear is not flying, the local player is dead, the item is added
    /// to the local player's own inventory, or the flight marker is stale.
    /// </summary>
    private static bool Allow(ItemDrop.ItemData item, object inventory, MethodBase method)
    {
        // A failure while reading the player's state leaves dead false, so the move stays blocked.
        var dead=false;
        try
        {
            Player pl=Player.m_localPlayer;
            dead=(UnityEngine.Object)pl!=null && pl.IsDead();
        }
        catch(Exception e){MagiaLog.Site("Wlocznia.Smierc",e);}
        // The own-inventory exemption only applies to AddItem, and only when the instance is the
        // local player's very inventory.
        var method4118=method!=null && method.Name=="AddItem";
        var mine=method4118 && inventory as Inventory!=null && Player.m_localPlayer!=null &&
            ReferenceEquals(inventory,Player.m_localPlayer.GetInventory());
        var stale=false;
        try{ stale=MagiaEngineer411.MarkerIsStale(item); }
        catch(Exception e){MagiaLog.Site("Wlocznia.Stary",e);}
        if(MagiaSpearHome4116Rules.MayMove(Flying(item),dead,mine,stale))
        {
            return true;
        }
        // The hint text depends on whether the spear is stuck or still flying; at most one hint
        // shows per 1.5 seconds, and the first one appears once game time passes 1.5 s.
        var now=UnityEngine.Time.time;
        if(now-s_told>1.5f)
        {
            s_told=now;
            bool stuck=false;
            try{ stuck=MagiaEngineer411.SpearIsStuck; }
            catch(Exception e){MagiaLog.Site("Wlocznia4138.Stan",e);}
            if(stuck) MagiaEngineer946.Msg("Włócznia tkwi w ziemi. Przywołaj środkowym przyciskiem.","The spear is stuck in the ground. Recall it with the middle mouse button.");
            else MagiaEngineer946.Msg("Włócznia leci. Przywołaj środkowym przyciskiem.","The spear is flying. Recall it with the middle mouse button.");
        }
        return false;
    }
    private static bool BlockVoidItem(object __instance, ItemDrop.ItemData item, MethodBase __originalMethod)
        { return Allow(item,__instance,__originalMethod); }
    private static bool BlockVoidData(object __instance, ItemDrop.ItemData itemData, MethodBase __originalMethod)
        { return Allow(itemData,__instance,__originalMethod); }
    /// <summary>
    /// Returning false skips the original method, and __result=false makes the call report failure
    /// to its caller.
    /// </summary>
    private static bool BlockBoolItem(object __instance, ItemDrop.ItemData item, MethodBase __originalMethod, ref bool __result)
        { if(Allow(item,__instance,__originalMethod)) return true; __result=false; return false; }
    private static bool BlockBoolData(object __instance, ItemDrop.ItemData itemData, MethodBase __originalMethod, ref bool __result)
        { if(Allow(itemData,__instance,__originalMethod)) return true; __result=false; return false; }
    }
}
