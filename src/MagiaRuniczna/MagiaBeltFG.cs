using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna;

/// <summary>Efekty pasów Fehu i Gebo: łatki urządzeń, znak Gebo i nadzór przy graczu.</summary>
internal static class MagiaBeltFG
{
	/// <summary>
	/// MarkHash reads MarkSE during static initialisation; a const is inlined, so the order of
	/// these two declarations does not matter.
	/// </summary>
	internal static readonly int MarkHash = StringExtensionMethods.GetStableHashCode(MarkSE);
	internal const string MarkSE = "MR_PasGeboZnak";

	// ---------------------------------------- Fehu: efekty strona po stronie

	private static bool s_patched;

	/// <summary>
	/// Counters only ever increase here; nothing in this class reads them back.
	/// </summary>
	internal static int Rich, Saved, Tolls, Turbos, Paybacks, Gifts;

	/// <summary>
	/// Both timers start at -1 so the first Fehu 10 roll and the first check against s_turboUntil
	/// behave as if no big smelt has happened yet.
	/// </summary>
	private static float s_turboAt = -1f;
	private static float s_turboUntil = -1f;

	private static int N(string id) => MagiaBeltEihwaz.Copies(id);

	/// <summary>Rzut kosztowy efektu: koszt z katalogu, a gdy go brak — podany domyślny.</summary>
	private static bool Spend(string id, float def)
	{
		var effect = MagiaBeltCatalog.Get(id);
		var ok = MagiaBeltState.TrySpendProc(effect != null ? effect.Cost : def);
		if (ok) MagiaPasProbe.Fired(id);
		return ok;
	}

	/// <summary>
	/// Zero stands for "no local player"; every ownership check compares against it and refuses on
	/// zero, so an unowned zone with owner 0 never counts as ours.
	/// </summary>
	private static long Me => Player.m_localPlayer != null ? (long)Player.m_localPlayer.GetPlayerID() : 0L;

	/// <summary>Fehu 1: tempo +1; podczas wielkiego wytopu co najmniej 20×.</summary>
	internal static float TempoMul(float baseMul)
	{
		// During the big smelt the multiplier is at least 20 and Fehu 1's +1 is not added; for
		// example a base of 3 gives 20, not 21.
		if (Time.time < s_turboUntil) return Mathf.Max(baseMul, 20f);
		return N("Fehu_1") > 0 ? baseMul + 1f : baseMul;
	}

	/// <summary>Fehu 4: promień ×1.25.</summary>
	internal static float FehuRadiusMul() => N("Fehu_4") > 0 ? 1.25f : 1f;

	/// <summary>Fehu 6: handel włączony.</summary>
	internal static bool TradeOn() => N("Fehu_6") > 0;

	/// <summary>Czy punkt leży w strefie Fehu należącej do lokalnego gracza.</summary>
	internal static bool InOwnFehu(Vector3 pos)
	{
		var me = Me;
		if (me == 0L) return false;
		try
		{
			foreach (var z in RuneOfFehu.WorkZone.s_all)
				if (z != null && z.OwnerPid == me && z.ContainsPoint(pos)) return true;
		}
		catch (Exception e) { MagiaLog.Site("MagiaBeltFG.InOwnFehu", e); }
		return false;
	}

