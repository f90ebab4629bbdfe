using UnityEngine;

namespace MagiaRuniczna {
// Oczyszczenie's water bank (Flow only).
internal static class MagiaEnergyAmuletCleanse {
  // Flow mode: the refill drains the ONE circuit — Oczyszczenie's share is water in the bank.
  // Pay takes from the bank.
  private static float s_bank;
  internal static bool FlowMode {
    get { return MagiaEnergy.FlowOn; }
  }
  internal static void Fill() {
    // Leaving flow mode empties the bank, so no water carries over into the legacy pool.
    if (!MagiaEnergy.FlowOn) {
      s_bank = 0f;
      return;
    }
    float want = AmuletCleanseRules.BankWant(s_bank);
    // The grant is only requested when the bank wants more.
    if (want > 0f) {
      s_bank = AmuletCleanseRules.BankAdd(s_bank,
          MagiaEnergy.FlowGrant("amulet:oczyszczenie", want));
    }
  }
  internal static void Clear() {
    s_bank = 0f;
    // Returns this amulet's grant to the circuit as the bank is emptied.
    MagiaEnergy.FlowRelease("amulet:oczyszczenie");
  }
  internal static float Have {
    // With flow off this never limits; Pay's legacy gate decides instead.
    get { return MagiaEnergy.FlowOn ? s_bank : float.MaxValue; }
  }

  // An open Flow circuit bills the water bank; the legacy pool is never touched while
  // Flow is lit. Flow off keeps the legacy gate (HaveRaw/Pay).
  internal static bool Pay(Player p, float cost) {
    if (cost <= 0f) {
      return true;
    }
    if (MagiaEnergy.FlowOn) {
      // The small tolerance lets a bank that float drift left a hair short still pay an exact
      // cost.
      if (s_bank + 0.0001f < cost) {
        return false;
      }
      s_bank -= cost;
      return true;
    }
    if (!MagiaEnergy.HaveRaw(p, cost)) {
      return false;
    }
    MagiaEnergy.Pay(p, cost, EnergyUse.Channel);
    return true;
  }
}
}
