/*
 * Valheim world object that shows a localized hover prompt and, when the local player uses it,
 * asks GrimuarUI to open the grimoire from the lectern.
 */
using UnityEngine;

namespace MagiaRuniczna {
	// ===== 944.11: GRIMOIRE = interaktywny lektor =====
	public sealed class MagiaGrimoire944 : MonoBehaviour, Hoverable, Interactable {
		public string GetHoverName() { return "Grimoire"; }
		public string GetHoverText() {
			return Localization.instance.Localize(
				"<color=yellow>" + "Grimoire" + "</color>"
				+ "\n[<color=yellow><b>$KEY_Use</b></color>] "
				+ MagiaLang.Tr("Otwórz Grimoire"));
		}
		public float GetHoverOffset() { return 0f; }
		public bool Interact(Humanoid user, bool hold, bool alt) {
			if (hold) return false;
			var p = user as Player;
			// Held presses and other characters are refused.
			if (p == null || p != Player.m_localPlayer) return false;
			string liquidReject;
			if (GrimuarUI.OpenFromLectern(p, out liquidReject)) return true;
			// An empty or "-" reject shows nothing; other text is shown centred on screen.
			if (!string.IsNullOrEmpty(liquidReject) && liquidReject != "-")
				p.Message(MessageHud.MessageType.Center, liquidReject);
			return false;
		}
		public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
	}
}