	/// <summary>Fehu 5: najbliższa inna stacja w promieniu 3 m od podanej.</summary>
	internal static Component OnStream(Component station)
	{
		if (station == null) return null;
		var now = Time.time;

		try
		{
			// Fehu 10: wielki wytop — na 10 s kaplica pracuje 20×
			if (N("Fehu_10") > 0 && MagiaBeltFGRules.Ready(now, s_turboAt, 900f) &&
				Spend("Fehu_10", 0.05f))
			{
				s_turboAt = now; s_turboUntil = now + 10f; Turbos++;
				MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
					"Wielki wytop: 10 s pracy 20× szybciej");
			}

			if (N("Fehu_5") <= 0) return null;
			var p = station.transform.position;
			Component best = null;
			// The search compares squared distances to avoid a square root, so the start value is
			// 3² = 9, matching the 3 m sphere.
			var d = 3f * 3f;
			foreach (var col in Physics.OverlapSphere(p, 3f))
			{
				if (col == null) continue;
				Component other = col.GetComponentInParent<Smelter>();
				if (other == null) other = col.GetComponentInParent<Fermenter>();
				if (other == null) other = col.GetComponentInParent<SapCollector>();
				// Tylko inna stacja niż ta podana
				if (other == null || other.gameObject == station.gameObject) continue;
				var d2 = (other.transform.position - p).sqrMagnitude;
				if (d2 < d) { d = d2; best = other; }
			}
			return best;
		}
		catch (Exception e) { MagiaLog.Site("MagiaBeltFG.OnStream", e); return null; }
	}

	// ---------------------------------------- Gebo: efekty strona po stronie

	/// <summary>Gebo 1: cap ×1.3. Gebo 2: wlewanie ×1.4. Gebo 3: promień ×1.25.</summary>
	internal static float GeboCapMul() => N("Gebo_1") > 0 ? 1.3f : 1f;
	internal static float GeboPourMul() => N("Gebo_2") > 0 ? 1.4f : 1f;
	internal static float GeboRadiusMul() => N("Gebo_3") > 0 ? 1.25f : 1f;

	/// <summary>Czy ta studnia Gebo należy do lokalnego gracza — efekty Gebo działają wyłącznie na własnej.</summary>
	internal static bool MineGebo(RuneOfGebo.GeboZone z)
	{
		try
		{
			var nz = z != null ? z.GetComponent<ZNetView>() : null;
			// Ownership is read from the zone's ZDO key "gebo_owner"; a missing key reads as 0 and
			// never matches a real player ID.
			return nz != null && nz.IsValid() && Me != 0 && nz.GetZDO().GetLong("gebo_owner", 0L) == Me;
		}
		catch (Exception e) { MagiaLog.Site("MagiaBeltFG.MineGebo", e); return false; }
	}

	/// <summary>Gebo 4: przy dawcy granica ×1.5 i podwójna prędkość wlewania.</summary>
	internal static void GiverBoost(RuneOfGebo.GeboZone giver, ref float line, ref float rate)
	{
		if (N("Gebo_4") <= 0 || !MineGebo(giver)) return;
		line = line * 1.5f;
		rate = rate * 2f;
	}

	/// <summary>Gebo 8: cap ratowania 6 zamiast 2.</summary>
	internal static float RescueCap(RuneOfGebo.GeboZone giver) =>
		(N("Gebo_8") > 0 && MineGebo(giver)) ? 6f : 2f;

	/// <summary>Gebo 5: +0.1 udziału biorcy.</summary>
	internal static float TakerPartAdd(RuneOfGebo.GeboZone z) =>
		(N("Gebo_5") > 0 && MineGebo(z)) ? 0.1f : 0f;

	/// <summary>Gebo 9: bank biorcy ×1.5.</summary>
	internal static float TakerBankMul(RuneOfGebo.GeboZone z) =>
		(N("Gebo_9") > 0 && MineGebo(z)) ? 1.5f : 1f;

	/// <summary>Wchłonięcie biorcy — Gebo 6 (znak) i 7 (odbicie) liczą się wyłącznie
	/// we własnej strefie Gebo.</summary>
	internal static void OnTaker(RuneOfGebo.GeboZone z, Character attacker, float absorbed)
	{
		// The ownership check comes before both effects, so attacks near someone else's well
		// neither mark the attacker nor strike back.
		if (attacker == null || !MineGebo(z)) return;
		try
		{
			// 6: znak spowalniający atakującego
			if (N("Gebo_6") > 0)
			{
				var seman = attacker.GetSEMan();
				if (seman != null)
				{
					// If the mark is already present its timer is reset instead of adding a second
					// copy, so repeated hits keep a single 3 s mark running.
					if (seman.HaveStatusEffect(MarkHash)) seman.GetStatusEffect(MarkHash)?.ResetTime();
					else seman.AddStatusEffect(MarkHash, true, 0, 0f, -1);
				}
			}
			// 7: 30% wchłoniętych obrażeń odbite jako spirit (koszt 3%)
			if (N("Gebo_7") > 0 && absorbed > 0.5f && Spend("Gebo_7", 0.03f))
			{
				var hit = new HitData();
				hit.m_damage.m_spirit = absorbed * 0.3f;
				hit.m_point = attacker.GetCenterPoint();
				// The reflected hit can't be dodged or blocked, and it is credited to the local
				// player when one exists.
				hit.m_dodgeable = false;
				hit.m_blockable = false;
				var lp = Player.m_localPlayer;
				if (lp != null) hit.SetAttacker(lp);
				attacker.Damage(hit);
				Paybacks++;
			}
		}
		catch (Exception e) { MagiaLog.Site("MagiaBeltFG.OnTaker", e); }
	}

	private static float s_giftAt = -1f;

	internal static void Init(Harmony h)
	{
		// s_patched makes Init run once; a null Harmony instance returns before the flag is set,
		// so a later call can still patch.
		if (s_patched || h == null) return;
		s_patched = true;

		bfs(typeof(Smelter), "Spawn", "SpawnPre", null, null);
		bfs(typeof(Smelter), "SetFuel", "SetFuelPre", null, null);
		bfs(typeof(Player), "GetBodyArmor", null, "ArmorPost", null);
		bfs(typeof(Character), "OnDeath", "DeathPre", null, null);

		// Znak Gebo rejestrowany przez Jotunn jako własny status efekt
		try
		{
			var se = ScriptableObject.CreateInstance<SE_Stats>();
			se.name = MarkSE;
			se.m_name = "Znak Gebo (Pas)";
			se.m_tooltip = "Cios osłabiony przez Biorcę: 30% wolniej.";
			se.m_ttl = 3f;
			se.m_speedModifier = -0.3f;
			Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
		}
		catch (Exception e) { MagiaLog.Site("MagiaBeltFG.SE", e); }

		try
		{
			// DontDestroyOnLoad keeps the ticker alive across scene loads, which is why it is
			// created only once under the s_patched guard.
			var go = new GameObject("MR_PasFG832");
			UnityEngine.Object.DontDestroyOnLoad(go);
			go.AddComponent<Ticker>();
		}
		catch (Exception e) { MagiaLog.Site("MagiaBeltFG.Ticker", e); }

		MagiaRunicznaPlugin.Log?.LogInfo(
			"Pas Fehu i Gebo (0.40.832): po 10 efektów, łatki urządzeń i znaków podpięte");

		void bfs(System.Type t, string m, string pre, string post, System.Type[] args = null)
		{
			try
			{
				var o = args != null ? AccessTools.Method(t, m, args) : AccessTools.Method(t, m);
				if (o == null) { MagiaRunicznaPlugin.Log?.LogWarning($"Pas FG: brak {t.Name}.{m}"); return; }
				h.Patch(o,
					pre != null ? new HarmonyMethod(typeof(MagiaBeltFG), pre) : null,
					post != null ? new HarmonyMethod(typeof(MagiaBeltFG), post) : null);
			}
			catch (Exception e)
			{
				MagiaLog.Site("MagiaBeltFG.Patch." + m, e);
			}
		}
	}

	// Fehu 2: 15% szans na dodatkową sztukę wytopu
	private static void SpawnPre(Smelter __instance, ref int stack)
	{
		try
		{
			if (N("Fehu_2") <= 0 || __instance == null) return;
			var nz = __instance.GetComponent<ZNetView>();
			if (nz == null || !nz.IsValid()) return;
			// Tylko stacje przyspieszone albo leżące we własnej strefie Fehu
			if (!RuneOfFehu.FehuTempo.Boosted(nz.GetZDO().m_uid) &&
				!InOwnFehu(__instance.transform.position)) return;
			if (UnityEngine.Random.value < 0.15f) { stack += 1; Rich++; }
		}
		catch (Exception e) { MagiaLog.Site("MagiaBeltFG.Spawn", e); }
	}

	private static readonly MethodInfo s_getFuel = AccessTools.Method(typeof(Smelter), "GetFuel");

	// Fehu 3: 30% szans, że ubytek paliwa nie nastąpi
	private static bool SetFuelPre(Smelter __instance, float fuel)
	{
		try
		{
			if (N("Fehu_3") <= 0 || __instance == null || s_getFuel == null) return true;
			var cur = (float)s_getFuel.Invoke(__instance, null);
			// Only a drop in fuel is eligible to be skipped; the 0.0001 tolerance stops a write of
			// the same value from counting as consumption.
			if (fuel >= cur - 0.0001f) return true;        // dodawanie paliwa nieruszone
			if (!InOwnFehu(__instance.transform.position)) return true;
			// Returning false skips the original SetFuel, so the fuel level stays where it was.
			if (UnityEngine.Random.value < 0.3f) { Saved++; return false; }
		}
		catch (Exception e) { MagiaLog.Site("MagiaBeltFG.SetFuel", e); }
		return true;
	}

	// Fehu 8: +10 pancerza na własnym Fehu (postfix na GetBodyArmor)
	private static void ArmorPost(Player __instance, ref float __result)
	{
		try
		{
			if (__instance != Player.m_localPlayer) return; // tylko lokalny gracz
			if (N("Fehu_8") > 0 && InOwnFehu(__instance.transform.position)) __result += 10f;
		}
		catch (Exception e) { MagiaLog.Site("MagiaBeltFG.Armor", e); }
	}

	// Fehu 9: śmierć stwora na własnym Fehu — upuszcza monety
	private static void DeathPre(Character __instance)
	{
		try
		{
			if (__instance == null || __instance is Player || __instance.IsTamed() || N("Fehu_9") <= 0) return;
			var nz = __instance.GetComponent<ZNetView>();
			// Only the ZDO owner spawns coins, so one death does not drop coins once per connected
			// client.
			if (nz == null || !nz.IsValid() || !nz.IsOwner()) return;
			if (!InOwnFehu(__instance.transform.position)) return;
			// Prefab Coins, 2-6 szt.
			GameObject coins = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Coins") : null;
			if (coins == null) return;
			ItemDrop drop = UnityEngine.Object.Instantiate(coins,
				__instance.GetCenterPoint() + Vector3.up * 0.3f,
				Quaternion.identity).GetComponent<ItemDrop>();
			// Random.Range with ints excludes the upper bound, so the stack is 2 to 6.
			if (drop != null) drop.SetStack(UnityEngine.Random.Range(2, 7));
			Tolls++;
		}
		catch (Exception e) { MagiaLog.Site("MagiaBeltFG.Death", e); }
	}

	/// <summary>Nadzór przy graczu: Fehu 7 zwraca zużycie ekwipunku na własnej żyle Fehu,
	/// Gebo 10 przy niskim zdrowiu oddaje zdrowie z wlanej studni Gebo (co 600 s).</summary>
	private sealed class Ticker : MonoBehaviour
	{
		private readonly System.Collections.Generic.Dictionary<ItemDrop.ItemData, float> _dur = new();
		private float _next;

		private void Update()
		{
			var lp = Player.m_localPlayer;
			// Durability snapshots are cleared on death or when there is no player, so a refund is
			// never computed against durability from before a respawn.
			if (lp == null || lp.IsDead()) { _dur.Clear(); return; }

			// Wear runs every frame so that every durability change is seen; Gift is throttled to
			// every 0.5 s below it.
			try { Wear(lp); } catch (Exception e) { MagiaLog.Site("MagiaBeltFG.Wear", e); }

			if (Time.time < _next) return;
			_next = Time.time + 0.5f;
			try { Gift(lp); } catch (Exception e) { MagiaLog.Site("MagiaBeltFG.Gift", e); }
		}

		private void Wear(Player lp)
		{
			if (MagiaBeltFG.N("Fehu_7") <= 0) { _dur.Clear(); return; }
			var inOwn = MagiaBeltFG.InOwnFehu(lp.transform.position);
			var inv = lp.GetInventory();
			if (inv == null) return;
			foreach (var item in inv.GetEquippedItems())
			{
				if (item == null || item.m_shared == null || !item.m_shared.m_useDurability) continue;
				// A snapshot is always recorded, but a refund is only given inside our own Fehu
				// zone; an item's first sighting gives no refund.
				if (_dur.TryGetValue(item, out var prev) && inOwn)
				{
					var refund = MagiaBeltFGRules.WearRefund(prev, item.m_durability);
					if (refund > 0f)
						item.m_durability = Mathf.Min(item.GetMaxDurability(), item.m_durability + refund);
				}
				_dur[item] = item.m_durability;
			}
			// Past 32 tracked items the whole map is dropped, and each item gets a new baseline on
			// the next frame.
			if (_dur.Count > 32) _dur.Clear(); // ekwipunek zmienny — nie trzymaj starych śladów
		}

		private static void Gift(Player lp)
		{
			if (MagiaBeltFG.N("Gebo_10") <= 0 || lp.GetHealth() > lp.GetMaxHealth() * 0.25f) return;
			// The 600 s cooldown is shared through s_giftAt and restarts only after a successful
			// gift.
			if (!MagiaBeltFGRules.Ready(Time.time, MagiaBeltFG.s_giftAt, 600f)) return;
			var pos = lp.transform.position;
			foreach (var z in RuneOfGebo.GeboZone.All)
			{
				if (z == null || !MagiaBeltFG.MineGebo(z)) continue;
				var d = z.transform.position - pos;
				d.y = 0f;
				// Distance is measured flat, ignoring height, against the zone radius.
				if (d.magnitude > z.Radius) continue;
				var heal = MagiaBeltFGRules.GiftHeal(z.Poured, lp.GetMaxHealth(), lp.GetHealth());
				// Healing goes at most to the first owned well in range; a heal under 1 or a
				// failed cost roll ends the search without trying other wells.
				if (heal < 1f || !MagiaBeltFG.Spend("Gebo_10", 0.05f)) return;
				z.AddPoured(-heal);
				lp.Heal(heal, true);
				MagiaBeltFG.s_giftAt = Time.time;
				MagiaBeltFG.Gifts++;
				MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
					$"Dar bogów: znak Gebo oddaje {Mathf.RoundToInt(heal)} zdrowia");
				return;
			}
		}
	}

}
