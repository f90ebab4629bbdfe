/*
 * Turns the runes on a worn amulet, a worn ring and enchanted armour into passive effects for the
 * local player. Each rune maps to a list of Fx values in two cached tables, one for jewellery and
 * one for armour. Eff and EffLvl check those tables against Active, Active2 and the armour state
 * to decide whether an effect is powered, and at what level. Harmony patches installed by Apply
 * change damage, healing, status effects, speed, stamina, weight and fog, while Tick and Frame run
 * the timed work each logic tick and each frame. Static fields carry state between paired hooks:
 * HealPrefix passes pre-heal health to HealPost, DamagePrefix arms s_reflectHit for TakenPrefix,
 * and s_sharing and s_reflecting stop the code's own heals and hits from re-entering these hooks.
 * RegisterArmour tells the enchant system when each armour rune needs power.
 */
namespace MagiaRuniczna
{
	/// <summary>
	/// Pasywne skutki amuletu, pierścienia i zaklętej zbroi: słownik run → skutki
	/// oraz łatki Harmony, które te skutki stosują.
	/// </summary>
	internal static class MagiaAmuletPassive
	{
		/// <summary>
		/// Tuning constants read by the hooks and pure helpers below. A multiplier below 1 shrinks
		/// the incoming value: UruzMul 0.8 turns a 60 hit into 48.
		/// </summary>
		internal const float FrostMul = 0.5f;
		internal const float PoisonMul = 0.5f;
		internal const float FireMul = 0.5f;
		internal const float BurnShorten = 2f;
		internal const float UruzMul = 0.8f;
		/// <summary>
		/// Floor on the combined Uruz and Othala damage gate. 0.8 × 0.85 = 0.68 falls below it, so
		/// IncomingMulFx and IncomingMulLvl raise the gate to 0.7.
		/// </summary>
		internal const float UruzOthalaFloor = 0.7f;
		internal const float UruzHp = 25f;
		internal const float TiwazBrave = 0.7f;
		internal const float FallMul = 0.5f;
		internal const float GeboPerSec = 2f;
		internal const float GeboRadius = 8f;
		/// <summary>
		/// Eitr the player keeps while Gebo pours. GeboBudget subtracts it before any transfer, so
		/// at 5 eitr or less nothing flows.
		/// </summary>
		internal const float GeboKeepEitr = 5f;
		internal const float AnsuzDetect = 0.5f;
		internal const float AlgizMul = 0.8f;
		internal const float OthalaArrowMul = 0.7f;
		internal const float BerkanoHps = 0.5f;
		internal const float BerkanoHealMul = 1.25f;
		internal const float DagazBreach = 0.5f;
		internal const float IngwazMul = 1.25f;
		internal const float IsazSlipMul = 3f;
		internal const float JeraFoodSlow = 0.2f;
		internal const float LaguzSwim = 1.25f;
		internal const float LaguzStamina = 0.7f;
		internal const float MannazRadius = 60f;
		internal const float MannazRefresh = 2f;
		internal const float NaudizSteal = 0.1f;
		internal const float NaudizMax = 8f;
		internal const float NaudizLowStamina = 1.5f;
		/// <summary>
		/// Health fraction below which StaminaRegenMul grants NaudizLowStamina. The boundary
		/// epsilon is subtracted from it, so a player at exactly 30% gets no bonus.
		/// </summary>
		internal const float NaudizAmuletLow = 0.3f;
		/// <summary>
		/// Also serves as the near-zero guard before RunFix and TurnUndo divide by a multiplier.
		/// </summary>
		internal const float NaudizBoundaryEps = 0.0001f;
		internal const float OthalaMul = 0.85f;
		internal const float OthalaRest = 2f;
		internal const float RaidhoCarry = 50f;
		internal const float RaidhoRunStam = 0.75f;
		internal const float RaidhoRun = 1.15f;
		/// <summary>
		/// Seconds after the last damaging hit before CalmNow can report calm again.
		/// </summary>
		internal const float CalmAfterHurt = 5f;
		internal const float ThurisazReflect = 0.15f;
		internal const float WunjoRestedSlow = 0.2f;
		internal const float WunjoStamina = 1.15f;

		// ---- v4 nowe efekty pasywne i bojowe ----
		internal const float MeadLonger = 1.30f;
		internal const float PerthoDodge = 0.15f;
		/// <summary>
		/// Health fraction used for DesperateMul and for the Naudiz armour "low" need: below 25%
		/// counts as low.
		/// </summary>
		internal const float NaudizLow = 0.25f;
		internal const float NaudizDesperate = 0.8f;
		internal const float GeboShareHeal = 0.3f;
		/// <summary>
		/// Radius shown for Gebo sharing; NearestMate uses its own 10 m limit.
		/// </summary>
		internal const float GeboShareRadius = 10f;
		/// <summary>
		/// True while FlushShare heals the mate. While it is set, HealPrefix does not apply the
		/// Berkano boost and HealPost does not share the heal again, so one heal never feeds
		/// itself.
		/// </summary>
		private static bool s_sharing;
		internal const float ShareEvery = 1f;
		/// <summary>
		/// Player who receives the pending shared heal; a change of nearest mate flushes the old
		/// amount first.
		/// </summary>
		private static Player s_shareTo;
		/// <summary>
		/// Shared heal owed to s_shareTo but not yet paid. HealPost adds to it and FlushShare pays
		/// it out and clears it.
		/// </summary>
		private static float s_shareAcc;
		/// <summary>
		/// Earliest time FlushShare may pay again without being forced; each flush moves it
		/// ShareEvery seconds ahead.
		/// </summary>
		private static float s_shareAt;
		/// <summary>
		/// Field accessor for Character.m_slipping, created on the first call to Slipping.
		/// </summary>
		private static HarmonyLib.AccessTools.FieldRef<Character, bool> s_slip;

		/// <summary>
		/// Delegate to Character.InTar, found by reflection. s_inTarTried ensures the lookup runs
		/// once; if the method is absent, the delegate stays null and TarNeed relies on the status
		/// check alone.
		/// </summary>
		private static System.Func<Character, bool> s_inTar;
		private static bool s_inTarTried;
		// Raidho
		internal const float FallFrom = 4f;          // lot schodzi 4 m ponad komfort
		// Dagaz
		internal const float StoreLight = 0.5f;

		/// <summary>
		/// Accessor for Character.m_maxAirAltitude, shared by the Raidho armour need and FallPost.
		/// Whichever runs first creates it.
		/// </summary>
		private static HarmonyLib.AccessTools.FieldRef<Character, float> s_airAlt;
		/// <summary>
		/// Material weight last summed by WeightPost for the local inventory.
		/// </summary>
		private static float s_matWeight;
		/// <summary>
		/// Store50 state seen on the previous tick. StoreTick compares against it and recomputes
		/// inventory weight only when the state flips.
		/// </summary>
		private static bool s_storeWas;
		/// <summary>
		/// Inventory.UpdateTotalWeight, found by reflection once and invoked by StoreTick.
		/// </summary>
		private static System.Reflection.MethodInfo s_updWeight;
		internal const float FogSee = 1.5f;
		internal const float WearSlow = 0.2f;
		internal const float WearWindow = 2f;
		internal const float LightArmourKeep = 0.5f;
		/// <summary>
		/// Next time Frame may rescan for Mannaz minimap marks.
		/// </summary>
		private static float s_markAt;
		/// <summary>
		/// Accessor for StatusEffect.m_time, shared by MeadTick, RestTick, BurnTick and the Rested
		/// branch of Tick. Each of them creates it if it is still null.
		/// </summary>
		private static HarmonyLib.AccessTools.FieldRef<StatusEffect, float> s_seTime;
		/// <summary>
		/// Accessor for Player.m_foods, created the first time food slowing is active.
		/// </summary>
		private static HarmonyLib.AccessTools.FieldRef<Player, System.Collections.Generic.List<Player.Food>> s_foods;
		/// <summary>
		/// The inverse caps how much can be poured: a charge of 3 pays for at most 30 eitr in
		/// GeboBudget.
		/// </summary>
		internal const float GeboChargePerEitr = 0.1f; // ładunku za 1 Y dane
		/// <summary>
		/// Amulet that feeds the current Gebo flow; null means no flow is running.
		/// </summary>
		private static ItemDrop.ItemData s_geboFlowIt;
		/// <summary>
		/// Lease end time. GeboTransfer renews it to 0.6 s ahead, and GeboFlowFrame stops the flow
		/// once it passes.
		/// </summary>
		private static float s_geboFlowUntil;
		/// <summary>
		/// Eitr granted by MagiaGeboFlow but not yet fed into circles; GeboFlowStop discards it.
		/// </summary>
		private static float s_geboFlowAcc;
		/// <summary>
		/// Throttle time for the Gebo stats counter in GeboFlowFrame.
		/// </summary>
		private static float s_geboFlowStatAt;

		/// <summary>
		/// Player whose slippery-control values SlipTick changed. It is kept so the originals can
		/// be restored if the local player object changes.
		/// </summary>
		private static Player s_slipPlayer;
		/// <summary>
		/// Accessor for SEMan.m_character, used by Owner to find the character behind an SEMan
		/// hook.
		/// </summary>
		private static HarmonyLib.AccessTools.FieldRef<SEMan, Character> s_semChar;
		// Thurisaz
		private static bool s_reflecting;
		/// <summary>
		/// Incoming melee hit armed by DamagePrefix. TakenPrefix acts only when it sees this exact
		/// instance, then clears it.
		/// </summary>
		private static HitData s_reflectHit;
		/// <summary>
		/// Counters: each bleed applied by ThornsBleed and each stagger cancelled by StaggerPrefix
		/// adds one.
		/// </summary>
		internal static int ThornsBleeds;
		internal static int StaggersBlocked;

		// v4: Mannaz — obrażenia od ciosów istot rozumnych ×0,75
		internal const float MannazHumanMul = 0.75f;
		// Tiwaz — Hail: 15% na cios
		internal const float HailChance = 0.15f;
		// Hail — 10% przyjętego ciosu wraca jako mróz
		internal const float HailShare = 0.1f;
		// Thurisaz — odbicie
		internal const float ThornsReflect = 0.3f;
		// Ansuz spokój
		internal const float QuietMul = 0.5f;

		/// <summary>
		/// True for rune ids whose byte value is below 24, the same range that Eff and EffLvl scan
		/// for armour.
		/// </summary>
		internal static bool Has(MagiaRuneId id)
		{
			return (byte)id < 24;
		}

