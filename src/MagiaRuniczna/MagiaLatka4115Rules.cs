/*
 * Picks, from a method's return type name and parameter name, which of four patch bodies applies,
 * or "pomin" when none does. UsesBoolResult then tells whether the chosen body reads the returned
 * bool, and SelfTest checks the mapping on fixed pairs.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    // Which body the notification-position prefix (item/null/false) receives:
    // Void forms take the item, Boolean forms take the returned bool.
    internal static class MagiaLatka4115Rules
    {
        internal static string Decide(string returnType, string itemParam)
        {
            // Only the exact names "item" and "itemData" qualify; any other name, null included,
            // gives "pomin".
            if (itemParam != "item" && itemParam != "itemData") return "pomin";
            bool asData = itemParam == "itemData";
            // Short, C# keyword and full type names are all accepted. For example,
            // Decide("System.Void", "itemData") gives "void-data".
            if (returnType == "Void" || returnType == "void" || returnType == "System.Void")
                return asData ? "void-data" : "void-item";
            if (returnType == "Boolean" || returnType == "bool" || returnType == "System.Boolean")
                return asData ? "bool-data" : "bool-item";
            return "pomin";
        }

        internal static bool UsesBoolResult(string decision)
        {
            return decision == "bool-item" || decision == "bool-data";
        }

        internal static bool SelfTest(out string why)
        {
            List<string> bad = new List<string>();
            if (Decide("Void", "item") != "void-item") bad.Add("przeniesienie");
            if (UsesBoolResult(Decide("Void", "item"))) bad.Add("void z wynikiem");
            if (Decide("Boolean", "itemData") != "bool-data") bad.Add("dodanie");
            if (Decide("Boolean", "item") != "bool-item") bad.Add("bool item");
            if (Decide("ItemDrop", "item") != "pomin") bad.Add("zrzut przedmiotu");
            if (Decide("Void", "fromInventory") != "pomin") bad.Add("zła nazwa");
            why = bad.Count == 0 ? "łatka pasuje do zwrotu i nazwy parametru" : string.Join("; ", bad.ToArray());
            return bad.Count == 0;
        }
    }
}
