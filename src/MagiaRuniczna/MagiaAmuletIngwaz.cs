using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna;

/// <summary>
/// Amulet Ingwaz: -25% dmg struktur gracza w promieniu 10 m od zalozyciela.
/// Liczone u wlasciciela ZDO struktury — MP.
/// </summary>
internal static class MagiaAmuletIngwaz {
    internal const float Radius = 10f;
    internal const float Mul = 0.75f; // -25% dmg struktury
    internal const string ZGuard = "mr_amulet_ingwaz"; // bit w ZDO posiadacza
    internal static void Apply(HarmonyLib.Harmony h) {
        try {
            var wm = HarmonyLib.AccessTools.Method(typeof(WearNTear), "RPC_Damage");
            if (wm != null) h.Patch(wm, new HarmonyMethod(typeof(MagiaAmuletIngwaz), nameof(DamagePrefix)));
            else MagiaLog.Once("amulet-ingwaz", "Amulet Ingwaz: brak WearNTear.RPC_Damage", BepInEx.Logging.LogLevel.Warning);
        } catch (System.Exception e) { MagiaLog.Site("MagiaAmuletIngwaz.Apply", e); }
    }

    /// <summary>
    /// Compared squared, against 100. Exactly 10 m still counts. Example: 8 m gives 64, so 0.75; 11
    /// m gives 121, so 1.
    /// </summary>
    internal static float DamageMul(float sqrDistance) =>
        sqrDistance <= Radius * Radius ? Mul : 1f;

    /// <summary>Zmniejsza dmg struktury, gdy w zasiegu jest zywy gracz z
    /// bitem Ingwaz w ZDO.</summary>
    private static void DamagePrefix(WearNTear __instance, HitData hit) {
        try {
            // Only WearNTear objects that are pieces are affected.
            if (hit == null || __instance == null || __instance.GetComponent<Piece>() == null) return;
            var me = __instance.GetComponent<ZNetView>();
            // Only the structure's ZDO owner scales the hit, so the cut is applied once per hit.
            if (me == null || !me.IsValid() || !me.IsOwner()) return;
            var pos = __instance.transform.position;
            // pierwszy gracz w zasiegu wystarcza — mnoznik sie nie kumuluje
            foreach (var wearer in Player.GetAllPlayers()) {
                if (wearer == null || wearer.IsDead()) continue;
                var wview = MagiaAmuletWorn.NView(wearer);
                if (wview == null || !wview.IsValid() || wview.GetZDO() == null
                    || !wview.GetZDO().GetBool(ZGuard, false)) continue;
                float mul = DamageMul((wearer.transform.position - pos).sqrMagnitude);
                // Returns on the first wearer in range, so several wearers still give only 0.75.
                if (mul < 1f) { hit.ApplyModifier(mul); return; }
            }
        } catch (System.Exception e) { MagiaLog.Site("MagiaAmuletIngwaz.DamagePrefix", e); }
    }
}