		/// <summary>
		/// Player-facing Polish description of a rune's jewellery effect. Several cases reuse the
		/// text constants near the end of the class; any unlisted id returns an empty string.
		/// </summary>
		internal static string Describe(MagiaRuneId id)
		{
			switch (id)
			{
				case MagiaRuneId.Light:
					return "światło 14 m";
				case MagiaRuneId.Kenaz:
					return "potwór, który uderzy Cię wręcz albo stoi 2 s w promieniu 8 m od Ciebie, "
						+ "płonie 3 s, 4 ognia na sekundę (szkielet traci 12 zdrowia); ten sam najwyżej "
						+ "raz na 5 s (trzy szkielety w 8 m od Ciebie zapalają się po 2 s)";
				case MagiaRuneId.Tiwaz:
					return TiwazFlyText;
				case MagiaRuneId.Uruz:
					return "skóra tura: wszystkie obrażenia o 20% mniejsze (troll bije za 60 – dostajesz 48; "
						+ "szary Fuling za 40 – dostajesz 32); z zaklętą zbroją Othala w bazie razem "
						+ "najwyżej o 30% mniej; krwawienie: każde nałożenie krwawienia blokowane za 5 "
						+ "energii (bez energii krwawienie wchodzi)";
				case MagiaRuneId.Eihwaz:
					return "brzemię cisu: udźwig +150 (stała wartość); dwa te same efekty biżuterii nie "
						+ "stackują; limity pojemności Y i udźwigu zaklęć jak dotąd";
				case MagiaRuneId.Gebo:
					// The Gebo text depends on two switches: if either the enchant policy or flow
					// mode is off, the direct eitr-pour wording is shown.
					if (!MagiaEnchantPolicy.On || !MagiaGeboFlow.On)
						return "przelewa Twój eitr do kręgów w 8 m (2/s, do pełna); 1 ładunku za 10 eitru";
					return "przekazuje wolny przepływ do kręgów w 8 m, najwyżej 2 Y/s; własny zapas amuletu "
						+ "zużywa się o 1 za każde przekazane 10 Y";
				case MagiaRuneId.Ansuz:
					return AnsuzStillText;
				case MagiaRuneId.Algiz:
					return AlgizBatsText;
				case MagiaRuneId.Berkano:
					return "żywotność: leczenie z każdego źródła (jedzenie, miód, Gebo, regeneracja) jest o 25% silniejsze "
						+ "(średni miód leczący na 75 leczy 94)";
				case MagiaRuneId.Dagaz:
					return "oczyszczenie: co 3 s zdejmuje z Ciebie smołę, spowolnienie mrozu, truciznę i dym – "
						+ "każdy zdjęty status kosztuje 3 Y; bez zapasu status zostaje (trucizna z bagna "
						+ "znika po 3 s za 3 Y)";
				case MagiaRuneId.Dance:
					return HagalazSummonText;
				case MagiaRuneId.Ingwaz:
					return IngwazHomeText;
				case MagiaRuneId.Isaz:
					return IsazShacklesText;
				case MagiaRuneId.Jeran:
					return "jedzenie schodzi 20% wolniej (~25% dłużej)";
				case MagiaRuneId.Laguz:
					return "żeglarz: gdy sterujesz, żagiel i wiosła mają o 20% więcej siły, co daje "
						+ "ok. 10% większą prędkość łodzi (drakkar 8 m/s płynie ok. 8,8 m/s; rejs "
						+ "10 min trwa ok. 9 min); razem z kręgiem lub słupem Laguz łódź płynie "
						+ "najwyżej o 20% szybciej";
				case MagiaRuneId.Mannaz:
					return "zwiad: potwory w 60 m od Ciebie widać jako kropki na minimapie "
						+ "(troll za drzewami 50 m dalej jest już zaznaczony)";
				case MagiaRuneId.Naudiz:
					return "ostatni wysiłek: przy zdrowiu poniżej 30% wytrzymałość odnawia się "
						+ "o połowę szybciej (przy 25/100 zdrowia pasek, który wracał 4 s, wraca "
						+ "w ok. 2,7 s)";
				case MagiaRuneId.Shelter:
					return "osłona przed pociskami: strzały i pociski zadają Ci o 30% mniej "
						+ "(strzała za 30 zadaje 21)";
				case MagiaRuneId.Raidho:
					return RaidhoJumpText;
				case MagiaRuneId.Thurisaz:
					return "odbija 15% ciosów wręcz";
				case MagiaRuneId.Ehwaz:
					return EhwazStealText;
				case MagiaRuneId.Pertho:
					return "lepsza jakość: przy wytwarzaniu 10% szansy, że przedmiot wyjdzie o jeden poziom "
						+ "jakości wyżej (robisz miecz na poziomie 1 – w 1 na 10 przypadków wychodzi od razu "
						+ "z poziomem 2)";
				case MagiaRuneId.Fehu:
					return "handel: ceny u kupców o 25% niższe (Megingjord za 950 monet kosztuje ok. 712)";
				case MagiaRuneId.Wunjo:
					// Takes EhwazCalmText from its first colon onward, which drops that text's
					// leading label in favour of this one, then appends WunjoTameText.
					return "spokój dziczy" + EhwazCalmText.Substring(EhwazCalmText.IndexOf(':')) + WunjoTameText;
				default:
					return "";
			}
		}

		/// <summary>
		/// Extra food time for dt seconds: dt × 0.2 × food rate, with a non-positive rate treated
		/// as 1. For example, dt 0.5 at rate 2 gives 0.2.
		/// </summary>
		internal static float JeraGain(float dt, float foodRate)
		{
			return dt * JeraFoodSlow * (foodRate > 0f ? foodRate : 1f);
		}

		/// <summary>
		/// 0.2 when the Jeran effect is present, otherwise 0, so callers can skip food work with a
		/// single test.
		/// </summary>
		internal static float FoodSlow(bool amulet)
		{
			return amulet ? JeraFoodSlow : 0f;
		}

		/// <summary>
		/// Current food slowing, driven by whether any worn source powers Food20.
		/// </summary>
		private static float FoodSlowNow()
		{
			return FoodSlow(Eff(Fx.Food20));
		}

		internal static float MeadBack(float dt)
		{
			// Rewind per tick that stretches a mead by MeadLonger: dt 1 gives 1 × (1 − 1/1.3) ≈
			// 0.231. A negative dt rewinds nothing.
			return UnityEngine.Mathf.Max(0f, dt) * (1f - 1f / MeadLonger);
		}

		// Miód rozpoznajemy po nazwie statusu (np. Potion_frostresistance).
		internal static bool IsMead(string name)
		{
			// Ordinal, case-sensitive prefix match; a null name is never a mead.
			return name != null && name.StartsWith("Potion_", System.StringComparison.Ordinal);
		}

		/// <summary>
		/// Used as the Jeran armour "fed" need. Only meads with a positive m_ttl count, so status
		/// effects without a timed duration are ignored.
		/// </summary>
		internal static bool HasMead(Player p)
		{
			SEMan sm = p != null ? p.GetSEMan() : null;
			if (sm == null) return false;
			foreach (StatusEffect se in sm.GetStatusEffects())
				if (se != null && IsMead(se.name) && se.m_ttl > 0f) return true;
			return false;
		}

		// Miód mija po m_ttl — cofamy jego zegar o ok. 0,23 s na każdą sekundę,
		// więc trwa o 30% dłużej.
		private static void MeadTick(Player lp, float dt)
		{
			// Runs only while Mead30 is powered and edits the elapsed time of every timed mead on
			// the player.
			SEMan sm = lp.GetSEMan();
			if (sm == null) return;
			if (s_seTime == null)
				s_seTime = HarmonyLib.AccessTools.FieldRefAccess<StatusEffect, float>("m_time");
			System.Collections.Generic.List<StatusEffect> all = sm.GetStatusEffects();
			float back = MeadBack(dt);
			for (int i = 0; i < all.Count; i++)
				if (all[i] != null && IsMead(all[i].name) && all[i].m_ttl > 0f)
					s_seTime(all[i]) = UnityEngine.Mathf.Max(0f, s_seTime(all[i]) - back);
		}

		// Rozpaczliwy wysiłek tylko poniżej 25% zdrowia.
		internal static float DesperateMul(bool on, float hp, float max)
		{
			// Example: with the effect on, 20 of 100 health is below 25, so damage is scaled by
			// 0.8; at exactly 25 health the multiplier stays 1. A max of zero or less also gives
			// 1.
			return on && max > 0f && hp < max * NaudizLow ? NaudizDesperate : 1f;
		}

		// ---------- które zaklęcie działa ----------
		internal static bool On(MagiaRuneId id)
		{
			// The worn amulet or ring rune counts first. Mannaz and Gebo also count as on when
			// their jewellery enchant level is above zero, even without a matching worn rune.
			// Returns false when there is no local player.
			if (Player.m_localPlayer == null) return false;
			if (Active == (byte)id || Active2 == (byte)id) return true;
			if (id == MagiaRuneId.Mannaz && MagiaEnchantLevels.Lvl("mannaz.bizuteria.zwiad") > 0) return true;
			if (id == MagiaRuneId.Gebo && MagiaEnchantLevels.Lvl("gebo.bizuteria.przekaz") > 0) return true;
			return false;
		}

		/// <summary>
		/// Rune ids on the worn amulet and ring, −1 when none. On, Eff and EffLvl read them.
		/// </summary>
		internal static int Active = -1;
		internal static int Active2 = -1;

		/// <summary>
		/// Shared empty result for runes without effects, plus 32-slot per-rune caches that Cached
		/// fills on first use.
		/// </summary>
		private static readonly Fx[] F0 = new Fx[0];
		private static readonly Fx[][] s_amFx = new Fx[32][];
		private static readonly Fx[][] s_arFx = new Fx[32][];

		// Stały słownik zaklęć -> skutki.
		internal enum Fx
		{
			/// <summary>
			/// Effect ids that the jewellery and armour tables map runes to. Eff and EffLvl look
			/// them up with Array.IndexOf, so their order does not matter.
			/// </summary>
			FrostRes, NoFreezing, PoisonRes, NoTar, Taken80, FallHalf, RangedRes, Regen,
			NoWetCold, StructGuard25, IceGrip, FrostAura, FireRes, BurnShort, Climb30, Traveler,
			Food20, Mead30, Swim25, SwimStam, ArrowRes30, LowStam50, HomeRes, Carry50, Reflect15,
			RestedLong, Stamina15, Noise50, Hp25, Bubble40, Thorns30, HealShare, Dodge15, Desperate20,
			Store50, LightArmour, FogSight, Wear20, Quiet50, Hail15, IgniteMelee, HumanRes25, Brave30,
			Craft10, Trade25, Cleanse, BleedGuard, Breach50, Heal25, HomeRest, Ride20, Sail20,
			IsazMine, WildCalm, NoStagger, UndeadSlow, Tame30, NoWet, Comfort2, BuildRepair, FlyerLow,
			BuilderSafe, BuildHp20, Dominate, PetsPower, BatCall, SummonLong, LifeSteal, StillHide,
			WaterLock, FrostWeak, AnchorJump
		}

		/// <summary>
		/// Each table is built once per rune and then reused. The returned arrays are the cached
		/// ones, so callers must not modify them.
		/// </summary>
		internal static Fx[] AmuletFx(int rune) { return Cached(s_amFx, rune, BuildAmuletFx); }
		internal static Fx[] ArmourFx(int rune) { return Cached(s_arFx, rune, BuildArmourFx); }

		private static Fx[] Cached(Fx[][] c, int r, System.Func<int, Fx[]> b)
		{
			// A rune outside the cache range, including −1, gets the shared empty array instead of
			// an index error.
			if (r < 0 || r >= c.Length) return F0;
			// The assignment inside the expression stores the built array, so the builder runs
			// only on the first miss.
			return c[r] != null ? c[r] : (c[r] = b(r));
		}

		/// <summary>
		/// Amulet and ring share this table. Runes without a case here, such as Gebo, Mannaz or
		/// Fehu, have no jewellery effect in Eff.
		/// </summary>
		private static Fx[] BuildAmuletFx(int rune)
		{
			switch ((MagiaRuneId)(byte)rune)
			{
				case MagiaRuneId.Kenaz: return new Fx[] { Fx.IgniteMelee };
				case MagiaRuneId.Tiwaz: return new Fx[] { Fx.FlyerLow };
				case MagiaRuneId.Uruz: return new Fx[] { Fx.Taken80 };
				case MagiaRuneId.Eihwaz: return new Fx[] { Fx.Carry50 };
				case MagiaRuneId.Algiz: return new Fx[] { Fx.BatCall };
				case MagiaRuneId.Berkano: return new Fx[] { Fx.Heal25 };
				case MagiaRuneId.Dance: return new Fx[] { Fx.SummonLong };
				case MagiaRuneId.Ingwaz: return new Fx[] { Fx.Comfort2, Fx.BuildRepair };
				case MagiaRuneId.Isaz: return new Fx[] { Fx.WaterLock, Fx.FrostWeak };
				case MagiaRuneId.Jeran: return new Fx[] { Fx.Food20 };
				case MagiaRuneId.Laguz: return new Fx[] { Fx.Sail20 };
				case MagiaRuneId.Naudiz: return new Fx[] { Fx.LowStam50 };
				case MagiaRuneId.Shelter: return new Fx[] { Fx.ArrowRes30 };
				case MagiaRuneId.Raidho: return new Fx[] { Fx.AnchorJump };
				case MagiaRuneId.Thurisaz: return new Fx[] { Fx.Reflect15 };
				case MagiaRuneId.Wunjo: return new Fx[] { Fx.WildCalm };
				case MagiaRuneId.Ansuz: return new Fx[] { Fx.Noise50, Fx.StillHide };
				case MagiaRuneId.Ehwaz: return new Fx[] { Fx.LifeSteal };
				case MagiaRuneId.Pertho: return new Fx[] { Fx.Craft10 };
				case MagiaRuneId.Dagaz: return new Fx[] { Fx.Cleanse };
				default: return F0;
			}
		}

		/// <summary>
		/// Separate armour table, so one rune can act differently on armour. For example, Kenaz
		/// ignites attackers as jewellery but gives fire resistance and shorter burning as armour.
		/// </summary>
		private static Fx[] BuildArmourFx(int rune)
		{
			switch ((MagiaRuneId)(byte)rune)
			{
				case MagiaRuneId.Kenaz: return new Fx[] { Fx.FireRes, Fx.BurnShort };
				case MagiaRuneId.Tiwaz: return new Fx[] { Fx.NoStagger, Fx.NoTar };
				case MagiaRuneId.Isaz: return new Fx[] { Fx.FrostRes, Fx.NoFreezing, Fx.IceGrip };
				case MagiaRuneId.Uruz: return new Fx[] { Fx.Hp25 };
				case MagiaRuneId.Thurisaz: return new Fx[] { Fx.Thorns30 };
				case MagiaRuneId.Raidho: return new Fx[] { Fx.FallHalf };
				case MagiaRuneId.Gebo: return new Fx[] { Fx.HealShare };
				case MagiaRuneId.Wunjo: return new Fx[] { Fx.RestedLong };
				case MagiaRuneId.Berkano: return new Fx[] { Fx.Regen };
				case MagiaRuneId.Pertho: return new Fx[] { Fx.Dodge15 };
				case MagiaRuneId.Jeran: return new Fx[] { Fx.Mead30 };
				case MagiaRuneId.Naudiz: return new Fx[] { Fx.Desperate20 };
				case MagiaRuneId.Laguz: return new Fx[] { Fx.NoWet };
				case MagiaRuneId.Ingwaz: return new Fx[] { Fx.BuilderSafe, Fx.BuildHp20 };
				case MagiaRuneId.Dagaz: return new Fx[] { Fx.FogSight };
				case MagiaRuneId.Algiz: return new Fx[] { Fx.PetsPower };
				case MagiaRuneId.Fehu: return new Fx[] { Fx.Wear20 };
				case MagiaRuneId.Dance: return new Fx[] { Fx.UndeadSlow };
				case MagiaRuneId.Ansuz: return new Fx[] { Fx.Quiet50 };
				case MagiaRuneId.Ehwaz: return new Fx[] { Fx.Dominate };
				case MagiaRuneId.Shelter: return new Fx[] { Fx.HomeRes };
				case MagiaRuneId.Mannaz: return new Fx[] { Fx.HumanRes25 };
				default: return F0;
			}
		}

		// Najwyższy poziom jednego skutku: noszony amulet, pierścień i zaklęta zbroja.
		internal static int EffLvl(Fx f)
		{
			// Returns 0 when nothing powers the effect. Each source contributes its own level,
			// raised to at least 1, and the highest wins: an amulet at level 2 and armour at level
			// 3 give 3.
			if (Player.m_localPlayer == null) return 0;
			int best = 0;
			if (Active >= 0 && System.Array.IndexOf(AmuletFx(Active), f) >= 0)
				best = UnityEngine.Mathf.Max(best, UnityEngine.Mathf.Max(1, MagiaEnchantLevels.AmuletLegacyLvl));
			if (Active2 >= 0 && System.Array.IndexOf(AmuletFx(Active2), f) >= 0)
				best = UnityEngine.Mathf.Max(best, UnityEngine.Mathf.Max(1, MagiaEnchantLevels.RingLegacyLvl));
			for (int r = 0; r < 24; r++)
				if (MagiaEnchantEffects.ArmourOn((MagiaRuneId)(byte)r) && System.Array.IndexOf(ArmourFx(r), f) >= 0)
					best = UnityEngine.Mathf.Max(best, UnityEngine.Mathf.Max(1, MagiaEnchantLevels.LegacyArmourLvl(r)));
			return best;
		}

		/// <summary>
		/// Per-level value from the enchant rule with this id. The fallback applies when the rule
		/// is missing or the level is 0 or less.
		/// </summary>
		private static float LvlVal(string id, int lvl, float fallback)
		{
			MagiaEnchantFxRules.Def d = MagiaEnchantFxRules.Find(id);
			return d != null && lvl > 0 ? d.Val(lvl) : fallback;
		}

		// ---------- czy dany skutek jest zasilony ----------
		internal static bool Eff(Fx f)
		{
			// Level-free form of EffLvl that stops at the first source carrying the effect.
			// AddBlocked uses it as a predicate and most hooks use it as a gate.
			if (Player.m_localPlayer == null) return false;
			if (Active >= 0 && System.Array.IndexOf(AmuletFx(Active), f) >= 0) return true;
			if (Active2 >= 0 && System.Array.IndexOf(AmuletFx(Active2), f) >= 0) return true;
			for (int r = 0; r < 24; r++)
				if (MagiaEnchantEffects.ArmourOn((MagiaRuneId)(byte)r)
				    && System.Array.IndexOf(ArmourFx(r), f) >= 0) return true;
			return false;
		}

		// Kiedy zbroja danej runy potrzebuje zasilania.
		internal static bool ArmourNeeded(int rune, bool cold, bool freezing, bool targeted, bool poisoned)
		{
			// The shorter overloads pass false for every condition they lack, so a rune that
			// depends on one of those conditions reports no need through them.
			return ArmourNeeded(rune, cold, freezing, targeted, poisoned, false);
		}

		internal static bool ArmourNeeded(int rune, bool cold, bool freezing, bool targeted, bool poisoned, bool heavy)
		{
			return ArmourNeeded(rune, cold, freezing, targeted, poisoned, heavy, false, false, false);
		}

		internal static bool ArmourNeeded(int rune, bool cold, bool freezing, bool targeted, bool poisoned,
			bool heavy, bool mateNear, bool rested, bool hurt)
		{
			return ArmourNeeded(rune, cold, freezing, targeted, poisoned, heavy, mateNear, rested, hurt, false, false);
		}

		internal static bool ArmourNeeded(int rune, bool cold, bool freezing, bool targeted, bool poisoned,
			bool heavy, bool mateNear, bool rested, bool hurt, bool fed, bool low)
		{
			// Maps each armour rune to the conditions that make it draw power; any rune not listed
			// returns false.
			switch ((MagiaRuneId)(byte)rune)
			{
				case MagiaRuneId.Tiwaz: return poisoned || targeted;
				case MagiaRuneId.Isaz: return cold || freezing || targeted;
				case MagiaRuneId.Thurisaz: return targeted;
				case MagiaRuneId.Raidho: return heavy;
				case MagiaRuneId.Gebo: return mateNear;
				case MagiaRuneId.Wunjo: return rested;
				case MagiaRuneId.Berkano: return hurt;
				case MagiaRuneId.Pertho: return targeted;
				case MagiaRuneId.Jeran: return fed;
				case MagiaRuneId.Naudiz: return low;
				default: return false;
			}
		}

		// Najbliższy żywy gracz w 10 m.
		internal static Player NearestMate(Player p)
		{
			// Compares squared distances, so the start value of 100 sets an inclusive 10 m limit.
			// Dead players and p itself are skipped, and because the test is <=, the later of two
			// equally near players wins.
			Player best = null;
			float bd = 10f * 10f;
			foreach (Player q in Player.GetAllPlayers())
			{
				if (q == null || q == p || ((Character)q).IsDead()) continue;
				float d = (((UnityEngine.Component)q).transform.position - ((UnityEngine.Component)p).transform.position).sqrMagnitude;
				if (d <= bd)
				{
					bd = d;
					best = q;
				}
			}
			return best;
		}

		// ---------- Gebo dzieli leczenie z najbliższym graczem ----------
		private static void HealPost(Character __instance, float hp, float __state)
		{
			// With reactions on, the amount is recomputed from the pre-heal health that HealPrefix
			// saved in __state and the health after the heal.
			if (MagiaEnchantReactions.On)
				hp = MagiaEnchantReactionRules.Recovered(__state, __instance.GetHealth());

			// Ignores heals made by FlushShare itself, non-positive amounts, other characters, and
			// the case where no source powers HealShare.
			if (s_sharing || hp <= 0f || !Local(__instance) || !Eff(Fx.HealShare)) return;
			try
			{
				Player mate = NearestMate((Player)(object)__instance);
				if (mate == null) return;
				// When the nearest mate changes, everything owed to the previous mate is flushed
				// at once, so accumulated heal never moves to a different player.
				if (mate != s_shareTo)
				{
					FlushShare(true);
					s_shareTo = mate;
				}
				// A 40-point heal adds 12 (30%) to the pending share, which FlushShare later pays
				// in one heal.
				s_shareAcc += hp * GeboShareHeal;
			}
			catch (System.Exception e) { MagiaLog.Site("MagiaAmuletPassive.HealPost", e); }
			finally { s_sharing = false; }
		}

		internal static bool ShareText(float hp)
		{
			// Heal text appears only for shared amounts of at least 1.
			return hp >= 1f;
		}

		/// <summary>
		/// Unless forced, this waits until s_shareAt. Each pass resets the timer and empties the
		/// accumulator before its checks, so an amount owed to a missing or dead mate is dropped
		/// rather than kept.
		/// </summary>
		private static void FlushShare(bool now)
		{
			if (!now && UnityEngine.Time.time < s_shareAt) return;
			s_shareAt = UnityEngine.Time.time + ShareEvery;
			float v = s_shareAcc;
			s_shareAcc = 0f;
			if (v <= 0.001f || s_shareTo == null || ((Character)s_shareTo).IsDead()) return;
			// The flag keeps HealPrefix from boosting this heal and HealPost from sharing it back.
			s_sharing = true;
			try
			{
				((Character)s_shareTo).Heal(v, ShareText(v));
			}
			finally
			{
				s_sharing = false;
			}
		}

		/// <summary>
		/// True when the tared status is present or, if Character.InTar exists, when the player
		/// stands in tar.
		/// </summary>
		internal static bool TarNeed(Player p)
		{
			if (p == null) return false;
			if (p.GetSEMan() != null && p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectTared)) return true;
			if (!s_inTarTried)
			{
				s_inTarTried = true;
				System.Reflection.MethodInfo m = HarmonyLib.AccessTools.Method(typeof(Character), "InTar");
				if (m != null) s_inTar = HarmonyLib.AccessTools.MethodDelegate<System.Func<Character, bool>>(m);
			}
			return s_inTar != null && s_inTar(p);
		}

		/// <summary>
		/// Reads Character.m_slipping through a field accessor that is created on first use.
		/// </summary>
		internal static bool Slipping(Player p)
		{
			if (p == null) return false;
			if (s_slip == null)
				s_slip = HarmonyLib.AccessTools.FieldRefAccess<Character, bool>("m_slipping");
			return s_slip(p);
		}

		/// <summary>
		/// Our own carry bonus is taken back out of the current max, so the armour stays needed
		/// while the load fits only because of it: weight 320, max 350 with the 50 bonus on gives
		/// 320 &gt; 300, so it is needed.
		/// </summary>
		internal static bool CarryNeeded(float weight, float maxNow, bool ourBonusOn)
		{
			return weight > maxNow - (ourBonusOn ? RaidhoCarry : 0f);
		}

		// ---------- rejestracja potrzeb zbroi ----------
		internal static void RegisterArmour()
		{
			// Armour runes whose need is decided by the ArmourNeeded switch; the rest register in
			// RegisterArmourOwn.
			int[] tag = { (byte)MagiaRuneId.Tiwaz, (byte)MagiaRuneId.Isaz, (byte)MagiaRuneId.Thurisaz,
				(byte)MagiaRuneId.Gebo, (byte)MagiaRuneId.Wunjo, (byte)MagiaRuneId.Berkano,
				(byte)MagiaRuneId.Pertho, (byte)MagiaRuneId.Jeran, (byte)MagiaRuneId.Naudiz };
			foreach (int r in tag)
			{
				// Gives each registered closure its own copy of the rune value.
				int rr = r;
				// The rune-specific checks compare raw byte values: slipping counts as freezing
				// only for 5, tar as poison only for 11, heavy only for 9 and a nearby mate only
				// for 21. Conditions without such a guard are evaluated for every rune on every
				// call.
				MagiaEnchantEffects.RegisterArmour((MagiaRuneId)(byte)rr, p => ArmourNeeded(rr,
					EnvMan.IsCold(), EnvMan.IsFreezing() || (rr == 5 && Slipping(p)), p.IsTargeted(),
					(p.GetSEMan() != null && p.GetSEMan().HaveStatusEffect(HPoison))
						|| (rr == 11 && TarNeed(p)),
					rr == 9 && p.GetInventory() != null && CarryNeeded(p.GetInventory().GetTotalWeight(), p.GetMaxCarryWeight(), Eff(Fx.Carry50)),
					rr == 21 && NearestMate(p) != null,
					p.GetSEMan() != null && p.GetSEMan().HaveStatusEffect(RestedHash),
					((Character)p).GetHealth() < ((Character)p).GetMaxHealth(),
					HasMead(p),
					((Character)p).GetHealth() < ((Character)p).GetMaxHealth() * NaudizLow));
			}
			RegisterArmourOwn();
		}
		/// <summary>
		/// Only the local player object counts; remote players pass through every hook untouched.
		/// </summary>
		private static bool Local(Character c) { return c != null && c == Player.m_localPlayer; }

		// lot ponad komfort w metrach
		internal static bool FallNeeded(float maxAirAltitude, float y)
		{
			// Needed once the player is more than 4 m below the highest point of the current air
			// time: a peak at 30 and y at 25 gives 5 > 4.
			return maxAirAltitude - y > FallFrom;
		}

		internal static float StoreWeight(float total, float materials, bool on)
		{
			// When on, removes half of the material weight from the total, with negative material
			// weight counted as 0: a total of 100 with 40 in materials gives 80.
			return on ? total - UnityEngine.Mathf.Max(0f, materials) * StoreLight : total;
		}

		internal static bool IsMaterial(string prefab)
		{
			// Material if the prefab is in the fixed set or MagiaNorthRules treats it as building
			// material; null is never a material.
			return prefab != null && (s_material.Contains(prefab) || MagiaNorthRules.IsBuildingMaterial(prefab));
		}

		/// <summary>
		/// Prefab names matched exactly, case-sensitively, by HashSet lookup.
		/// </summary>
		private static readonly System.Collections.Generic.HashSet<string> s_material =
			new System.Collections.Generic.HashSet<string>
			{
				"Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood",
				"Stone", "BlackMarble", "Grausten",
				"Copper", "Tin", "Bronze", "Iron", "Silver",
				"BlackMetal", "Flametal", "FlametalNew",
				"CopperOre", "TinOre", "IronScrap", "IronOre",
				"SilverOre", "BlackMetalScrap", "FlametalOre", "FlametalOreNew",
				"CopperScrap", "BronzeScrap"
			};

		/// <summary>
		/// Need predicates for armour runes that the ArmourNeeded switch does not cover.
		/// </summary>
		private static void RegisterArmourOwn()
		{
			// Raidho armour draws power while a fall from the highest air altitude would exceed
			// FallFrom.
			MagiaEnchantEffects.RegisterArmour(MagiaRuneId.Raidho, p =>
			{
				if (s_airAlt == null)
					s_airAlt = HarmonyLib.AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
				return FallNeeded(s_airAlt(p), ((UnityEngine.Component)p).transform.position.y);
			});
			// Kenaz armour: needed when targeted, when any SE_Burning is present, or in the
			// Ashlands biome.
			MagiaEnchantEffects.RegisterArmour(MagiaRuneId.Kenaz, p =>
				p.IsTargeted() || Burning(p) || p.GetCurrentBiome() == Heightmap.Biome.AshLands);
			// Light — działa zawsze
			MagiaEnchantEffects.RegisterArmour(MagiaRuneId.Light, p => true);
			MagiaEnchantEffects.RegisterArmour(MagiaRuneId.Ingwaz, p => MagiaEnchant595.BuilderNeed(p));
			MagiaEnchantEffects.RegisterArmour(MagiaRuneId.Dagaz, p => Foggy(p));
			MagiaEnchantEffects.RegisterArmour(MagiaRuneId.Algiz, p => MagiaEnchant596.PetNeed(p));
			// Fehu armour stays needed for WearWindow seconds after WearTick last saw durability
			// drop.
			MagiaEnchantEffects.RegisterArmour(MagiaRuneId.Fehu, p => UnityEngine.Time.time - s_wearAt < WearWindow);
			MagiaEnchantEffects.RegisterArmour(MagiaRuneId.Laguz, p => LaguzWetNeed(p));
			MagiaEnchantEffects.RegisterArmour(MagiaRuneId.Dance, p => MagiaEnchant593.UndeadNeed(p));
			// Ansuz — spokoj = skradanie istniejacymi hookami (velocity+crouch)
			MagiaEnchantEffects.RegisterArmour(MagiaRuneId.Ansuz, p => MagiaEnchantReactionRules.AnsuzArmourNeeded(
				p.GetVelocity().sqrMagnitude > 0.1f, p.IsCrouching(), Eff(Fx.Noise50), MagiaEnchantReactions.On));
			// Ehwaz and Wunjo armour draw power only while the player is targeted.
			MagiaEnchantEffects.RegisterArmour(MagiaRuneId.Ehwaz, p => p.IsTargeted());
			MagiaEnchantEffects.RegisterArmour(MagiaRuneId.Wunjo, p => p.IsTargeted());
			// Shelter armour is needed only inside a player base area.
			MagiaEnchantEffects.RegisterArmour(MagiaRuneId.Shelter, p =>
				EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.PlayerBase, 0f) != null);
		}
		internal static bool LaguzWetNeeded(bool rain, bool inWater, bool wet)
		{
			return rain || inWater || wet;
		}

		/// <summary>
		/// Needed in rain, in water, or while the Wet status is on.
		/// </summary>
		private static bool LaguzWetNeed(Player p)
		{
			return LaguzWetNeeded(EnvMan.IsWet(), p.InWater(),
				p.GetSEMan() != null && p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));
		}

		// mniejsza gęstość mgły = dalszy widok
		internal static float FogDensity(float d, bool on) { return on ? d / FogSee : d; }

		// odzyskane przy zużyciu; tylko dodatnie
		internal static float WearRefund(float before, float after, bool on)
		{
			// Example: durability falling from 100 to 90 with the effect on refunds 2. A rise,
			// such as a repair, or the effect being off refunds 0.
			return on && after < before ? (before - after) * WearSlow : 0f;
		}

		// ---------- Dagaz: mgła
		private static bool Foggy(Player p)
		{
			// bagno, Mistlands albo mglista pogoda
			Heightmap.Biome biome = p.GetCurrentBiome();
			// The environment name is matched case-insensitively for "fog" or "mist". Without an
			// environment manager the name is empty and only the biome decides.
			EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
			string en = env != null && env.m_name != null ? env.m_name.ToLowerInvariant() : "";
			return biome == Heightmap.Biome.Swamp || biome == Heightmap.Biome.Mistlands
				|| en.Contains("fog") || en.Contains("mist");
		}

		/// <summary>
		/// Postfix on EnvMan.SetEnv. It scales whatever density that call left, dividing by FogSee:
		/// 0.03 becomes 0.02.
		/// </summary>
		private static void FogPost()
		{
			if (!Eff(Fx.FogSight)) return;
			UnityEngine.RenderSettings.fogDensity = FogDensity(UnityEngine.RenderSettings.fogDensity, true);
		}

		// Fehu: zużycie wyposażenia wraca o 20% straty; naprawa (wzrost) nic nie zwraca
		private static void WearTick(Player lp)
		{
			// Tracks last-seen durability per equipped item in s_dur. A drop since the previous
			// tick stamps s_wearAt, which powers the Fehu armour need, and refunds 20% of the loss
			// when jewellery or lit Fehu armour allows, capped at max durability. An item seen for
			// the first time only has its value recorded.
			Inventory inv = lp.GetInventory();
			if (inv == null) return;
			bool refund = Eff(Fx.Wear20) || MagiaEnchantEffects.ArmourLit(lp, MagiaRuneId.Fehu);
			System.Collections.Generic.List<ItemDrop.ItemData> eq =
				new System.Collections.Generic.List<ItemDrop.ItemData>(8);
			foreach (ItemDrop.ItemData it in inv.GetEquippedItems())
			{
				if (it == null || !it.m_shared.m_useDurability) continue;
				eq.Add(it);
				float before;
				if (s_dur.TryGetValue(it, out before) && it.m_durability < before)
				{
					s_wearAt = UnityEngine.Time.time;
					it.m_durability = UnityEngine.Mathf.Min(it.GetMaxDurability(),
						it.m_durability + WearRefund(before, it.m_durability, refund));
				}
				s_dur[it] = it.m_durability;
			}
			// Stale entries are pruned only when the dictionary holds more items than the
			// currently equipped durable ones.
			if (s_dur.Count > eq.Count)
			{
				System.Collections.Generic.List<ItemDrop.ItemData> gone =
					new System.Collections.Generic.List<ItemDrop.ItemData>();
				foreach (ItemDrop.ItemData k in s_dur.Keys)
					if (!eq.Contains(k)) gone.Add(k);
				foreach (ItemDrop.ItemData k in gone) s_dur.Remove(k);
			}
		}

		/// <summary>
		/// Keyed by item instance, so two equal items are tracked separately.
		/// </summary>
		private static readonly System.Collections.Generic.Dictionary<ItemDrop.ItemData, float> s_dur =
			new System.Collections.Generic.Dictionary<ItemDrop.ItemData, float>();

		/// <summary>
		/// Both stamps start at −100, so the Fehu window is closed and CalmNow is free at startup.
		/// </summary>
		private static float s_wearAt = -100f;
		private static float s_hurtAt = -100f;
		/// <summary>
		/// Mannaz minimap marks, refreshed by Frame and ticked until they expire.
		/// </summary>
		private static readonly MagiaMarkSet s_marks = new MagiaMarkSet();
		/// <summary>
		/// Name hashes of the Rested and Resting status effects, used for SEMan lookups.
		/// </summary>
		private static readonly int RestedHash = StringExtensionMethods.GetStableHashCode("Rested");
		private static readonly int RestingHash = StringExtensionMethods.GetStableHashCode("Resting");

		// lekka zbroja oddaje połowę kary prędkości
		internal static float JogFix(float result, float mod)
		{
			// Only a negative equipment modifier is softened, by adding back half of it: mod −0.1
			// with result 0.9 gives 0.95. A zero or positive mod leaves the result unchanged.
			return mod >= 0f ? result : result - mod * 0.5f;
		}

		/// <summary>
		/// Swaps the factor 1 + 1.5·mod in the result for one with half the penalty: mod −0.2 gives
		/// pure 0.7 and half 0.85, so 1.0 becomes ≈1.214. It is skipped when pure is near or below
		/// zero, so it never divides by it.
		/// </summary>
		internal static float RunFix(float result, float mod)
		{
			float pure = 1f + mod * 1.5f;
			float half = 1f + mod * 1.5f * 0.5f;
			return mod < 0f && pure > NaudizBoundaryEps ? result * half / pure : result;
		}
		/// <summary>
		/// Postfix on the jog factor; light armour halves the equipment penalty for the local
		/// player.
		/// </summary>
		private static void JogPost(Player __instance, ref float __result)
		{
			if (!Local(__instance)) return;
			if (Eff(Fx.LightArmour))
				__result = JogFix(__result, ((Character)__instance).GetEquipmentMovementModifier());
		}

		/// <summary>
		/// Postfix on the run factor. Light armour applies first, then while the player is calm the
		/// Traveler bonus multiplies by 1 plus the rule value for its level, or by 1.15 without a
		/// rule.
		/// </summary>
		private static void RunPost(Player __instance, ref float __result)
		{
			if (!Local(__instance)) return;
			if (Eff(Fx.LightArmour))
				__result = RunFix(__result, ((Character)__instance).GetEquipmentMovementModifier());
			int lvl = EffLvl(Fx.Traveler);
			if (lvl > 0 && Calm(__instance))
				__result = __result * (1f + LvlVal("raidho.bizuteria.podroznik", lvl, RaidhoRun - 1f));
		}

		internal static bool CalmNow(bool targeted, float hurtAt, float now)
		{
			// Calm means not targeted and at least 5 s since the last damaging hit: hurt at 10 and
			// now at 14.9 is not calm; at 15 it is.
			return !targeted && now - hurtAt >= CalmAfterHurt;
		}

		internal static bool Calm(Player p)
		{
			return CalmNow(p.IsTargeted(), s_hurtAt, UnityEngine.Time.time);
		}

		/// <summary>
		/// Per-rune cache of blocked status hashes for BlockedOf.
		/// </summary>
		private static readonly int[][] s_blkOf = new int[32][];

		/// <summary>
		/// Postfix on UpdateTotalWeight, for the local player's inventory only. It sums every stack
		/// whose drop prefab is a material and rewrites the stored total through StoreWeight.
		/// Errors are logged, and the total keeps its original value.
		/// </summary>
		private static void WeightPost(Inventory __instance, ref float ___m_totalWeight)
		{
			try
			{
				Player me = Player.m_localPlayer;
				if (me == null || __instance != me.GetInventory()) return;
				float mats = 0f;
				foreach (ItemDrop.ItemData it in __instance.GetAllItems())
				{
					if (it == null || it.m_dropPrefab == null) continue;
					if (IsMaterial(it.m_dropPrefab.name)) mats += it.GetWeight(-1);
				}
				s_matWeight = mats;
				___m_totalWeight = StoreWeight(___m_totalWeight, mats, Eff(Fx.Store50));
			}
			catch (System.Exception e) { MagiaLog.Site("MagiaAmuletPassive.WeightPost", e); }
		}

		private static void StoreTick(Player lp)
		{
			// gdy skutek się zmienia, waga ekwipunku jest liczona od nowa
			bool now = Eff(Fx.Store50);
			// Comparing with the previous state means the reflective recompute runs only when
			// Store50 flips.
			if (now == s_storeWas) return;
			s_storeWas = now;
			// If UpdateTotalWeight cannot be found, the new state is still remembered but no
			// recompute happens here.
			if (s_updWeight == null)
				s_updWeight = HarmonyLib.AccessTools.Method(typeof(Inventory), "UpdateTotalWeight");
			Inventory inv = lp.GetInventory();
			if (inv != null && s_updWeight != null) s_updWeight.Invoke(inv, null);
		}

		internal static bool IsActive(bool equipped, bool on, int rune, float charge)
		{
			// Every condition is required: a charge of 0 makes a worn, enabled amulet inactive,
			// and rune −1 fails before Has is reached.
			return equipped && on && charge > 0f && rune >= 0 && Has((MagiaRuneId)(byte)rune);
		}

		// ---------- tik co klatkę logiki ----------
		internal static void Tick(Player lp, float dt)
		{
			// A zero or negative dt skips the whole pass. One try block wraps every step, so a
			// failing step logs and skips the rest of this tick.
			if (lp == null || dt <= 0f) return;
			try
			{
				// Berkano armour regen, 0.5 health per second scaled by dt. It goes through Heal,
				// so HealPrefix can still boost it and HealPost can share it.
				if (Eff(Fx.Regen) && ((Character)lp).GetHealth() < ((Character)lp).GetMaxHealth())
					((Character)lp).Heal(BerkanoHps * dt, false);
				float slow = FoodSlowNow();
				if (slow > 0f)
				{
					if (s_foods == null)
						s_foods = HarmonyLib.AccessTools.FieldRefAccess<Player, System.Collections.Generic.List<Player.Food>>("m_foods");
					foreach (Player.Food food in s_foods(lp))
						if (food != null)
							food.m_time += dt * slow * (Game.m_foodRate > 0f ? Game.m_foodRate : 1f);
				}
				if (Eff(Fx.RestedLong))
				{
					StatusEffect rested = lp.GetSEMan()?.GetStatusEffect(RestedHash);
					if (rested != null)
					{
						if (s_seTime == null)
							s_seTime = HarmonyLib.AccessTools.FieldRefAccess<StatusEffect, float>("m_time");
						// Rewinds the Rested timer by 0.2 s per second, never below zero, so
						// Rested lasts longer.
						s_seTime(rested) = UnityEngine.Mathf.Max(0f, s_seTime(rested) - dt * WunjoRestedSlow);
					}
				}
				// Pays out pending Gebo shares, at most once every ShareEvery seconds.
				if (s_shareAcc > 0f) FlushShare(false);
				// BubbleTick and the two Publish calls run every tick with an on/off flag, so they
				// can switch their effect off too; the gated calls that follow run only while
				// their effect is powered.
				MagiaEnchantAlgiz.BubbleTick(lp, Eff(Fx.Bubble40), UnityEngine.Time.time);
				if (Eff(Fx.FrostAura)) MagiaEnchantIsaz.AuraTick(lp, UnityEngine.Time.time);
				if (Eff(Fx.UndeadSlow)) MagiaEnchant593.UndeadTick(lp, UnityEngine.Time.time);
				MagiaEnchant593.TamePublish(lp, Eff(Fx.Tame30));
				MagiaEnchant594.FlyPublish(lp, Eff(Fx.FlyerLow));
				if (Eff(Fx.BurnShort)) BurnTick(lp, dt);
				if (Eff(Fx.Mead30)) MeadTick(lp, dt);
				// Faster resting applies only inside a player base area.
				if (Eff(Fx.HomeRest) && EffectArea.IsPointInsideArea(lp.transform.position,
					EffectArea.Type.PlayerBase, 0f) != null)
					RestTick(lp, dt);
				if (Eff(Fx.IgniteMelee)) MagiaEnchantKenaz.NearTick(lp, dt, UnityEngine.Time.time);
				// These run every tick because each must also undo or resync its work when the
				// effect goes off.
				SlipTick(lp);
				StoreTick(lp);
				WearTick(lp);
				PurgeBlocked(lp);
			}
			catch (System.Exception e) { MagiaLog.Site("MagiaAmuletPassive.Tick", e); }
		}

		internal static float RestExtra(float dt)
		{
			// Clamped so a negative dt never shortens the Resting timer.
			return UnityEngine.Mathf.Max(0f, dt);
		}

		private static void RestTick(Player lp, float dt)
		{
			StatusEffect se = lp.GetSEMan() != null ? lp.GetSEMan().GetStatusEffect(RestingHash) : null;
			if (se == null) return;
			if (s_seTime == null)
				s_seTime = HarmonyLib.AccessTools.FieldRefAccess<StatusEffect, float>("m_time");
			// Adds another dt to Resting's elapsed time, so inside a base its timer advances at
			// twice the normal rate.
			s_seTime(se) += RestExtra(dt);
		}

		internal static bool Burning(Player p)
		{
			// Detects burning by type rather than hash, so every SE_Burning instance counts.
			SEMan sm = p != null ? p.GetSEMan() : null;
			if (sm == null) return false;
			foreach (StatusEffect se in sm.GetStatusEffects())
				if (se is SE_Burning) return true;
			return false;
		}

		internal static float BurnExtra(float dt)
		{
			// Clamped so a negative dt never lengthens a burn.
			return UnityEngine.Mathf.Max(0f, dt);
		}

		private static void BurnTick(Player lp, float dt)
		{
			SEMan sm = lp.GetSEMan();
			if (sm == null) return;
			if (s_seTime == null)
				s_seTime = HarmonyLib.AccessTools.FieldRefAccess<StatusEffect, float>("m_time");
			foreach (StatusEffect se in sm.GetStatusEffects())
				if (se is SE_Burning) s_seTime(se) += BurnExtra(dt);
		}

		// ---------- Gebo: przelew do kręgów ----------
		internal static float GeboBudget(float playerEitr, float charge, float dt)
		{
			// Smallest of three limits, never negative: 2 eitr per second × dt, eitr above the 5
			// kept, and what the charge can pay for. Eitr 50, charge 0.3 and dt 0.5 give min(1,
			// 45, 3) = 1; eitr 4 gives 0.
			return UnityEngine.Mathf.Max(0f, UnityEngine.Mathf.Min(GeboPerSec * dt,
				UnityEngine.Mathf.Min(playerEitr - GeboKeepEitr, charge / GeboChargePerEitr)));
		}

		internal static float GeboChargeCost(float transferred)
		{
			// 30 eitr fed costs 3 charge; negative input costs nothing.
			return UnityEngine.Mathf.Max(0f, transferred) * GeboChargePerEitr;
		}

		/// <summary>
		/// In flow mode it only records the amulet, renews a 0.6 s lease for GeboFlowFrame and
		/// returns. Otherwise it pays eitr and charge only for what the circles actually accepted,
		/// not for the whole budget.
		/// </summary>
		internal static void GeboTransfer(Player lp, ItemDrop.ItemData it, float dt)
		{
			if (lp == null || it == null || dt <= 0f) return;
			if (MagiaGeboFlow.On)
			{
				s_geboFlowIt = it;
				s_geboFlowUntil = UnityEngine.Time.time + 0.6f;
				return;
			}
			try
			{
				float budget = GeboBudget(MagiaEnergy.Peek(lp), MagiaAmulet.ChargeOf(it), dt);
				// A budget of 0.01 or less is too small to bother feeding.
				if (budget <= 0.01f) return;
				float fed = RuneOfGebo.GeboFeed.AmuletFeed(lp.transform.position, GeboRadius, budget);
				if (fed <= 0f) return;
				MagiaEnergy.Pay(lp, fed, EnergyUse.Pour);
				MagiaAmulet.SetCharge(it, MagiaAmulet.ChargeOf(it) - GeboChargeCost(fed));
			}
			catch (System.Exception e) { MagiaLog.Site("MagiaAmuletPassive.GeboTransfer", e); }
		}

		private static void GeboFlowStop()
		{
			// Returns early when no flow is running and nothing is pending, so MagiaGeboFlow.End
			// is not called again for an already stopped flow.
			if (s_geboFlowIt == null && s_geboFlowAcc <= 0f) return;
			s_geboFlowIt = null;
			s_geboFlowAcc = 0f;
			MagiaGeboFlow.End();
		}

		/// <summary>
		/// Per-frame flow loop. It stops when flow mode is off, the lease has expired or the amulet
		/// is no longer equipped. Otherwise it asks for what the circles have room for, adds what
		/// MagiaGeboFlow grants to the pending amount, and once ready feeds it, keeping the
		/// remainder and lowering the charge by what was fed.
		/// </summary>
		internal static void GeboFlowFrame(Player lp, float dt)
		{
			ItemDrop.ItemData it = s_geboFlowIt;
			if (it == null) return;
			try
			{
				if (lp == null || dt <= 0f || !MagiaGeboFlow.On
					|| !GeboFlowRules.Alive(UnityEngine.Time.time, s_geboFlowUntil) || !it.m_equipped)
				{
					GeboFlowStop();
					return;
				}
				UnityEngine.Vector3 pos = lp.transform.position;
				float charge = MagiaAmulet.ChargeOf(it);
				float want = GeboFlowRules.Want(GeboPerSec, dt, charge, GeboChargePerEitr, s_geboFlowAcc);
				if (want > 0f)
				{
					float ask = GeboFlowRules.Ask(want, RuneOfGebo.GeboFeed.AmuletRoom(pos, GeboRadius, want));
					if (ask > 0f)
						s_geboFlowAcc = GeboFlowRules.Add(s_geboFlowAcc, MagiaGeboFlow.Grant(ask));
				}
				if (GeboFlowRules.Ready(s_geboFlowAcc))
				{
					float fed = RuneOfGebo.GeboFeed.AmuletFeedQuiet(pos, GeboRadius, s_geboFlowAcc);
					if (fed > 0f)
					{
						s_geboFlowAcc = GeboFlowRules.After(s_geboFlowAcc, fed);
						MagiaAmulet.SetCharge(it, GeboFlowRules.ChargeAfter(charge, fed, GeboChargePerEitr));
						if (fed > 0.01f && UnityEngine.Time.time >= s_geboFlowStatAt)
						{
							s_geboFlowStatAt = UnityEngine.Time.time + NaudizLow;
							try { MagiaRuneStats.AddSpec2(MagiaRuneId.Gebo, 1f); }
							catch (System.Exception e) { MagiaLog.Site("MagiaAmuletPassive.GeboFlowFrame#1", e); }
						}
					}
				}
			}
			catch (System.Exception e) { MagiaLog.Site("MagiaAmuletPassive.GeboFlowFrame", e); }
		}

		// ---------- blokowane statusy ----------
		internal static int[] BlockedOf(int rune)
		{
			// Status hashes blocked by a rune's jewellery effects, built once and cached; an
			// out-of-range rune gets a new empty array.
			if (rune < 0 || rune >= s_blkOf.Length) return new int[0];
			if (s_blkOf[rune] != null) return s_blkOf[rune];
			Fx[] fx = AmuletFx(rune);
			System.Collections.Generic.List<int> l = new System.Collections.Generic.List<int>(4);
			AddBlocked(l, f => System.Array.IndexOf(fx, f) >= 0);
			return s_blkOf[rune] = l.ToArray();
		}

		/// <summary>
		/// Wet is added only once, even when both NoWetCold and NoWet apply.
		/// </summary>
		private static void AddBlocked(System.Collections.Generic.List<int> l, System.Func<Fx, bool> has)
		{
			if (has(Fx.NoFreezing)) l.Add(SEMan.s_statusEffectFreezing);
			if (has(Fx.NoWetCold)) { l.Add(SEMan.s_statusEffectWet); l.Add(SEMan.s_statusEffectCold); }
			if (has(Fx.NoWet) && l.IndexOf(SEMan.s_statusEffectWet) < 0) l.Add(SEMan.s_statusEffectWet);
			if (has(Fx.NoTar)) l.Add(SEMan.s_statusEffectTared);
		}

		private static readonly System.Collections.Generic.List<int> s_blk =
			new System.Collections.Generic.List<int>(6);

		/// <summary>
		/// Rebuilt from the currently powered effects on every call. It reuses s_blk and s_blkArr
		/// and reallocates only when the count changes; callers get the shared array and must not
		/// keep it across calls.
		/// </summary>
		private static int[] BlockedNow()
		{
			s_blk.Clear();
			AddBlocked(s_blk, Eff);
			if (s_blkArr.Length != s_blk.Count) s_blkArr = new int[s_blk.Count];
			s_blk.CopyTo(s_blkArr);
			return s_blkArr;
		}

		private static int[] s_blkArr = new int[0];

		/// <summary>
		/// Runs a full BlockedNow rebuild for each lookup, so it reflects the current effects.
		/// </summary>
		private static bool BlockedHash(int h) { return System.Array.IndexOf(BlockedNow(), h) >= 0; }

		/// <summary>
		/// Removes statuses that became blocked after they landed, since the AddStatusEffect
		/// prefixes only stop new ones.
		/// </summary>
		private static void PurgeBlocked(Player lp)
		{
			int[] blk = BlockedNow();
			if (blk.Length == 0) return;
			SEMan sm = lp.GetSEMan();
			if (sm == null) return;
			for (int i = 0; i < blk.Length; i++)
				if (sm.HaveStatusEffect(blk[i])) sm.RemoveStatusEffect(blk[i], true);
		}

		// czy prefiksy AddStatusEffect są podpięte
		internal static bool AddHooksAttached()
		{
			// Reads Harmony's patch info to check that both AddStatusEffect overloads carry this
			// class's prefix; false if either overload or either prefix is absent.
			System.Reflection.MethodInfo a = HarmonyLib.AccessTools.Method(typeof(SEMan), "AddStatusEffect",
				new System.Type[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) });
			System.Reflection.MethodInfo b = HarmonyLib.AccessTools.Method(typeof(SEMan), "AddStatusEffect",
				new System.Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) });
			return HasPrefix(a, "AddHashPrefix") && HasPrefix(b, "AddSePrefix");
		}

		/// <summary>
		/// Matches on both declaring type and method name, so prefixes with the same name from
		/// other classes do not count.
		/// </summary>
		private static bool HasPrefix(System.Reflection.MethodBase m, string name)
		{
			if (m == null) return false;
			HarmonyLib.Patches info = HarmonyLib.Harmony.GetPatchInfo(m);
			if (info == null) return false;
			foreach (HarmonyLib.Patch pr in info.Prefixes)
				if (pr.PatchMethod.DeclaringType == typeof(MagiaAmuletPassive)
				    && pr.PatchMethod.Name == name) return true;
			return false;
		}

		private static bool AddHashPrefix(SEMan __instance, int nameHash)
		{
			// Returning false skips the original AddStatusEffect, so a blocked status never lands
			// on the local player; other owners pass through. On an error it lets the call
			// proceed.
			try { return !Local(Owner(__instance)) || !BlockedHash(nameHash); }
			catch (System.Exception e)
			{
				MagiaLog.Site("MagiaAmuletPassive.AddHashPrefix", e);
				return true;
			}
		}

		private static bool AddSePrefix(SEMan __instance, StatusEffect statusEffect)
		{
			try
			{
				// Same rule for the StatusEffect overload; a null effect passes through.
				if (statusEffect != null && Local(Owner(__instance)) && BlockedHash(statusEffect.NameHash()))
					return false;
				return true;
			}
			catch (System.Exception e)
			{
				MagiaLog.Site("MagiaAmuletPassive.AddSePrefix", e);
				return true;
			}
		}

		// ---------- Ansuz: niewidzialność ----------
		private static void StealthPost(Player __instance, ref float __result)
		{
			try
			{
				// Reads the hidden flag from the player's ZDO, so the state comes from network
				// data. When the flag is set, the stealth factor is scaled by SightMul using the
				// still state stored in the same ZDO.
				ZNetView nv = __instance != null ? MagiaAmuletWorn.NView(__instance) : null;
				if (nv != null && nv.IsValid() && nv.GetZDO() != null && nv.GetZDO().GetBool(ZHidden, false))
					__result *= MagiaRules597.SightMul(true, MagiaEnchant597.StillOf(nv.GetZDO()), AnsuzDetect);
			}
			catch (System.Exception e) { MagiaLog.Site("MagiaAmuletPassive.StealthPost", e); }
		}

		/// <summary>
		/// Hash of the Poison status, part of the Tiwaz armour need.
		/// </summary>
		private static readonly int HPoison = StringExtensionMethods.GetStableHashCode("Poison");
		/// <summary>
		/// ZDO keys under which amulet state is stored on the player's network object.
		/// </summary>
		internal const string ZHidden = "mr_amulet_ansuz";
		internal const string ZActive = "mr_amulet_aktywny";

		internal const string EihwazClimbText = "zwinność cisu: kondycja maks. +15%, skok zużywa o 30% mniej "
			+ "kondycji (10 → 7), także podciągnięcie się na haku; jedna stała wartość";
		internal const string TiwazFlyText = "przygięty lot: wrogie latające stwory w 20 m od Ciebie "
			+ "(komary, smoki, nietoperze, gjalle) latają o połowę niżej i o 30% wolniej "
			+ "(bossy nie)";
		internal const string IngwazHomeText = "domostwo: komfort +2 (odpoczynek Wypoczęty trwa dłużej) "
			+ "i samonaprawa – budowle w 10 m od Ciebie odzyskują 2% wytrzymałości co sekundę "
			+ "(ściana z drewna 400 – pełna po ok. 50 s)";
		internal const string RaidhoJumpText = "przeskok: w panelu U przycisk „Przeskok” otwiera listę Twoich "
			+ "kotwic Raidho – wybrana przenosi Cię od razu (najbliższe 30 m pominięte); potrzeba co najmniej "
			+ "50 ładunku, a przeskok zabiera cały ładunek amuletu, potem ładujesz go od nowa; nie w walce "
			+ "i nie z rudą (kotwica 2 km dalej – jeden przeskok zamiast biegu)";
		internal const string EhwazStealText = "odebrane życie: Twój cios w stwora ma 15% szansy (boss 5%), "
			+ "że odbierasz mu 15 zdrowia i przez 5 s masz je jako osłonę – pochłania obrażenia, nie leczy; "
			+ "najwyżej raz na 5 s (trafiasz wilka – traci 15 więcej, a jego następne ugryzienie za 20 zadaje Ci 5)";
		internal const string AnsuzStillText = "potwory zauważają Cię z 50% odległości, a gdy stoisz pół sekundy "
			+ "bez ruchu i bez ataku – nie widzą Cię wcale (ten, który już Cię ściga, traci Cię z oczu); "
			+ "ciche kroki zbroi Ansuz działają obok";
		internal const string IsazShacklesText = "lodowe okowy: wrogowie w wodzie w 8 m od Ciebie (nie bossy) "
			+ "nie mogą się ruszyć, dopóki są w wodzie; stwory nieprzystosowane do zimna (spoza Gór, bez "
			+ "odporności na mróz) dostają od Ciebie o 25% więcej obrażeń od mrozu (strzała mrozu za 40 – 50)";
		internal const string AlgizBatsText = "nietoperze: gdy stwór Cię uderzy, 20% szansy (najwyżej raz na 60 s), "
			+ "że przylecą 3 nietoperze Algiz i przez 20 s odciągną wrogów w 8 m od miejsca, gdzie stoisz; liczą "
			+ "się w limit przywołań Algiz (przy pełnym limicie przylatuje mniej albo żaden)";
		internal const string HagalazSummonText = "długie wezwanie: przywołańce Hagalaz (szkielety, draugry, "
			+ "upiory, duchy) przywołane z tym amuletem trwają o 20% dłużej (szkielet na 60 s zostaje 72 s)";
		internal const string WunjoTameText = "; oswajanie: zwierzęta w pobliżu oswajają się o 30% szybciej "
			+ "(oswajanie na 30 min trwa ok. 21 min; kilka amuletów Wunjo się nie sumuje)";
		internal const string EhwazCalmText = ". Spokój dziczy: dziki i niedźwiedzie nie atakują Cię, dopóki "
			+ "Ty albo Twój oswojony lub przywołany stwór nie zaatakuje któregoś z nich (to jedno zwierzę "
			+ "zachowuje się dalej normalnie); Niedźwiedź ludożerca poluje zawsze";
		internal const string IsazMineText = ". Lodowy kilof: kilofem machasz o 20% szybciej, kilof zadaje skałom "
			+ "i rudom o 30% więcej (cios za 20 – 26), a na złożach miedzi i srebra oraz kupkach szlamu z żelazem "
			+ "kawałki w 1,5 m od uderzenia dostają po połowie ciosu (najwyżej 4 naraz)";

		internal static MagiaEnchantFxRules.Def RingDef;


		// ---------- prędkość ----------
		internal static float SpeedMul(int rune, bool swimming, bool encumbered)
		{
			// Jewellery-table check: 1.25 when swimming with Swim25, otherwise 1.
			return AmHas(rune, Fx.Swim25) && swimming ? 1.25f : 1f;
		}

		/// <summary>
		/// Postfix that multiplies status speed for the local player by SpeedMulFx.
		/// </summary>
		private static void SpeedPost(SEMan __instance, ref float speed)
		{
			Character c = Owner(__instance);
			if (!Local(c)) return;
			speed *= SpeedMulFx(c.IsSwimming(), c.IsEncumbered());
		}
		private static float SpeedMulFx(bool swimming, bool encumbered)
		{
			// 1.15 while swimming with the swimmer armour enchant above level zero; TurnPrefix
			// divides by the same value.
			return swimming && SwimOn() ? 1.15f : 1f;
		}

		internal static bool SwimOn()
		{
			return MagiaEnchantLevels.Lvl("eihwaz.zbroja.plywak") > 0;
		}

		// zwroty nie przejmują mnożnika prędkości
		internal static float TurnUndo(float turn, float mul)
		{
			// Dividing by the speed multiplier keeps turning unchanged: 1.15 × turn / 1.15.
			// Near-zero multipliers are skipped.
			return mul > NaudizBoundaryEps ? turn / mul : turn;
		}
		/// <summary>
		/// Prefix on UpdateRotation that undoes the SpeedPost multiplier on the turn speed passed
		/// in.
		/// </summary>
		private static void TurnPrefix(Character __instance, ref float turnSpeed)
		{
			if (!Local(__instance)) return;
			turnSpeed = TurnUndo(turnSpeed, SpeedMulFx(__instance.IsSwimming(), __instance.IsEncumbered()));
		}

		// Naudiz: przy zdrowiu poniżej 30% kondycja odnawia się o połowę szybciej
		internal static float StaminaRegenMul(bool wunjo, bool naudiz, float hp, float max)
		{
			// Example: 25 of 100 health gives 0.25 < 0.2999, so regen is multiplied by 1.5; at 30
			// health it stays 1. A max of zero or less also gives 1.
			return naudiz && max > 0f && hp / max < NaudizAmuletLow - NaudizBoundaryEps ? NaudizLowStamina : 1f;
		}

		private static void StaminaPost(SEMan __instance, ref float staminaMultiplier)
		{
			Character c = Owner(__instance);
			if (!Local(c)) return;
			// Multiplies into whatever the other stamina modifiers already set.
			staminaMultiplier *= StaminaRegenMul(Eff(Fx.Stamina15), Eff(Fx.LowStam50),
				c.GetHealth(), c.GetMaxHealth());
		}

		/// <summary>
		/// Traveler, while calm: drain is cut by the rule's second value for the level, or
		/// multiplied by 0.75 when no rule exists.
		/// </summary>
		private static void RunStamPost(SEMan __instance, ref float drain)
		{
			Player p = Owner(__instance) as Player;
			if (!Local(p)) return;
			int lvl = EffLvl(Fx.Traveler);
			if (lvl > 0 && Calm(p))
			{
				MagiaEnchantFxRules.Def def = MagiaEnchantFxRules.Find("raidho.bizuteria.podroznik");
				drain *= def != null ? 1f - def.Val2(lvl) : RaidhoRunStam;
			}
		}

		// 25% więcej z każdego źródła leczenia (jedzenie, miód, Gebo, regen).
		internal static float HealMul(float hp, bool on)
		{
			// Only positive heals are boosted: 75 becomes 93.75.
			return on && hp > 0f ? hp * BerkanoHealMul : hp;
		}

		/// <summary>
		/// Saves pre-heal health in __state for HealPost, then boosts the local player's heal by
		/// 25%, except for shared Gebo heals.
		/// </summary>
		private static void HealPrefix(Character __instance, ref float hp, out float __state)
		{
			__state = __instance != null ? __instance.GetHealth() : 0f;
			if (!s_sharing && Local(__instance) && Eff(Fx.Heal25)) hp = HealMul(hp, true);
		}

		/// <summary>
		/// Adds Uruz armour health, computed by MagiaRules603 from at least one part, and scales
		/// max stamina by 1.15 when Stamina15 is powered.
		/// </summary>
		private static void FoodPost(Player __instance, ref float hp, ref float stamina)
		{
			if (!Local(__instance)) return;
			int hpLvl = EffLvl(Fx.Hp25);
			hp = hpLvl > 0 ? hp + MagiaRules603.UruzHp(UnityEngine.Mathf.Max(1, MagiaEnchantLevels.UruzParts)) : hp;
			stamina = MaxStamina(stamina, Eff(Fx.Stamina15));
		}

		internal static float UruzMaxHp(float hp, bool on) { return on ? hp + UruzHp : hp; }

		/// <summary>
		/// 100 stamina becomes 115 when on.
		/// </summary>
		internal static float MaxStamina(float total, bool on) { return on ? total * WunjoStamina : total; }

		/// <summary>
		/// Skips when either jewellery slot already holds the Eihwaz burden enchant, so its bonus
		/// is not added twice. Otherwise it adds the jewellery rule's carry for the effect level,
		/// at least 1.
		/// </summary>
		private static void CarryPost(SEMan __instance, ref float limit)
		{
			if (!Local(Owner(__instance)) || !Eff(Fx.Carry50)) return;
			if (MagiaEnchantLevels.JewelFx1 == "eihwaz.bizuteria.brzemie_cisu"
			    || MagiaEnchantLevels.JewelFx2 == "eihwaz.bizuteria.brzemie_cisu") return;
			limit += MagiaJewelryRules.EihwazCarry(System.Math.Max(1, EffLvl(Fx.Carry50)));
		}

		/// <summary>
		/// Amulet and armour do not stack: either one, or both, halves the noise.
		/// </summary>
		internal static float NoiseMul(bool amulet, bool armour) { return amulet || armour ? QuietMul : 1f; }

		private static void NoisePost(SEMan __instance, ref float noise)
		{
			Character c = Owner(__instance);
			if (!Local(c)) return;
			noise *= NoiseMul(Eff(Fx.Noise50), Eff(Fx.Quiet50));
		}

		private static void SneakPost(SEMan __instance, ref float staminaUse)
		{
			// skradanie bez zużycia kondycji
			if (Local(Owner(__instance)) && Eff(Fx.Quiet50)) staminaUse = 0f;
		}

		/// <summary>
		/// Prefix on RPC_Damage for the local player. Damaging non-fall hits stamp s_hurtAt for
		/// Calm and notify other systems, and then one incoming multiplier is built from the Uruz
		/// level, ranged, base, arrow, desperate and humanoid factors.
		/// </summary>
		private static void DamagePrefix(Character __instance, HitData hit)
		{
			try
			{
				if (!Local(__instance) || hit == null) return;
				MagiaEnchantEffects.PrepareIncoming((Player)(object)__instance, hit);
				// Fall damage skips every scaling step here; FallPost handles falls instead.
				bool fall = hit.m_hitType == HitData.HitType.Fall;
				if (!fall && hit.GetTotalDamage() > 0f)
				{
					MagiaEnchantWeapons.Hurt(__instance, hit.GetAttacker());
					s_hurtAt = UnityEngine.Time.time;
					MagiaEnchantTiwazHaste.Hurt();
					MagiaEnchant596.Hurt((Player)(object)__instance, hit);
				}
				bool home = Eff(Fx.HomeRes)
					&& EffectArea.IsPointInsideArea(__instance.transform.position,
						EffectArea.Type.PlayerBase, 0f) != null;
				int uLvl = EffLvl(Fx.Taken80);
				// A level above 0 turns the rule value into a multiplier: value 0.2 gives 0.8,
				// then IncomingMulLvl applies the base floor of 0.7. Falls get 1.
				float inMul = fall ? 1f : IncomingMulLvl(
					uLvl > 0 ? 1f - LvlVal("uruz.bizuteria.skora_tura", uLvl, 1f - UruzMul) : 1f,
					Eff(Fx.RangedRes) && hit.m_ranged, home);
				// Ranged hits also take ArrowExtra, for example × 0.7 with only Othala arrow
				// resistance.
				if (!fall && hit.m_ranged)
					inMul *= ArrowExtra(Eff(Fx.RangedRes), Eff(Fx.ArrowRes30));
				if (!fall) inMul *= DesperateMul(Eff(Fx.Desperate20), __instance.GetHealth(),
					__instance.GetMaxHealth());
				if (!fall && Eff(Fx.HumanRes25)) inMul *= HumanMul(hit.GetAttacker());
				// On a 15% roll the hit is zeroed and the method returns early, so no reflection
				// is armed for it.
				if (!fall && Eff(Fx.Dodge15) && MagiaEnchantEffects.Roll(PerthoDodge))
				{
					// unik: cios traci obrażenia, status, odrzut i ogłuszenie
					hit.m_damage = default(HitData.DamageTypes);
					hit.m_statusEffectHash = 0;
					hit.m_pushForce = 0f;
					hit.m_staggerMultiplier = 0f;
					return;
				}
				// Applied only when it reduces damage.
				if (inMul < 1f) hit.ApplyModifier(inMul);
				// Brave cuts push and stagger by 30% after damage scaling.
				if (!fall && Eff(Fx.Brave30)) Brave(hit);
				// Reflection is armed only for non-fall melee hits while a reflect, thorns, hail
				// or ignite effect is powered, and never while TakenPrefix is dealing a reflected
				// hit.
				s_reflectHit = (Eff(Fx.Reflect15) || Eff(Fx.Thorns30) || Eff(Fx.Hail15) || Eff(Fx.IgniteMelee))
					&& !fall && !hit.m_ranged && !s_reflecting ? hit : null;
			}
			catch (System.Exception e) { MagiaLog.Site("MagiaAmuletPassive.DamagePrefix", e); }
		}

		private static bool StaggerPrefix(Character __instance)
		{
			// Cancels the stagger for the local player while NoStagger is powered and counts it;
			// on an error the stagger proceeds.
			try { if (Local(__instance) && Eff(Fx.NoStagger)) { StaggersBlocked++; return false; } }
			catch (System.Exception e) { MagiaLog.Site("MagiaAmuletPassive.StaggerPrefix", e); }
			return true;
		}

		internal static void ThornsBleed(Character me, Character att)
		{
			try
			{
				// Players, tamed, dead, null and self attackers are never bled.
				if (att == null || att == me || att is Player || att.IsDead() || att.IsTamed())
					return;
				SEMan sm = att.GetSEMan();
				if (sm == null) return;
				int h = RuneOfThurisaz.SE_ThurisazBleed.Hash;
				RuneOfThurisaz.SE_ThurisazBleed se =
					sm.GetStatusEffect(h) as RuneOfThurisaz.SE_ThurisazBleed;
				if (se == null)
				{
					// The bleed is added only when absent; an existing one has its timer reset and
					// is configured again with boss-scaled damage for 5 s, so repeat hits refresh
					// rather than stack.
					sm.AddStatusEffect(h, false, 0, 0f);
					se = sm.GetStatusEffect(h) as RuneOfThurisaz.SE_ThurisazBleed;
				}
				if (se == null) return;
				se.ResetTime();
				se.Configure(MagiaRules592.ThornsDps(att.IsBoss()), 5f, me);
				ThornsBleeds++;
			}
			catch (System.Exception e) { MagiaLog.Site("MagiaAmuletPassive.ThornsBleed", e); }
		}

		// na kopii — pierwotny hit celu nie dostaje zmiany
		internal static float DealtAfter(HitData hit, HitData.DamageModifiers mods)
		{
			// A null hit gives 0, and the result is never negative.
			if (hit == null) return 0f;
			HitData z = hit.Clone();
			HitData.DamageModifier modifier;
			z.ApplyResistance(mods, out modifier);
			return UnityEngine.Mathf.Max(0f, z.GetTotalDamage());
		}

		internal static float Steal(float dealt)
		{
			// 10% of dealt damage, capped at 8: 50 gives 5 and 120 gives 8.
			return UnityEngine.Mathf.Min(NaudizMax, UnityEngine.Mathf.Max(0f, dealt) * NaudizSteal);
		}

		private static void ModsPost(SEMan __instance, ref HitData.DamageModifiers mods)
		{
			// Postfix on the local player's damage modifiers, applied before the hit's resistance
			// is computed.
			if (!Local(Owner(__instance))) return;
			if (Eff(Fx.FrostRes)) mods.m_frost = Resist(mods.m_frost);
			if (Eff(Fx.PoisonRes)) mods.m_poison = Resist(mods.m_poison);
		}

		internal static HitData.DamageModifier Resist(HitData.DamageModifier m)
		{
			// Normal and any weaker value, plus SlightlyResistant, become Resistant; any other
			// value is kept.
			switch (m)
			{
				case HitData.DamageModifier.Normal:
				case HitData.DamageModifier.Weak:
				case HitData.DamageModifier.VeryWeak:
				case HitData.DamageModifier.SlightlyWeak:
				case HitData.DamageModifier.SlightlyResistant:
					return HitData.DamageModifier.Resistant;
				default:
					return m;
			}
		}

		/// <summary>
		/// The drop is measured from the highest air altitude to the current height. FallPay
		/// decides the fraction removed, using the level's rule value or 0.5.
		/// </summary>
		private static void FallPost(SEMan __instance, ref float damage)
		{
			Character c = Owner(__instance);
			if (!Local(c)) return;
			int lvl = EffLvl(Fx.FallHalf);
			if (lvl <= 0 || damage <= 0f) return;
			if (s_airAlt == null)
				s_airAlt = HarmonyLib.AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
			float drop = s_airAlt(c) - c.transform.position.y;
			damage = damage * (1f - MagiaEnchant593.FallPay(c as Player, drop,
				LvlVal("raidho.zbroja.miekkie_ladowanie", lvl, FallMul)));
		}

		internal static float ReflectTotal(float taken, bool amulet, bool thorns)
		{
			// The four-argument form treats the attacker as non-boss.
			return ReflectTotal(taken, amulet, thorns, false);
		}

		internal static float ReflectTotal(float taken, bool amulet, bool thorns, bool boss)
		{
			// Sums the Thurisaz amulet share and the boss-scaled thorns share; damage taken of 0
			// or less reflects nothing.
			return taken <= 0f ? 0f
				: (amulet ? ReflectFrom(taken) : 0f) + (thorns
					? taken * MagiaEnchantEffects.BossScale(boss, ThornsReflect) : 0f);
		}

		internal static float ReflectFrom(float taken)
		{
			// Hits of 0.6666666 or less reflect nothing; a 40 hit reflects 6.
			return taken > 0.6666666f ? taken * ThurisazReflect : 0f;
		}

		/// <summary>
		/// Prefix on ApplyDamage that acts only on the exact hit DamagePrefix armed, clearing it at
		/// once so it fires once. Thorns is passed as false, so only the amulet share comes back as
		/// damage, while thorns armour bleeds instead.
		/// </summary>
		private static void TakenPrefix(Character __instance, HitData hit)
		{
			try
			{
				if (hit == null || hit != s_reflectHit || !Local(__instance)) return;
				s_reflectHit = null;
				Character att = hit.GetAttacker();
				float dmg = ReflectTotal(hit.GetTotalDamage(),
					Eff(Fx.Reflect15), false,
					att != null && att.IsBoss());
				if (Eff(Fx.Thorns30) && hit.GetTotalDamage() > 0f) ThornsBleed(__instance, att);
				// Hail returns 10% of the hit as frost on a 15% roll, and only when reactions are
				// off: a 50 hit sends back 5 frost.
				float froze = !MagiaEnchantReactions.On && Eff(Fx.Hail15) && MagiaEnchantEffects.Roll(HailChance)
					? HailFrost(hit.GetTotalDamage()) : 0f;
				// Kenaz — amulet podpala atakującego
				if (Eff(Fx.IgniteMelee) && att != null && att != __instance && !att.IsDead())
					MagiaEnchantKenaz.IgniteAttacker(__instance, att, UnityEngine.Time.time);
				// No return hit is made for a missing, self or dead attacker, or when nothing
				// would be dealt.
				if (att == null || att == __instance || att.IsDead() || dmg + froze <= 0f) return;
				HitData zwrot = new HitData();
				zwrot.m_point = att.GetCenterPoint();
				zwrot.m_dir = (att.transform.position - __instance.transform.position).normalized;
				zwrot.m_damage.m_damage = dmg;
				zwrot.m_damage.m_frost = froze;
				zwrot.SetAttacker(__instance);
				// The flag stays set for the duration of att.Damage and is cleared in finally,
				// even if the call throws.
				s_reflecting = true;
				try { att.Damage(zwrot); }
				finally { s_reflecting = false; }
			}
			catch (System.Exception e) { MagiaLog.Site("MagiaAmuletPassive.TakenPrefix", e); }
		}

		// ---------- łatki ----------
		internal static void Apply(HarmonyLib.Harmony h)
		{
			// Incoming hits go through RPC_Damage and outgoing ones through Character.Damage via
			// OutPrefix. Each Patch call tolerates a missing target and logs instead of throwing.
			Patch(h, HarmonyLib.AccessTools.Method(typeof(Character), "RPC_Damage"), "DamagePrefix", true);
			Patch(h, HarmonyLib.AccessTools.Method(typeof(Character), "Damage"), "OutPrefix", true);
			Patch(h, HarmonyLib.AccessTools.Method(typeof(SEMan), "ApplyDamageMods"), "ModsPost", false);
			Patch(h, HarmonyLib.AccessTools.Method(typeof(SEMan), "ModifyFallDamage"), "FallPost", false);
			Patch(h, HarmonyLib.AccessTools.Method(typeof(SEMan), "ApplyStatusEffectSpeedMods"), "SpeedPost", false);
			Patch(h, HarmonyLib.AccessTools.Method(typeof(Character), "UpdateRotation"), "TurnPrefix", true);
			Patch(h, HarmonyLib.AccessTools.Method(typeof(Character), "ApplyDamage"), "TakenPrefix", true);
			MagiaAmuletEihwazClimb.Apply(h);
			Patch(h, HarmonyLib.AccessTools.Method(typeof(SEMan), "ModifyStaminaRegen"), "StaminaPost", false);
			Patch(h, HarmonyLib.AccessTools.Method(typeof(SEMan), "ModifyMaxCarryWeight"), "CarryPost", false);
			Patch(h, HarmonyLib.AccessTools.Method(typeof(SEMan), "ModifyRunStaminaDrain"), "RunStamPost", false);
			Patch(h, HarmonyLib.AccessTools.Method(typeof(Player), "GetTotalFoodValue"), "FoodPost", false);
			Patch(h, HarmonyLib.AccessTools.Method(typeof(SEMan), "ModifyNoise"), "NoisePost", false);
			Patch(h, HarmonyLib.AccessTools.Method(typeof(SEMan), "ModifySneakStaminaUsage"), "SneakPost", false);
			// Heal gets both a prefix and a postfix, which share __state for the pre-heal health.
			Patch(h, HarmonyLib.AccessTools.Method(typeof(Character), "Heal"), "HealPrefix", true);
			Patch(h, HarmonyLib.AccessTools.Method(typeof(Character), "Heal"), "HealPost", false);
			// These exact overload signatures must match the ones AddHooksAttached inspects.
			Patch(h, HarmonyLib.AccessTools.Method(typeof(SEMan), "AddStatusEffect",
				new System.Type[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) }), "AddHashPrefix", true);
			Patch(h, HarmonyLib.AccessTools.Method(typeof(SEMan), "AddStatusEffect",
				new System.Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) }), "AddSePrefix", true);
			Patch(h, HarmonyLib.AccessTools.Method(typeof(Player), "GetStealthFactor"), "StealthPost", false);
			Patch(h, HarmonyLib.AccessTools.Method(typeof(Inventory), "UpdateTotalWeight"), "WeightPost", false);
			Patch(h, HarmonyLib.AccessTools.Method(typeof(Player), "GetJogSpeedFactor"), "JogPost", false);
			Patch(h, HarmonyLib.AccessTools.Method(typeof(EnvMan), "SetEnv"), "FogPost", false);
			Patch(h, HarmonyLib.AccessTools.Method(typeof(Player), "GetRunSpeedFactor"), "RunPost", false);
			MagiaEnchant595.Apply(h);
			MagiaEnchant594.Apply(h);
			MagiaAmuletTravel.Apply(h);
			MagiaAmuletTrade.Apply(h);
			MagiaAmuletIsazMine.Apply(h);
			MagiaEnchantTiwazHaste.Apply(h);
			MagiaEnchant593.Apply(h);
			Patch(h, HarmonyLib.AccessTools.Method(typeof(Character), "Stagger",
				new System.Type[] { typeof(UnityEngine.Vector3) }), "StaggerPrefix", true);
			// GatherPrefix is attached to the Damage(HitData) method of each resource type.
			foreach (System.Type t in new System.Type[] { typeof(TreeBase), typeof(TreeLog), typeof(MineRock),
				typeof(MineRock5), typeof(Destructible) })
				Patch(h, HarmonyLib.AccessTools.Method(t, "Damage", new System.Type[] { typeof(HitData) }), "GatherPrefix", true);
		}

		/// <summary>
		/// A missing target logs a warning and is skipped, and patch errors are logged, so one
		/// failed patch does not stop the others.
		/// </summary>
		private static void Patch(HarmonyLib.Harmony h, System.Reflection.MethodInfo m, string fix, bool prefix)
		{
			try
			{
				if (m == null)
				{
					MagiaRunicznaPlugin.Log?.LogWarning("Amulet (0.36.237): brak metody dla " + fix);
					return;
				}
				HarmonyLib.HarmonyMethod hm = new HarmonyLib.HarmonyMethod(typeof(MagiaAmuletPassive), fix);
				if (prefix) h.Patch(m, hm);
				else h.Patch(m, null, hm);
			}
			catch (System.Exception e) { MagiaLog.Site("MagiaAmuletPassive.Patch " + fix, e); }
		}

		private static Character Owner(SEMan s)
		{
			// A null SEMan gives null, which Local then rejects.
			if (s == null) return null;
			if (s_semChar == null)
				s_semChar = HarmonyLib.AccessTools.FieldRefAccess<SEMan, Character>("m_character");
			return s_semChar(s);
		}

		/// <summary>
		/// −1 means the slip values are untouched; otherwise the fields hold the originals to
		/// restore.
		/// </summary>
		private static float s_slipBase = -1f, s_slipRunBase = -1f;

		internal static bool Blocks(int rune, int hash)
		{
			// True if the rune's jewellery effects block the status hash.
			return System.Array.IndexOf(BlockedOf(rune), hash) >= 0;
		}

		internal static float IncomingMul(int rune, bool ranged, bool inBase)
		{
			// Jewellery-only variant of the incoming multiplier for a single rune, without levels.
			return IncomingMulFx(AmHas(rune, Fx.Taken80), AmHas(rune, Fx.RangedRes) && ranged,
				AmHas(rune, Fx.HomeRes) && inBase);
		}

		private static bool AmHas(int rune, Fx f) { return System.Array.IndexOf(AmuletFx(rune), f) >= 0; }

		/// <summary>
		/// Uruz alone gives 0.8 and the Othala base alone 0.85; both give 0.68, raised to 0.7; a
		/// ranged hit with resistance then gives × 0.8 = 0.56.
		/// </summary>
		internal static float IncomingMulFx(bool taken80, bool rangedRes, bool home)
		{
			float gate = (taken80 ? UruzMul : 1f) * (home ? OthalaMul : 1f);
			if (taken80 && home) gate = UnityEngine.Mathf.Max(gate, UruzOthalaFloor);
			return gate * (rangedRes ? AlgizMul : 1f);
		}

		// przekazany mnożnik zastępuje sztywny Uruz
		internal static float IncomingMulLvl(float uruzMul, bool rangedRes, bool home)
		{
			// Any multiplier below 1 counts as Uruz for the floor: 0.75 × 0.85 = 0.6375 rises to
			// 0.7.
			bool affected = uruzMul < 1f;
			float gate = uruzMul * (home ? OthalaMul : 1f);
			if (affected && home) gate = UnityEngine.Mathf.Max(gate, UruzOthalaFloor);
			return gate * (rangedRes ? AlgizMul : 1f);
		}

		internal static float ArrowExtra(bool algiz, bool othala)
		{
			// Othala with Algiz gives 0.875, Othala alone 0.7, and without Othala 1.
			return !othala ? 1f : (algiz ? 0.875f : UruzOthalaFloor);
		}

		internal static bool SlipOwnerChanged(object tracked, object current)
		{
			// Compares references, so a replaced player object counts as a change even if it looks
			// the same.
			return !System.Object.ReferenceEquals(tracked, current);
		}

		/// <summary>
		/// Triples the local player's slippery-control values while IceGrip is powered and restores
		/// the saved originals when it goes off or the player changes. The −1 sentinel makes sure
		/// the originals are saved once, so repeated ticks never compound the ×3.
		/// </summary>
		private static void SlipTick(Player lp)
		{
			// zmiana gracza: poprzedniemu przywracamy bazowy poślizg
			if (SlipOwnerChanged(s_slipPlayer, lp))
			{
				if (s_slipPlayer != null && s_slipBase >= 0f)
				{
					s_slipPlayer.m_slipperyControl = s_slipBase;
					s_slipPlayer.m_slipperyControlRun = s_slipRunBase;
				}
				s_slipBase = s_slipRunBase = -1f;
				s_slipPlayer = lp;
			}
			bool on = Eff(Fx.IceGrip);
			if (on && s_slipBase < 0f)
			{
				s_slipBase = lp.m_slipperyControl;
				s_slipRunBase = lp.m_slipperyControlRun;
				// ×3 z bazy
				lp.m_slipperyControl = s_slipBase * 3f;
				lp.m_slipperyControlRun = s_slipRunBase * 3f;
			}
			else if (!on && s_slipBase >= 0f)
			{
				lp.m_slipperyControl = s_slipBase;
				lp.m_slipperyControlRun = s_slipRunBase;
				s_slipBase = -1f;
			}
		}

		/// <summary>
		/// Per-frame work: the home watch, the Gebo flow while a lease exists, and every 2 s while
		/// Mannaz is on, a scan that marks markable characters within 60 m for 2.5 s. An existing
		/// mark is refreshed rather than added again.
		/// </summary>
		internal static void Frame(Player lp)
		{
			try
			{
				MagiaHomeWatch.Tick(lp);
				if (s_geboFlowIt != null) GeboFlowFrame(lp, UnityEngine.Time.deltaTime);
				if (lp != null && On(MagiaRuneId.Mannaz) && UnityEngine.Time.time >= s_markAt)
				{
					s_markAt = UnityEngine.Time.time + MannazRefresh;
					foreach (Character c in Character.GetAllCharacters())
					{
						if (!RuneOfMannaz.MannazMark.IsMarkable(c)) continue;
						if ((c.transform.position - lp.transform.position).sqrMagnitude > MannazRadius * MannazRadius)
							continue;
						if (!s_marks.Refresh(c, 2.5f)) s_marks.Add(c, 2.5f, MagiaMarkSet.KindFor(c, 4));
					}
					// The whole set is extended after each scan.
					s_marks.Extend(2.5f);
				}
				// Marks keep ticking after Mannaz goes off, so they can expire on their own.
				if (s_marks.Count > 0 || s_marks.IsActive) s_marks.Tick();
			}
			catch (System.Exception e) { MagiaLog.Site("MagiaAmuletPassive.Frame", e); }
		}

		// ===== efekty bojowe =====

		// ogłuszony cel dostaje więcej (boss mniej)
		internal static float BreachMul(bool on, bool staggering, bool boss)
		{
			// A staggered non-boss target takes 1 + 0.5 = 1.5; for a boss, BossScale decides the
			// share. Without stagger the result is 1.
			return on && staggering ? 1f + MagiaEnchantEffects.BossScale(boss, DagazBreach) : 1f;
		}

		/// <summary>
		/// Name prefixes that IsHumanoid matches, case-insensitively.
		/// </summary>
		private static readonly System.Collections.Generic.HashSet<string> s_humanoid =
			new System.Collections.Generic.HashSet<string>
			{
				"Goblin", "Skeleton", "Draugr", "Dverger", "Bandit", "Human", "Charred"
			};

		/// <summary>
		/// Acts only on the local player's own PlayerHit against a non-player target, and only
		/// while Breach50 is powered. A multiplier of 1.0001 or less, or a hit with no damage, is
		/// left alone.
		/// </summary>
		private static void OutPrefix(Character __instance, HitData hit)
		{
			try
			{
				Player me = Player.m_localPlayer;
				if (me == null || hit == null || __instance == null
					|| __instance is Player || hit.m_hitType != HitData.HitType.PlayerHit
					|| hit.GetAttacker() != me || !Eff(Fx.Breach50)) return;
				float m = BreachMul(true, __instance.IsStaggering(), __instance.IsBoss());
				if (m <= 1.0001f || hit.GetTotalDamage() <= 0f) return;
				hit.m_damage.Modify(m);
				if (DamageText.instance != null)
					DamageText.instance.ShowText(DamageText.TextType.Bonus,
						hit.m_point + UnityEngine.Vector3.up * 0.5f, "Przełom", true);
			}
			catch (System.Exception e) { MagiaLog.Site("MagiaAmuletPassive.OutPrefix", e); }
		}
		internal static bool IsHumanoid(string prefab)
		{
			// An empty or null prefab is not humanoid. The prefix match means a name like
			// "Skeleton_Poison" counts.
			if (string.IsNullOrEmpty(prefab)) return false;
			if (MagiaNorthRules.IsWarrior(prefab)) return true;
			foreach (string root in s_humanoid)
				if (prefab.StartsWith(root, System.StringComparison.OrdinalIgnoreCase)) return true;
			return false;
		}

		private static float HumanMul(Character att)
		{
			// Players and null attackers are never reduced; only humanoid prefabs take 0.75.
			if (att == null || att is Player) return 1f;
			return IsHumanoid(Utils.GetPrefabName(att.gameObject)) ? MannazHumanMul : 1f;
		}

		/// <summary>
		/// Negative damage gives no frost.
		/// </summary>
		internal static float HailFrost(float taken) { return UnityEngine.Mathf.Max(0f, taken) * HailShare; }

		// odporność: odrzut i ogłuszenie ×0,7
		internal static void Brave(HitData hit)
		{
			// Example: a push of 60 drops to 42, and the stagger multiplier is scaled the same
			// way.
			if (hit == null) return;
			hit.m_pushForce *= TiwazBrave;
			hit.m_staggerMultiplier *= TiwazBrave;
		}

		// Ingwaz: zaklęta broń-narzędzie ścina i kopie o 25% mocniej
		private static void GatherPrefix(HitData hit)
		{
			// Acts only on the local player's chop or pickaxe hits, and only when the lit Ingwaz
			// weapon carries the tools enchant; the change runs inside MagiaEnchant.TryEffect.
			if (hit == null || hit.GetAttacker() != Player.m_localPlayer
				|| (hit.m_damage.m_chop <= 0f && hit.m_damage.m_pickaxe <= 0f)) return;
			ItemDrop.ItemData weapon = MagiaEnchantLoot.LitWeapon(MagiaRuneId.Ingwaz);
			if (weapon == null || MagiaEnchantLevels.FxIdOf(weapon) != "ingwaz.bron.narzedzia") return;
			MagiaEnchant.TryEffect(weapon, () =>
			{
				hit.m_damage.m_chop *= IngwazMul;
				hit.m_damage.m_pickaxe *= IngwazMul;
				return true;
			});
		}
	}
}
