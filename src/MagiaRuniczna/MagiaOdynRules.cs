/*
 * Implements the rule layer of a quest network tied to pentagrams. It covers linking a pentagram
 * by drawing from a flow, building two seeded offers from the tier and the unlocked biome mask,
 * and moving one shared OdynState through start, group join, progress, failure and claim.
 * OdynState runs through Phase 0 (idle or cooling down), 1 (running) and 2 (finished, waiting for
 * a claim). Start increments Seq, and every call that takes a seq rejects one that differs. Encode
 * and Decode carry the state as one underscore-separated string. The text helpers turn that state
 * into HUD, pin and GUI lines, reading the static tables at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Every member is static and reads only its arguments plus the tables below, with ClaimSeconds
    /// the one mutable shared value. Times are whole seconds unless a parameter name ends in Ms, so
    /// the self-tests can drive the rules with plain numbers like 1000 and 1900.
    /// </summary>
    internal static class MagiaOdynRules
    {
        /// <summary>
        /// Screen chosen by View for a pentagram. Numbering starts at 1, so a default (0) value
        /// matches none of these, and ViewTitle and LockText fall to their default branches for it.
        /// </summary>
        public enum OdynView
        {
            Silent = 1,
            NotLinked,
            Elsewhere,
            Rest,
            Choose,
            Quest,
            Done,
            /// <summary>
            /// Chosen when the offer count passed to View is zero, for example when no biome has
            /// yet reached StaySeconds in AllowedMask, so nothing is eligible.
            /// </summary>
            NoBiome
        }

        // === key-value store (GlobalKeys) ===
        public const string GlobalKey = "magiaodyn";
        /// <summary>
        /// Tier counts this key like any other entry of BossKeys but also requires it: without it
        /// the tier is forced to 0, whatever later boss keys are set.
        /// </summary>
        public const string EikthyrKey = "defeated_eikthyr";

        // === timing ===
        public const float LinkCost = 150f;          // Y to link a pentagram to the network
        public const int LinkLifeSeconds = 1200;     // service life of a linked pentagram
        /// <summary>
        /// Added to the current time by Fail and Claim. CanStart, LinkState and View keep the
        /// network resting until now reaches the resulting Cooldown.
        /// </summary>
        public const int CooldownSeconds = 1200;     // rest before new offers
        /// <summary>
        /// AddStay stops adding once a biome reaches this value, and AllowedMask unlocks a biome
        /// only at or above it. Raising it would relock biomes whose stored seconds fall below the
        /// new value.
        /// </summary>
        public const int StaySeconds = 300;           // 5 min in a biome unlocks its offers
        public const float StoneRadius = 2.5f;       // player must be within this of the Y stone
        /// <summary>
        /// Also the fallback diameter in VortexDiameter and PortalScale, and the largest scale
        /// PortalScale returns.
        /// </summary>
        public const float VortexRadius = 1.5f;      // pentagram offering intake radius
        /// <summary>
        /// TouchHit compares squared XZ distance with this value squared (64 m²), so height never
        /// matters.
        /// </summary>
        public const float TouchRadius = 8f;         // touch quest radius
        /// <summary>
        /// Participant admits anyone who contributed regardless of distance; this radius only
        /// decides for players who did not contribute.
        /// </summary>
        public const float ParticipantRadius = 30f;  // near pentagram when quest started
        public const int SailStep = 25;               // report every 25 m steered

        // === biomes (Heightmap.Biome bits) ===
        public const int Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16,
            AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512;

        // === skills (Skills.SkillType) ===
        public const int SkSwords = 1, SkKnives = 2, SkClubs = 3, SkPolearms = 4, SkSpears = 5,
            SkAxes = 7, SkBows = 8, SkUnarmed = 11, SkCrossbows = 14;

        // === damage masks ===
        public const int DmgFire = 1, DmgFrost = 2, DmgPoison = 4, DmgLightning = 8, DmgSpirit = 16;

        // === condition ids ===
        public const int CNone = 0, CNoDamage = 1, CNoOcean = 2, CNoEat = 3, CNoPortal = 4,
            CNoMagic = 5, CNoShield = 6, CNoRun = 7, CNoDeath = 8, CNoBoat = 9, CNoBlock = 10,
            CNoSneak = 11, CNoSwim = 12, CNoMead = 13, CNoBow = 14, CNoSleep = 15, CNoHelmet = 16,
            COneWeapon = 17, CNoArmor = 18, CStayBiome = 19, CTorch = 20, CHalfStamina = 21;

        // Y link states reported to the local GUI
        public const int LinkOk = 0, LinkSilent = 1, LinkBusy = 2, LinkRest = 3;

        // === linking from the flow ===
        public const float LinkNearMeters = 5f;
        /// <summary>
        /// Upper bound of LinkRate. At 12.5 Y/s the 150 Y LinkCost needs at least 12 s, which
        /// SelfTest545 checks.
        /// </summary>
        public const float LinkLoadMax = 12.5f;
        /// <summary>
        /// Flows below this make LinkRate return 0. LinkSeconds then reports infinity and LinkStep
        /// leaves progress unchanged instead of creeping forward.
        /// </summary>
        public const float LinkLoadMin = 0.1f;
        /// <summary>
        /// Pause codes for CollectLine: PauseFar and PauseNoFlow select the two held-up wordings,
        /// and any other value shows the live rate.
        /// </summary>
        public const int PauseNone = 0, PauseFar = 1, PauseNoFlow = 2;

        // === vortex and raven display ===
        public const float PortalExtentDefault = 2.5f;
        public const float VortexFill = 1f;
        public const float VortexFront = 0.06f;
        public const int StreamComets = 4;
        public const float StreamCometDiameter = 0.35f;
        internal const string ZActivator = "mr_odyn_kto";
        /// <summary>
        /// Also the smallest portal extent accepted: PortalExtent rejects values below it, and
        /// PortalScale rejects values at or below it, both falling back to PortalExtentDefault.
        /// </summary>
        internal const float HuginFaceMin = 0.2f;
        public const float HuginAbove = 8f;
        public const float HuginInto = 0.35f;
        public const bool OneWeaponResetsOnDeath = true;
        public const int GraceSeconds = 20;
        public const float HuginSkala = 0.45f;

        // === reward ids ===
        public const int RWaterWalk = 1, RRepair = 2, REye = 3, RWind = 4, RLightStep = 5, RYmir = 6,
            RSerpent = 7, RLeviathan = 8, RAlly = 9, RStorm = 10, RGrowth = 11, RRavens = 12,
            RGear = 13, RShield = 14, RQuiver = 15;
        public const int QuiverCount = 100;

        // === offer context ===
        public const int CtxNight = 1, CtxStorm = 2;
        public const int NightOfferSeconds = 300;

        // === group ===
        public const long StartWindow = 20L;
        /// <summary>
        /// JoinOpen allows joining from Started through Started + 60 s, both ends inclusive, and
        /// JoinLeft counts down from this value.
        /// </summary>
        public const int JoinWindow = 60;
        /// <summary>
        /// Join refuses the eleventh member. Encode writes at most this many ids, and Decode
        /// rejects a v3 string whose member count exceeds it.
        /// </summary>
        public const int MaxMembers = 10;

        // === end reasons ===
        public const int ReasonEmpty = 5;
        /// <summary>
        /// Stored in OdynState.Reason by Fail and Claim. A value above 100 marks a broken condition
        /// as 100 plus its condition id, which ReasonText and CondMark read back.
        /// </summary>
        public const int ReasonNone = 0, ReasonTime = 1, ReasonGone = 2, ReasonAbort = 3, ReasonDone = 4;
        /// <summary>
        /// Starting value of ClaimSeconds, and the value ClaimFromMinutes returns for NaN or
        /// infinite input.
        /// </summary>
        public const int DefaultClaimSeconds = 900;
        /// <summary>
        /// Claim window that SelfTest543 installs, so its deadlines (1890 + 300 = 2190) stay fixed
        /// whatever ClaimSeconds currently holds.
        /// </summary>
        public const int OldClaimSeconds = 300;

        // === map pins ===
        public const int PinNone = 0, PinTarget = 1, PinStone = 2, PinClaim = 3;
        /// <summary>
        /// Reason value meaning the claim timer is running in Phase 2. Until OpenClaim sets it,
        /// Tick leaves a finished quest alone and no unclaimed deadline applies.
        /// </summary>
        public const int ReasonClaimOpen = 6;
        /// <summary>
        /// Set by Tick when an open claim passes its deadline; ReasonText builds its minute count
        /// from the current ClaimSeconds.
        /// </summary>
        public const int ReasonUnclaimed = 7;

        public const string MembersOnlyNote = "Wyzwania obowiązują tylko uczestników";

        // === GUI buttons (bit mask) ===
        public const int BJoin = 1, BLeave = 2, BAbort = 4, BClaim = 8;

        /// <summary>
        /// Maps a single biome bit to its display name. A combined mask or 0 falls to the default
        /// label, so callers pass one bit, as Build stores for Touch offers.
        /// </summary>
        public static string BiomeName(int b)
        {
            switch (b)
            {
                case Meadows: return "Łąki";
                case BlackForest: return "Czarny Las";
                case Swamp: return "Bagna";
                case Mountain: return "Góry";
                case Plains: return "Równiny";
                case Mistlands: return "Mgliste Ziemie";
                case AshLands: return "Popielne Ziemie";
                case DeepNorth: return "Daleka Północ";
                case Ocean: return "Ocean";
                default: return "dowolny biom";
            }
        }

        // World tier from defeated bosses; nothing counts before Eikthyr.
        public static int Tier(Func<string, bool> hasKey)
        {
            // A null lookup is treated as a world with no bosses.
            if (hasKey == null) return 0;
            int tier = 0;
            // Each key in BossKeys is checked on its own, so the order in which bosses fell does
            // not matter; Eikthyr plus the second key gives 2.
            for (int i = 0; i < BossKeys.Length; i++)
                if (hasKey(BossKeys[i])) tier++;
            // Example: with only defeated_gdking set, the loop gives 1 and this line resets it to
            // 0, as SelfTest asserts.
            if (tier > 0 && !hasKey(EikthyrKey)) tier = 0;
            // Adds one more tier when MagiaKall4166Rules.IsDefeated reports true for the same
            // lookup; this applies only after the Eikthyr gate has passed.
            if (tier > 0 && MagiaKall4166Rules.IsDefeated(hasKey, false)) tier++;
            return tier;
        }

        /// <summary>
        /// Flavour text per quest kind, with several kinds sharing one line. A null quest or a kind
        /// without a case returns an empty string.
        /// </summary>
        public static string Lore(OdynQuest q)
        {
            if (q == null) return "";
            switch (q.Kind)
            {
                case OdynKind.Offer:
                    return "Wszechojciec przyjmuje dary. Złóż je w wirze, nim pentagram zgaśnie.";
                case OdynKind.Kill:
                case OdynKind.KillStar:
                    return "Hugin widział zbyt wiele bestii. Odyn chce ich krwi.";
                case OdynKind.KillSkill:
                case OdynKind.KillDamage:
                    return "Pokaż Odynowi, jak władasz bronią i żywiołem.";
                case OdynKind.Touch:
                    return "Kruk wskazał miejsce na mapie. Dotknij znaku i wróć.";
                case OdynKind.Sail:
                case OdynKind.Swim:
                    return "Morze sprawdza odwagę. Odyn patrzy z chmur.";
                case OdynKind.LongShot:
                case OdynKind.BirdShot:
                    return "Oko Odyna sięga daleko. Niech twoja strzała też.";
                case OdynKind.FallDeath:
                case OdynKind.TombRecover:
                    return "Kto nie zna śmierci, nie zna drogi do Walhalli.";
                case OdynKind.Burden:
                case OdynKind.CarryUnport:
                    return "Sleipnir nie poniesie wszystkiego. Twoje plecy muszą.";
                case OdynKind.KillWeapon:
                case OdynKind.KillSameWeapon:
                    return "Bogowie śmieją się z dziwnej broni. Rozbaw ich.";
                case OdynKind.KillNaked:
                    return "Berserkerzy walczyli bez kolczug. Odyn pamięta.";
                case OdynKind.MultiKill:
                case OdynKind.KillAirborne:
                    return "Walkirie lubią szybki i zuchwały bój.";
                case OdynKind.KillOnBoat:
                    return "Bój na pokładzie – stara pieśń wikingów.";
                case OdynKind.EatDistinct:
                    return "Uczta w hali wymaga wielu potraw.";
                case OdynKind.FireSurvive:
                    return "Surtr pali świat. Wytrzymaj jego ogień.";
                case OdynKind.Parry:
                case OdynKind.Backstab:
                    return "Spryt i refleks cenią bogowie bardziej niż siłę.";
                case OdynKind.NightOut:
                    return "Noc należy do wilków. Przetrwaj ją pod gołym niebem.";
                case OdynKind.KillStorm:
                    return "Gdy grzmi, Thor walczy. Walcz razem z nim.";
                case OdynKind.LowHp:
                    return "Na włos od śmierci widać Walhallę.";
                case OdynKind.Climb:
                    return "Z wysokich szczytów Hlidskjalf widać cały świat.";
                default:
                    return "";
            }
        }

        // How each quest kind is detected.
        public static string How(OdynKind k)
        {
            // Note on how each kind is detected. SelfTest537 requires a non-empty string for every
            // kind value from LongShot through Climb, so a new kind in that range needs a case
            // here.
            switch (k)
            {
                case OdynKind.Offer:
                    return "właściciel ZDO pentagramu co 0,5 s szuka ItemDrop w promieniu 1,5 m od wiru, zabiera pasujące sztuki (SetStack / Destroy) i zgłasza serwerowi postęp";
                case OdynKind.Kill:
                    return "Character.OnDeath (postfix) u właściciela stwora: m_lastHit.GetAttacker() jest graczem, nazwa prefabu na liście";
                case OdynKind.KillStar:
                    return "Character.OnDeath: zabójca gracz, GetLevel() > 1, biom miejsca śmierci (WorldGenerator.GetBiome)";
                case OdynKind.KillSkill:
                    return "Character.OnDeath: zabójca gracz, m_lastHit.m_skill ostatniego ciosu";
                case OdynKind.KillDamage:
                    return "Character.OnDeath: zabójca gracz, m_lastHit.m_damage ostatniego ciosu ma ogień/mróz/truciznę > 0";
                case OdynKind.Touch:
                    return "co 0,25 s odległość gracza od punktu (XZ) ≤ 8 m → zgłoszenie; odbiór nagrody u Hugina = powrót";
                case OdynKind.Sail:
                    return "co 0,25 s Player.GetControlledShip(): metry XZ za sterem, zgłoszenia co 25 m";
                case OdynKind.LongShot:
                    return "Character.Damage (prefix) u strzelca: HitData.m_ranged, napastnik = lokalny uczestnik, cel wrogi (nie gracz, nie oswojony), odległość strzelec–cel ≥ Param";
                case OdynKind.FallDeath:
                    return "Player.OnDeath (postfix): m_lastHit.m_hitType == Fall";
                case OdynKind.Burden:
                    return "co 0,25 s: suma wagi przedmiotów typu Material w ekwipunku ≥ Param";
                case OdynKind.KillWeapon:
                    return "zabójstwo zgłoszone zabójcy (OpKilled od właściciela stwora): prefab broni z ostatniego własnego ciosu w ten cel (Character.Damage) na liście, ofiara z listy";
                case OdynKind.KillNaked:
                    return "OpKilled: przy ostatnim ciosie brak wyposażonego hełmu, napierśnika, nogawic i płaszcza";
                case OdynKind.MultiKill:
                    return "OpKilled: znaczniki czasu własnych zabójstw, liczba w oknie Param s";
                case OdynKind.KillOnBoat:
                    return "OpKilled: przy ostatnim ciosie Character.GetStandingOnShip() albo Ship.GetLocalShip()";
                case OdynKind.BirdShot:
                    return "Destructible.Damage (prefix) u strzelca: obiekt z RandomFlyingBird, HitData.m_ranged, łuk/kusza";
                case OdynKind.EatDistinct:
                    return "Player.EatFood (postfix, wynik true): nowy prefab z listy (zbiór w tym zadaniu)";
                case OdynKind.FireSurvive:
                    return "co 0,25 s: SEMan Burning bez przerwy Param s, gracz żywy";
                case OdynKind.KillAirborne:
                    return "OpKilled: przy ostatnim ciosie !IsOnGround() i nie pływa";
                case OdynKind.Parry:
                    return "Humanoid.BlockAttack (prefix+postfix) lokalnego gracza: blok w 0,25 s (m_blockTimer) bronią z m_timedBlockBonus > 1, wynik true";
                case OdynKind.Backstab:
                    return "Character.RPC_Damage u właściciela ofiary: zmiana m_backstabTime → zdarzenie do napastnika";
                case OdynKind.KillSameWeapon:
                    return "OpKilled: umiejętność broni ofiary (GetCurrentWeapon u właściciela) == umiejętność ostatniego ciosu zabójcy, ofiara z listy";
                case OdynKind.CarryUnport:
                    return "co 0,25 s: w ekwipunku przedmiot z m_teleportable == false; metry XZ (skoki > 30 m pomijane), zgłoszenia co 25 m";
                case OdynKind.NightOut:
                    return "co 0,25 s: EnvMan.IsNight(), GetBaseValue() == 0, !InShelter(), żywy – sekundy z rzędu ≥ Param; oferowane tylko nocą z zapasem";
                case OdynKind.KillStorm:
                    return "OpKilled: nazwa środowiska EnvMan zawiera „storm” albo „thunder”; oferowane tylko w czasie burzy";
                case OdynKind.TombRecover:
                    return "Player.OnDeath w tym zadaniu, potem TombStone.OnTakeAllSuccess własnego nagrobka (właściciel = PlayerID)";
                case OdynKind.LowHp:
                    return "co 0,25 s: 0 < zdrowie ≤ Targets[0] bez przerwy Param s";
                case OdynKind.Swim:
                    return "co 0,25 s: IsSwimming() bez łodzi, metry XZ (skoki > 30 m pomijane), zgłoszenia co 25 m";
                case OdynKind.Climb:
                    return "co 0,25 s: na ziemi, wysokość terenu (ZoneSystem.GetGroundHeight) ≥ poziom wody + Param, nie wyżej niż 3 m nad terenem";
                default:
                    return "";
            }
        }

        public static string TimesLine(OdynState s, long now, long pentagramLeft)
        {
            // A null state gives an empty line instead of throwing.
            if (s == null) return "";
            // In Phase 2, once the claim is open, the countdown is Deadline − now; before that the
            // full ClaimSeconds window shows, because the window starts only at OpenClaim.
            // Example: Deadline 2190 and now 2000 give 190 s, shown as 3:10, with no pentagram
            // time.
            if (s.Phase == 2)
                return "Na odbiór daru: " + Clock(s.Reason == ReasonClaimOpen ? s.Deadline - now : ClaimSeconds) +
                       " • nagroda: " + GiftHint(s.Reward);
            // Phase 1 prefixes the quest countdown. Phase 0 shows only the pentagram's remaining
            // life and the gift hint.
            return (s.Phase == 1 ? "Na zadanie: " + Clock(s.Deadline - now) + " • " : "") +
                   "pentagram " + Clock(pentagramLeft) + " • nagroda: " + GiftHint(s.Reward);
        }

        // Y/s a pentagram draws from the available flow while linking.
        public static float LinkRate(float avail)
        {
            // NaN is tested explicitly because NaN < 0.1 is false, and Math.Min would then return
            // NaN. Examples: 20 gives 12.5, 9 gives 9, 0.05 gives 0.
            if (float.IsNaN(avail) || avail < LinkLoadMin) return 0f;
            return Math.Min(LinkLoadMax, avail);
        }

        // Linking runs while the player is within LinkNearMeters of the stone or of the glyph.
        public static bool InLinkReach(float dxStone, float dzStone, float dxGlyph, float dzGlyph)
        {
            // Squared distances are compared against 25 m² to avoid square roots, and exactly 5 m
            // counts. Offsets (3, 4) give 25 and pass; (3.6, 3.6) give 25.92 and fail.
            float r2 = LinkNearMeters * LinkNearMeters;
            return (dxStone * dxStone + dzStone * dzStone <= r2) ||
                   (dxGlyph * dxGlyph + dzGlyph * dzGlyph <= r2);
        }

        // Time left to pay LinkCost at a constant rate.
        public static float LinkSeconds(float rate)
        {
            // The form !(rate > 0) makes NaN, zero and negative rates all mean never finishing.
            // Examples: 12.5 Y/s needs 12 s, and 3 Y/s needs 50 s.
            if (!(rate > 0f)) return float.PositiveInfinity;
            return LinkCost / rate;
        }

        // Progress only moves forward and never past LinkCost.
        public static float LinkStep(float collected, float rate, float dt)
        {
            // A NaN or non-positive rate or dt returns the input untouched. Otherwise the sum is
            // capped, so 149 + 12.5 × 1 yields exactly 150.
            if (!(rate > 0f) || !(dt > 0f)) return collected;
            return Math.Min(LinkCost, collected + rate * dt);
        }

        static string Y1(float v)
        {
            // Formats one decimal in the invariant culture and then swaps the point for a comma,
            // so 12.5 shows as 12,5 whatever the machine's locale.
            return v.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',');
        }
        // In-world HUD line of an unlinked pentagram.
        public static string CollectLine(float collected, float rate, int pause)
        {
            // Floors instead of rounding, so the counter never shows Y not yet collected: 37.6
            // reads 37. Negative progress shows as 0.
            string state = Math.Floor((double)Math.Max(0f, collected)).ToString() + " / " +
                           ((int)LinkCost).ToString() + " Y";
            // The pause branches come first, so a held link never shows a rate.
            if (pause == PauseFar)
                return "Kamień Odyna: łączenie wstrzymane – podejdź do " + ((int)LinkNearMeters).ToString() +
                       " m od kamienia (" + state + ").";
            if (pause == PauseNoFlow)
                return "Kamień Odyna: łączenie wstrzymane – brak wolnego przepływu (" + state + ").";
            return "Kamień Odyna: łączenie z siecią – obciążenie " + Y1(rate) + " Y/s  •  " + state;
        }
        // Why a pentagram is (not) ready to draw. param: eikthyr defeated, current link state.
        public static int LinkState(bool eikthyr, OdynState s, long now)
        {
            // Order matters: no Eikthyr silences everything, and a running quest beats a cooldown.
            // The cooldown is checked only when idle, and a null state counts as idle and ready.
            if (!eikthyr) return LinkSilent;
            if (s != null && s.Phase != 0) return LinkBusy;
            // now equal to Cooldown is already ready: Cooldown 1300 at now 1300 gives LinkOk.
            if (s != null && now < s.Cooldown) return LinkRest;
            return LinkOk;
        }

        // GUI line for the detection pentagram.
        public static string LinkLine(int state, OdynState s, long now, bool collecting,
                                      float collected, bool flow, float rate = 0f, int pause = PauseNone)
        {
            // Each link state maps to one line. Only the default branch (LinkOk) looks at
            // collecting, flow and the pause code.
            switch (state)
            {
                case LinkSilent: return "Sieć Odyna milczy.";
                case LinkBusy: return "Kamień Odyna: sieć zajęta – zadanie trwa przy innym pentagramie.";
                case LinkRest:
                    // Reads s.Cooldown, so LinkRest needs a state; LinkState returns LinkRest only
                    // when it was given one. Example: Cooldown 1300 at now 1000 shows 5:00.
                    return "Kamień Odyna: sieć odpoczywa jeszcze " + Clock(s.Cooldown - now) +
                           ". Potem narysuj pentagram od nowa.";
                default:
                    // While collecting, the live progress line wins. Otherwise the flow flag
                    // chooses between the two not-linked hints.
                    if (collecting) return CollectLine(collected, rate, pause);
                    if (!flow) return "Kamień Odyna: pentagram nie jest połączony – połączenie kosztuje 150 Y (za mało Y przy rysowaniu).";
                    return "Kamień Odyna: pentagram nie jest połączony – narysuj go od nowa, połączenie zbiera 150 Y z przepływu.";
            }
        }

        /// <summary>
        /// Checks LinkState ordering, LinkLine wording, floored progress and StoneReadBlocked. Each
        /// result is ANDed into e, so one failed check makes the whole test false.
        /// </summary>
        internal static bool SelfTest544()
        {
            int e = 1;
            OdynState idle = new OdynState();
            long t = 1000;
            e &= (LinkState(false, idle, t) == LinkSilent && LinkState(true, idle, t) == LinkOk) ? 1 : 0;
            OdynState busy = new OdynState(); busy.Phase = 1;
            e &= LinkState(true, busy, t) == LinkBusy ? 1 : 0;
            OdynState rest = new OdynState(); rest.Cooldown = 1300;
            e &= (LinkState(true, rest, t) == LinkRest && LinkState(true, rest, 1300) == LinkOk) ? 1 : 0;
            e &= (LinkLine(LinkRest, rest, t, false, 0f, true).Contains("5:00") &&
                  LinkLine(LinkBusy, busy, t, false, 0f, true).Contains("zajęta")) ? 1 : 0;
            // Whole digits: 37.6 Y must read "37", not "38".
            e &= LinkLine(LinkOk, idle, t, true, 37.6f, true, 9f) ==
                 "Kamień Odyna: łączenie z siecią – obciążenie 9,0 Y/s  •  37 / 150 Y" ? 1 : 0;
            e &= (LinkLine(LinkOk, idle, t, false, 0f, false).Contains("150 Y") &&
                  LinkLine(LinkOk, idle, t, false, 0f, true).Contains("przepływu")) ? 1 : 0;
            // Blocked only for a stone site with a future deadline: 5000 against now 4000 blocks,
            // 3000 does not, and a non-stone site is never blocked.
            e &= (StoneReadBlocked(true, 5000, 4000) && !StoneReadBlocked(true, 3000, 4000)
                  && !StoneReadBlocked(false, 5000, 4000)) ? 1 : 0;
            return e != 0;
        }

        // Raven yaw: toward the feed point if it is at least 0.2 m away, else along the walk direction.
        internal static float HuginYaw(bool hasFrom, float fromX, float fromZ, float hx, float hz,
                                       float nx, float nz)
        {
            // With a feed point, the raven faces it unless it lies within 0.2 m (0.04 is that
            // distance squared), where the angle would be unstable.
            if (hasFrom)
            {
                float dx = fromX - hx, dz = fromZ - hz;
                // Atan2(dx, dz) puts 0° on +Z and 90° on +X, the convention the tests check: (10,
                // 0) gives 90, (0, −10) gives 180, (−5, 0) gives −90, normalised to 270.
                if (dx * dx + dz * dz >= 0.04f)
                    return Norm(Rad2Deg(Math.Atan2(dx, dz)));
            }
            // Falls back to the walk direction when that vector is longer than 0.01 (0.0001
            // squared). With neither a usable feed point nor a heading, the yaw is 0.
            if (nx * nx + nz * nz >= 0.0001f)
                return Norm(Rad2Deg(Math.Atan2(nx, nz)));
            return 0f;
        }
        // Signed smallest difference a−b in (−180, 180]
        internal static float YawDiff(float a, float b)
        {
            // Norm maps the raw difference into [0, 360), and values above 180 then turn negative.
            // Examples: 350 − 10 = 340 becomes −20, and 10 − 350 becomes 20.
            float d = Norm(a - b);
            return d > 180f ? d - 360f : d;
        }
        /// <summary>
        /// Converts in double before narrowing to float.
        /// </summary>
        static float Rad2Deg(double r) { return (float)(r * 180.0 / Math.PI); }
        /// <summary>
        /// C# % keeps the sign of the dividend, so −30 % 360 is −30; adding 360 gives 330, which
        /// keeps every result in [0, 360).
        /// </summary>
        static float Norm(float deg) { deg %= 360f; return deg < 0f ? deg + 360f : deg; }
        // The model faces away from its prefab yaw: prefabs within 90° of 0 get a 180° flip.
        internal static float ModelFlip(float prefabYaw)
        {
            // Uses a strict < 90. Yaw 0 and 359 (difference −1) flip by 180, while 90, 175 and
            // −178 keep 0.
            return Math.Abs(YawDiff(prefabYaw, 0f)) < 90f ? 180f : 0f;
        }
        /// <summary>
        /// Exercises ModelFlip, the four axis directions and both fallbacks of HuginYaw, and
        /// YawDiff across the 0/360 seam.
        /// </summary>
        internal static bool SelfTest561()
        {
            int a = 1;
            a &= (ModelFlip(0f) == 180f && ModelFlip(359f) == 180f && ModelFlip(180f) == 0f &&
                  ModelFlip(175f) == 0f && ModelFlip(-178f) == 0f) ? 1 : 0;
            a &= (Math.Abs(YawDiff(0f + ModelFlip(0f), 180f)) < 0.01f &&
                  Math.Abs(YawDiff(180f + ModelFlip(180f), 180f)) < 0.01f) ? 1 : 0;
            a &= Math.Abs(HuginYaw(true, 0f, 10f, 0f, 0f, 1f, 0f) - 0f) < 0.01f ? 1 : 0;      // +Z → 0
            a &= Math.Abs(HuginYaw(true, 10f, 0f, 0f, 0f, 0f, 1f) - 90f) < 0.01f ? 1 : 0;     // +X → 90
            a &= Math.Abs(HuginYaw(true, 0f, -10f, 0f, 0f, 1f, 0f) - 180f) < 0.01f ? 1 : 0;   // -Z → 180
            a &= Math.Abs(HuginYaw(true, -5f, 0f, 0f, 0f, 1f, 0f) - 270f) < 0.01f ? 1 : 0;    // -X → 270
            a &= Math.Abs(HuginYaw(false, 0f, 0f, 0f, 0f, 1f, 0f) - 90f) < 0.01f ? 1 : 0;    // no feed point: heading
            a &= Math.Abs(HuginYaw(true, 0.05f, 0.05f, 0f, 0f, 0f, -1f) - 180f) < 0.01f ? 1 : 0; // too close: heading
            a &= HuginYaw(false, 0f, 0f, 0f, 0f, 0f, 0f) == 0f ? 1 : 0;                      // nothing at all: 0
            // YawDiff keeps turn direction sane across the ±180 seam.
            a &= (Math.Abs(YawDiff(350f, 10f) + 20f) < 0.01f && Math.Abs(YawDiff(10f, 350f) - 20f) < 0.01f) ? 1 : 0;
            return a != 0;
        }

        // Portal extent from its scale; unset, absurd or non-finite values fall back to the default.
        public static float PortalExtent(float sx, float sy)
        {
            // The larger scale axis is taken as the portal size.
            float ext = Math.Max(sx, sy);
            // Anything below 0.2, above 20, NaN or infinite becomes 2.5. Examples: (2, 3) gives 3,
            // while (0, 0) and (50, 1) give 2.5.
            return (float.IsNaN(ext) || float.IsInfinity(ext) || ext < HuginFaceMin || ext > 20f)
                ? PortalExtentDefault : ext;
        }
        // Scale of a vortex of the given diameter, clamped to [0.02, VortexRadius].
        public static float PortalScale(float diameter, float extent)
        {
            // Bad diameters default to VortexRadius and extents at or below 0.2 to the default
            // extent, so the division never divides by zero. Example: (1.5, 0) becomes 1.5 / 2.5 =
            // 0.6.
            if (float.IsNaN(diameter) || diameter <= 0f) diameter = VortexRadius;
            if (float.IsNaN(extent) || extent <= HuginFaceMin) extent = PortalExtentDefault;
            // The clamp keeps the scale between 0.02 and 1.5. Examples: (1.5, 3) gives 0.5, (100,
            // 2) gives 1.5, (0.01, 3) gives 0.02.
            return Math.Max(0.02f, Math.Min(VortexRadius, diameter / extent));
        }
        // Visible disk diameter from the pentagram's own size.
        public static float VortexDiameter(float pent)
        {
            // NaN or non-positive sizes fall back to VortexRadius. Positive sizes pass through
            // unchanged, even above it.
            return float.IsNaN(pent) || pent <= 0f ? VortexRadius : pent;
        }
        /// <summary>
        /// Gives the looping phase in [0, 1) of comet i out of n: time × speed plus an even offset
        /// of i/n, reduced to its fraction. Example: t 0, i 2, n 4 gives 0.5. n ≤ 0 drops the
        /// offset.
        /// </summary>
        public static float CometU(float t, float speed, int i, int n)
        {
            float u = t * speed + (n > 0 ? (float)i / n : 0f);
            // Subtracting Floor, rather than using %, keeps negative sums in [0, 1) too: −0.25
            // becomes 0.75.
            return u - (float)Math.Floor(u);
        }
        /// <summary>
        /// Checks the extent fallbacks and scale clamps, and that a default vortex scaled and
        /// multiplied back by its extent returns VortexRadius. It also checks that comet phases
        /// stay in range.
        /// </summary>
        internal static bool SelfTest547()
        {
            bool ok = PortalExtent(2f, 3f) == 3f && PortalExtent(0f, 0f) == 2.5f &&
                      PortalExtent(float.NaN, 1f) == 2.5f && PortalExtent(50f, 1f) == 2.5f;
            ok &= Math.Abs(PortalScale(1.5f, 3f) - 0.5f) < 1e-5f && PortalScale(100f, 2f) == 1.5f &&
                  PortalScale(0.01f, 3f) == 0.02f && Math.Abs(PortalScale(1.5f, 0f) - 0.6f) < 1e-5f;
            ok &= VortexDiameter(VortexRadius) == VortexRadius && VortexDiameter(0f) == VortexRadius &&
                  VortexDiameter(4.5f) == 4.5f;
            ok &= Math.Abs(PortalScale(VortexDiameter(VortexRadius), 3.2f) * 3.2f - VortexRadius) < 1e-4f;
            // Comet phases stay in [0,1) and spread evenly at rest.
            for (int i = 0; i < 4; i++)
            {
                float u = CometU(77.3f, 0.6f, i, 4);
                ok &= u >= 0f && u < 1f;
            }
            ok &= Math.Abs(CometU(0f, 1f, 2, 4) - 0.5f) < 1e-5f;
            return ok;
        }
        internal static bool SelfTest546Gold(float[] circle, float[] square, float[] penta, float[] line)
        {
            // Passes only when all four arrays exist, each holds exactly four values, and circle,
            // square and penta match line element by element.
            bool ok = circle != null && square != null && penta != null && line != null &&
                      circle.Length == 4 && square.Length == 4 && penta.Length == 4 && line.Length == 4;
            for (int i = 0; ok && i < 4; i++)
                ok &= circle[i] == line[i] && square[i] == line[i] && penta[i] == line[i];
            return ok;
        }
        /// <summary>
        /// Checks the LinkRate clamps, LinkSeconds timing, LinkStep capping, the collect HUD
        /// strings and InLinkReach.
        /// </summary>
        internal static bool SelfTest545()
        {
            bool ok = LinkRate(20f) == LinkLoadMax && LinkRate(9f) == 9f &&
                      LinkRate(LinkLoadMin / 2f) == 0f && LinkRate(float.NaN) == 0f && LinkRate(-1f) == 0f;
            ok &= Math.Abs(LinkSeconds(LinkLoadMax) - 12f) < 1e-3f && Math.Abs(LinkSeconds(3f) - 50f) < 1e-3f &&
                  float.IsPositiveInfinity(LinkSeconds(0f));

            ok &= LinkStep(0f, LinkLoadMax, 1f) == LinkLoadMax && LinkStep(149f, LinkLoadMax, 1f) == LinkCost &&
                  LinkStep(10f, 0f, 1f) == 10f && LinkStep(10f, 5f, 0f) == 10f;
            // Simulates frames of 0.02 s at the capped 12.5 Y/s: 0.25 Y per frame reaches 150 in
            // about 600 frames. The 100000 limit ends the loop if LinkStep ever stalls.
            float c = 0f; int frames = 0;
            while (c < LinkCost && frames < 100000)
            {
                c = LinkStep(c, LinkRate(20f), 0.02f);
                frames++;
            }
            // Allows ±1 frame for float rounding in the accumulated sum.
            ok &= frames >= 599 && frames <= 601;

            ok &= CollectLine(37.6f, LinkLoadMax, PauseNone) == "Kamień Odyna: łączenie z siecią – obciążenie 12,5 Y/s  •  37 / 150 Y";
            ok &= CollectLine(37.6f, 0f, PauseFar) == "Kamień Odyna: łączenie wstrzymane – podejdź do 5 m od kamienia (37 / 150 Y).";

            ok &= InLinkReach(3f, 4f, 9f, 9f) && InLinkReach(9f, 9f, 0f, 4.9f) &&
                  !InLinkReach(3.6f, 3.6f, 6f, 0f);
            ok &= CollectLine(0f, 0f, PauseNoFlow) == "Kamień Odyna: łączenie wstrzymane – brak wolnego przepływu (0 / 150 Y).";
            return ok;
        }

        public static bool StoneReadBlocked(bool siteOnStone, long untilMs, long nowMs)
        {
            // Both parts are required, and equal times count as no longer blocked.
            return siteOnStone && untilMs > nowMs;
        }

        // A death ends the quest only when one of its conditions forbids dying.
        public static bool DeathKeepsQuest(int c1, int c2)
        {
            // Only CNoDeath in either slot makes a death end the quest. Any other pair, including
            // no conditions, keeps it.
            return c1 != CNoDeath && c2 != CNoDeath;
        }
        /// <summary>
        /// Runs a group quest with a 300 s claim window through start, join, completion, claim
        /// opening, claim or expiry. It also covers encode round trips and the long-shot distances.
        /// </summary>
        internal static bool SelfTest543()
        {
            // ClaimSeconds is shared static state. The saved value is restored in finally, so a
            // failing check cannot leave the test window in place.
            int saved = ClaimSeconds;
            ClaimSeconds = OldClaimSeconds;
            try
            {
                int ok = 1;
                OdynOffer offer = new OdynOffer { Quest = 22, Need = 10, C1 = 5, Reward = 2 };
                OdynState s = new OdynState();
                ok &= (Start(s, offer, 2, 1000L, 1900L, 7L, 8L, 0L, 0L, 11L) && Join(s, s.Seq, 22L, 1010L)) ? 1 : 0;
                // The second OpenClaim at 1895 is refused, so the deadline stays 1890 + 300 = 2190
                // instead of moving.
                ok &= (ProgressBy(s, s.Seq, 10, 22L) && s.Phase == 2 && OpenClaim(s, 1890L) &&
                       s.Deadline == 1890 + ClaimSeconds && !OpenClaim(s, 1895L) && s.Deadline == 2190L) ? 1 : 0;
                // ClaimHoldMs is non-zero only for the matching ZUser and ZId, and turns 2190 s
                // into 2190000 ms.
                ok &= (ClaimHoldMs(s, 7L, 8L) == 2190000L && ClaimHoldMs(s, 7L, 9L) == 0L) ? 1 : 0;
                // Tick exactly at the deadline (2190) does not expire the claim, because the test
                // is now > Deadline.
                ok &= (!Tick(s, 1901L, true) && !Tick(s, 2190L, true) && s.Phase == 2) ? 1 : 0;
                // FailBy needs Phase 1, so both failures are refused in Phase 2. Leave returns 0
                // because leaving is also limited to Phase 1, so the member stays listed.
                ok &= (!FailBy(s, s.Seq, 105, 1950L, 22L) && !FailBy(s, s.Seq, ReasonAbort, 1950L, 11L) &&
                       Leave(s, s.Seq, 22L, 1950L) == 0 && s.Phase == 2 && IsMember(s, 22L)) ? 1 : 0;
                ok &= (TimesLine(s, 2000L, 0L).StartsWith("Na odbiór daru: 3:10", StringComparison.Ordinal) &&
                       !TimesLine(s, 2000L, 0L).Contains("pentagram")) ? 1 : 0;
                OdynState claimed = s.Copy();
                // Claiming from a copy at 2100 returns reward 2 and sets Cooldown 2100 + 1200 =
                // 3300, while s stays open for the expiry check.
                ok &= (ClaimBy(claimed, claimed.Seq, 2100L, 22L) == 2 && claimed.Cooldown == 3300L) ? 1 : 0;
                // Expiry at 2191 sets Reason to ReasonUnclaimed and Cooldown to 2191 + 1200 =
                // 3391.
                ok &= (Tick(s, 2191L, true) && s.Phase == 0 && s.Reason == ReasonUnclaimed && s.Cooldown == 3391L &&
                       ReasonText(ReasonUnclaimed).Contains("5 minut")) ? 1 : 0;
                OdynState claimedBack = Decode(Encode(claimed));
                ok &= claimedBack.Phase == 0 ? 1 : 0;
                OdynState open = new OdynState();
                ok &= (Start(open, offer, 2, 1000L, 1900L, 7L, 8L, 0L, 0L, 11L) && Progress(open, open.Seq, 10) &&
                       OpenClaim(open, 1100L)) ? 1 : 0;
                OdynState openBack = Decode(Encode(open));
                // A claim opened at 1100 survives Encode/Decode with its Reason and its Deadline
                // of 1100 + 300 = 1400.
                ok &= (openBack.Phase == 2 && openBack.Reason == ReasonClaimOpen && openBack.Deadline == 1400L) ? 1 : 0;
                OdynState late = new OdynState();
                ok &= (Start(late, offer, 2, 1000L, 1900L, 7L, 8L, 0L, 0L, 11L) && Tick(late, 1901L, true) &&
                       late.Reason == ReasonTime) ? 1 : 0;
                // Tiers outside the table clamp: 0 reads the first entry (50), and 7 the last
                // (100).
                ok &= (LongShotMeters(1) == 50 && LongShotMeters(2) == 60 && LongShotMeters(3) == 70 &&
                       LongShotMeters(4) == 85 && LongShotMeters(5) == 100 && LongShotMeters(7) == 100 &&
                       LongShotMeters(0) == 50) ? 1 : 0;
                OdynQuest shot = Quest(57);
                ok &= (shot.Kind == OdynKind.LongShot && ParamFor(shot, 1) == 50 && WhatFor(shot, 1).Contains("50 m") &&
                       WhatFor(shot, 6).Contains("100 m") && !LongShotHit(49.9f, ParamFor(shot, 1)) &&
                       LongShotHit(50f, ParamFor(shot, 1))) ? 1 : 0;
                // A quest that is not LongShot keeps its own Param and What text.
                ok &= (ParamFor(Quest(59), 1) == 1600 && WhatFor(Quest(59), 1) == Quest(59).What) ? 1 : 0;
                return ok != 0;
            }
            finally
            {
                ClaimSeconds = saved;
            }
        }

        /// <summary>
        /// Checks the death rules, member-only progress, failure with reason 108, offer ledger
        /// splitting and reservation, and offer dedupe. It also checks that 4000 seeds never offer
        /// an Unreachable quest.
        /// </summary>
        internal static bool SelfTest542()
        {
            bool ok = true;
            OdynState s = new OdynState { Phase = 1, Seq = 5, Quest = 22, Need = 10, Have = 4, Started = 100L, Deadline = 1000L };
            s.Members.Add(11L);
            s.Members.Add(22L);
            ok &= DeathKeepsQuest(1, 3) && DeathKeepsQuest(0, 0) && !DeathKeepsQuest(8, 0) && !DeathKeepsQuest(3, 8);
            ok &= s.Phase == 1 && IsMember(s, 11L) && s.Have == 4 && ProgressBy(s, 5, 1, 11L) && s.Have == 5;
            ok &= !Compatible(Quest(58), CNoDeath) && !Compatible(Quest(84), CNoDeath);
            // Reason 108 is 100 + CNoDeath, the form used for broken conditions.
            ok &= FailBy(new OdynState { Phase = 1, Seq = 2, Members = { 11L } }, 2, 108, 50L, 11L);
            List<OdynOfferPart> parts = new List<OdynOfferPart>
            {
                new OdynOfferPart { User = 7L, Id = 1u, Take = 5 },
                new OdynOfferPart { User = 7L, Id = 2u, Take = 3 }
            };
            List<OdynOfferPart> split = OdynOfferLedger.Split(parts, 6);
            // The test expects a split of 6 over parts of 5 and 3 to take 5 from the first part
            // and 1 from the second.
            ok &= split.Count == 2 && split[0].Take == 5 && split[1].Take == 1;
            ok &= OdynOfferLedger.Split(parts, 0).Count == 0 && OdynOfferLedger.Split(parts, 99).Count == 2 &&
                  OdynOfferLedger.Split(null, 3).Count == 0;
            ok &= OdynOfferLedger.MarkReserved(5, 100L, 4, 5, 130L) == 4 && OdynOfferLedger.MarkReserved(5, 100L, 4, 5, 161L) == 0 &&
                  OdynOfferLedger.MarkReserved(4, 100L, 4, 5, 110L) == 0 && OdynOfferLedger.MarkReserved(0, 0L, 0, 5, 10L) == 0;
            OdynOfferDedupe dedupe = new OdynOfferDedupe();
            int taken;
            ok &= !dedupe.TryGet(5, 99L, 1, out taken);
            dedupe.Put(5, 99L, 1, 3);
            ok &= dedupe.TryGet(5, 99L, 1, out taken) && taken == 3 && !dedupe.TryGet(5, 98L, 1, out taken);
            ok &= !dedupe.TryGet(6, 99L, 1, out taken);
            OdynOffer[] offers = new OdynOffer[2];
            // Mask 511 sets every biome bit up to Ocean (256) but not Mistlands (512), at tier 3.
            for (int seed = 0; seed < 4000; seed++)
            {
                int n = Offers(seed, 5, 511, 3, offers);
                for (int j = 0; j < n; j++)
                    ok &= Array.IndexOf(Unreachable, offers[j].Quest) < 0;
            }
            // Unreachable quests stay in the table; only Eligible keeps them out of offers.
            ok &= Quest(61) != null && Quest(62) != null;
            return ok;
        }

        public static OdynCond Cond(int id)
        {
            // Linear search by id. An unknown id gives null, which Start treats as an invalid
            // offer and ReasonText as an unnamed broken condition.
            for (int i = 0; i < Conds.Length; i++)
                if (Conds[i].Id == id) return Conds[i];
            return null;
        }

        public static OdynQuest Quest(int id)
        {
            // Linear search over Quests, so ids need not match array positions; with duplicate ids
            // the first would win, and SelfTest checks that ids are unique.
            for (int i = 0; i < Quests.Length; i++)
                if (Quests[i].Id == id) return Quests[i];
            return null;
        }

        // Whether a challenge can be combined with a quest at all.
        public static bool Compatible(OdynQuest q, int cond)
        {
            // Rules are checked in order and the first match decides. A null quest is never
            // compatible.
            if (q == null) return false;
            // A sailing quest or one set on Ocean (256) cannot forbid boats or the ocean.
            if (cond == CNoBoat && (q.Kind == OdynKind.Sail || q.Biome == Ocean)) return false;
            if (cond == CNoOcean && (q.Kind == OdynKind.Sail || q.Biome == Ocean)) return false;
            // Skill targets are stored as numeric text, and "8" is SkBows, so a bow kill quest
            // cannot carry the no-bow condition.
            if (cond == CNoBow && q.Kind == OdynKind.KillSkill && Array.IndexOf(q.Targets, "8") >= 0) return false;
            if (cond == CNoMagic && q.Kind == OdynKind.KillDamage) return false;
            if (cond == CNoSwim && q.Biome == Ocean) return false;
            if (cond == CNoSwim && q.Kind == OdynKind.Swim) return false;
            // Quests that require dying cannot carry the no-death condition, and the next rule
            // keeps no-damage away from quests that require damage or death.
            if (cond == CNoDeath && (q.Kind == OdynKind.FallDeath || q.Kind == OdynKind.TombRecover)) return false;
            if (cond == CNoDamage && (q.Kind == OdynKind.LowHp || q.Kind == OdynKind.FallDeath ||
                                      q.Kind == OdynKind.TombRecover)) return false;
            if (cond == CNoBoat && q.Kind == OdynKind.KillOnBoat) return false;
            if (cond == CNoBow && (q.Kind == OdynKind.LongShot || q.Kind == OdynKind.BirdShot)) return false;
            if (cond == CNoEat && q.Kind == OdynKind.EatDistinct) return false;
            if (cond == CNoBlock && q.Kind == OdynKind.Parry) return false;
            if (cond == CNoSneak && q.Kind == OdynKind.Backstab) return false;
            if (cond == CNoShield && q.Kind == OdynKind.Parry) return false;
            if (cond == CNoArmor && q.Kind == OdynKind.FireSurvive) return true;
            // The torch condition is exempt for a KillWeapon quest whose targets include Torch, so
            // quest 60 accepts it. For the listed kinds it is refused, so pickaxe quest 63 and
            // mace quest 64 reject it.
            if (cond == CTorch && !(q.Kind == OdynKind.KillWeapon && Array.IndexOf(q.Targets, "Torch") >= 0))
            {
                if (q.Kind == OdynKind.Swim || q.Kind == OdynKind.KillWeapon || q.Kind == OdynKind.KillSkill ||
                    q.Kind == OdynKind.KillSameWeapon || q.Kind == OdynKind.LongShot || q.Kind == OdynKind.BirdShot ||
                    q.Kind == OdynKind.Parry || q.Kind == OdynKind.Sail ||
                    (q.Kind == OdynKind.Offer && q.Biome == Ocean))
                    return false;
            }
            // Staying in one biome is refused for kinds that travel across the map and for any
            // quest set on Ocean.
            if (cond == CStayBiome && (q.Kind == OdynKind.Touch || q.Kind == OdynKind.Sail ||
                                       q.Kind == OdynKind.CarryUnport || q.Kind == OdynKind.Swim || q.Biome == Ocean))
                return false;
            // Half stamina is refused for swimming, carrying weight and climbing.
            if (cond == CHalfStamina && (q.Kind == OdynKind.Swim || q.Kind == OdynKind.Burden || q.Kind == OdynKind.Climb))
                return false;
            // Any pairing not named above, including unknown condition ids, is compatible.
            return true;
        }

        public static string[] GearList(int reward, int tier)
        {
            string[][] table;
            // Only the three item rewards have gear tables. Every other reward id yields an empty
            // array, which GearOrder skips.
            switch (reward)
            {
                case RQuiver: table = GearArrows; break;
                case RShield: table = GearShields; break;
                case RGear: table = GearWeapons; break;
                default: table = null; break;
            }
            if (table == null) return new string[0];
            // The tier is clamped into 1..table length, so tier 0 uses the first row and tier 9
            // the fifth.
            int t = Math.Max(1, Math.Min(table.Length, tier));
            return table[t - 1];
        }

        // Gear candidates from the given tier downward, each tier starting at a seeded offset.
        public static List<string> GearOrder(int reward, int tier, int seed)
        {
            // Collects candidates from the given tier down to 1 without duplicates, so higher-tier
            // items come first.
            List<string> order = new List<string>();
            // Tiers above the table length all clamp to the last row, and the duplicate check
            // keeps its items from repeating. Tier 9 for weapons yields 7 + 5 + 4 + 5 + 5 = 26
            // names.
            for (int t = Math.Max(1, tier); t >= 1; t--)
            {
                string[] list = GearList(reward, t);
                if (list.Length == 0) continue;
                // The seed is multiplied by 2654435761 in 64 bits, and the low 32 bits are kept as
                // unsigned, so the start index is in range even for negative seeds. Seed 0 starts
                // at 0, so GearOrder(15, 1, 0) begins with ArrowFire.
                int start = (int)((uint)(seed * 2654435761L) % (uint)list.Length);
                for (int i = 0; i < list.Length; i++)
                {
                    string item = list[(start + i) % list.Length];
                    // An item keeps the first position it got; a repeat from a lower tier is
                    // skipped.
                    if (!order.Contains(item)) order.Add(item);
                }
            }
            return order;
        }

        public static OdynReward Reward(int id)
        {
            // Linear lookup returning null for unknown ids. Start rejects such an id, and GiftHint
            // treats it as an ordinary gift.
            for (int i = 0; i < Rewards.Length; i++)
                if (Rewards[i].Id == id) return Rewards[i];
            return null;
        }

        public static string ItemName(int rewardId)
        {
            // Builds the scroll item prefab name for a reward; RewardOfItem reverses it.
            return "MR_OdynZwoj_" + rewardId.ToString();
        }

        public static int RewardOfItem(string prefab)
        {
            const string prefix = "MR_OdynZwoj_";
            // Ordinal prefix matching, so culture never changes the result.
            if (string.IsNullOrEmpty(prefab) || !prefab.StartsWith(prefix, StringComparison.Ordinal)) return 0;
            int id;
            // Rejects a non-numeric tail and ids without a reward entry: MR_OdynZwoj_13 gives 13,
            // MR_OdynZwoj_99 gives 0.
            if (!int.TryParse(prefab.Substring(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) ||
                Reward(id) == null)
                return 0;
            return id;
        }

        public static float StrongChance(int tier, bool hard, int conds)
        {
            // Adds 0.08 per tier above 1, 0.2 for a hard quest and 0.1 per condition. Example:
            // tier 3, hard, two conditions gives 0.16 + 0.2 + 0.2 = 0.56.
            float p = 0.08f * Math.Max(0, tier - 1) + (hard ? 0.2f : 0f) + 0.1f * conds;
            if (p < 0f) return 0f;
            // Capped at 0.75, so a strong gift is never certain: tier 7, hard, two conditions
            // (0.88) becomes 0.75.
            return p > 0.75f ? 0.75f : p;
        }

        public static int Need(OdynQuest q, int tier)
        {
            // A tier of 0 or below is treated as tier 1.
            int t = Math.Max(1, tier);
            // Grows by PerTier for each tier above 1 and never drops under 1. SelfTest expects
            // quest 22 at tier 2 to need 10.
            return Math.Max(1, q.Base + q.PerTier * (t - 1));
        }

        public static bool Eligible(OdynQuest q, int tier, int allowedMask)
        {
            // Calls the context-aware overload with ctx 0, so quests bound to night or storm are
            // never eligible through it.
            return Eligible(q, tier, allowedMask, 0);
        }

        public static float NightLeftSeconds(float dayFraction, float dayLengthSec)
        {
            // Night is a day fraction above 0.75 or below 0.25, and the evening branch counts
            // across the wrap to 0.25 of the next day. Example: 0.8 with 1200 s days leaves 0.45 ×
            // 1200 = 540 s.
            if (dayFraction > 0.75f) return (1.25f - dayFraction) * dayLengthSec;
            if (dayFraction < 0.25f) return (0.25f - dayFraction) * dayLengthSec;
            // Daytime returns 0.
            return 0f;
        }

        public static bool IsStormEnv(string envName)
        {
            if (string.IsNullOrEmpty(envName)) return false;
            // Case-insensitive search, so ThunderStorm matches and Clear does not.
            return envName.IndexOf("storm", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   envName.IndexOf("thunder", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool LongShotHit(float meters, int need)
        {
            // Exactly the required distance counts: 50 hits a 50 m need, 49.9 does not.
            return meters >= need;
        }

        public static bool IsParry(float timedBlockBonus, float blockTimer)
        {
            // A timer of −1 is excluded before the window check. A timer of 0.1 passes and 0.3
            // does not, and the weapon's timed-block bonus must exceed 1.
            return timedBlockBonus > 1f && blockTimer != -1f && blockTimer < 0.25f;
        }

        public static bool MatchWeaponKill(OdynQuest q, string weapon, string victim)
        {
            // The weapon must be listed in Targets. A quest with no Victims accepts any victim;
            // otherwise the victim must be listed, so quest 60 accepts Troll but not Neck.
            if (q == null || string.IsNullOrEmpty(weapon) || Array.IndexOf(q.Targets, weapon) < 0) return false;
            return q.Victims.Length == 0 || Array.IndexOf(q.Victims, victim) >= 0;
        }

        public static bool MatchSameWeapon(OdynQuest q, string victim, int victimSkill, int killerSkill)
        {
            // Skill 0 or unarmed never counts, even when both sides match, so fists against an
            // unarmed victim fail.
            if (q == null || victimSkill == 0 || victimSkill == SkUnarmed || victimSkill != killerSkill) return false;
            return q.Victims.Length == 0 || Array.IndexOf(q.Victims, victim) >= 0;
        }

        public static int KillsInWindow(float[] times, float now, float window)
        {
            int n = 0;
            // Entries at or below −998 are empty slots (the tests use −999), and a kill exactly
            // window seconds old still counts. Example: {10, 12, 14, −999} at 15 with window 5
            // gives 3.
            for (int i = 0; i < times.Length; i++)
                if (times[i] > -998f && now - times[i] <= window) n++;
            return n;
        }

        public static bool Eligible(OdynQuest q, int tier, int allowedMask, int ctx)
        {
            // The tier must be at least 1 and reach the quest's MinTier.
            if (q == null || tier < 1 || tier < q.MinTier) return false;
            // Ids in Unreachable are never offered.
            if (Array.IndexOf(Unreachable, q.Id) >= 0) return false;
            // A quest bound to night or storm needs that bit in ctx; quests with Ctx 0 ignore ctx.
            if (q.Ctx != 0 && (ctx & q.Ctx) == 0) return false;
            // A positive biome needs its bit unlocked in allowedMask.
            if (q.Biome > 0) return (allowedMask & q.Biome) != 0;
            // A negative biome needs any unlocked biome other than Ocean.
            if (q.Biome < 0) return (allowedMask & ~Ocean) != 0;
            // Biome 0 needs any unlocked biome at all.
            return allowedMask != 0;
        }

        public static int Offers(int seed, int tier, int allowedMask, OdynOffer[] outTwo)
        {
            // Overload without context; the same seed and inputs always give the same offers.
            return Offers(seed, tier, allowedMask, 0, outTwo);
        }

        public static int Offers(int seed, int tier, int allowedMask, int ctx, OdynOffer[] outTwo)
        {
            // The pool keeps table order, which decides which quest a given random draw picks.
            List<OdynQuest> pool = new List<OdynQuest>();
            for (int i = 0; i < Quests.Length; i++)
                if (Eligible(Quests[i], tier, allowedMask, ctx)) pool.Add(Quests[i]);
            Rng rng = new Rng(seed);
            int count = 0;
            // Fills as many slots as outTwo has, drawing without replacement, so offers are always
            // different quests. It returns fewer when the pool runs out.
            for (int i = 0; i < outTwo.Length && pool.Count > 0; i++)
            {
                OdynQuest q = pool[rng.Range(pool.Count)];
                pool.Remove(q);
                // rng is passed by ref, so Build's draws advance the same sequence. The order of
                // every Range and Value call therefore fixes the outcome for a seed.
                outTwo[i] = Build(q, tier, allowedMask, ref rng);
                count++;
            }
            return count;
        }

        internal static OdynOffer Build(OdynQuest q, int tier, int allowedMask, ref Rng r)
        {
            OdynOffer o = new OdynOffer { Quest = q.Id, Need = Need(q, tier) };
            // Hard quests get 1 challenge, or 2 from tier 3 on. Other quests get 0 or 1 at random.
            int challenges = q.Hard ? (tier >= 3 ? 2 : 1) : r.Range(2);
            List<int> conds = new List<int>();
            // Candidates are all conditions Compatible with the quest, kept in Conds order.
            for (int i = 0; i < Conds.Length; i++)
                if (Compatible(q, Conds[i].Id)) conds.Add(Conds[i].Id);
            if (challenges > 0 && conds.Count > 0)
            {
                // C1 is removed before the second draw, which keeps C1 and C2 different as Start
                // requires.
                o.C1 = conds[r.Range(conds.Count)];
                conds.Remove(o.C1);
            }
            if (challenges > 1 && conds.Count > 0)
                o.C2 = conds[r.Range(conds.Count)];
            // A Touch quest picks a random unlocked non-Ocean biome in Biomes order, or Meadows
            // when none is unlocked. Other quests keep a positive biome, and zero or negative
            // becomes 0.
            if (q.Kind == OdynKind.Touch)
            {
                List<int> biomes = new List<int>();
                for (int i = 0; i < Biomes.Length; i++)
                    if (Biomes[i] != Ocean && (allowedMask & Biomes[i]) != 0) biomes.Add(Biomes[i]);
                o.Biome = biomes.Count > 0 ? biomes[r.Range(biomes.Count)] : Meadows;
            }
            else
            {
                o.Biome = q.Biome > 0 ? q.Biome : 0;
            }
            // Counts the conditions actually drawn, which can be fewer than the challenge count
            // when too few were compatible.
            int condCount = (o.C1 != 0 ? 1 : 0) + (o.C2 != 0 ? 1 : 0);
            // The strong roll compares a [0, 1) draw with StrongChance.
            bool strong = r.Value() < StrongChance(tier, q.Hard, condCount);
            List<int> rewards = new List<int>();
            // A reward must match the strong roll and the tier, and item rewards go only to hard
            // quests.
            for (int i = 0; i < Rewards.Length; i++)
                if (Rewards[i].Strong == strong && Rewards[i].MinTier <= tier && (!Rewards[i].Item || q.Hard))
                    rewards.Add(Rewards[i].Id);
            // If that filter leaves nothing, for example a strong roll with no strong reward open
            // for this quest and tier, every non-strong reward becomes a candidate.
            if (rewards.Count == 0)
                for (int i = 0; i < Rewards.Length; i++)
                    if (!Rewards[i].Strong) rewards.Add(Rewards[i].Id);
            // The reward is the last draw, so changing the reward list leaves the earlier choices
            // for a seed unchanged.
            o.Reward = rewards[r.Range(rewards.Count)];
            return o;
        }

        public static float TouchDistance(int tier)
        {
            // 180 m at tier 1 plus 70 m per tier, capped at 650 m: tier 5 gives 460, and tier 8
            // would give 670 and returns 650.
            return Math.Min(650f, 180f + 70f * Math.Max(0, tier - 1));
        }

        public static bool MatchItem(OdynQuest q, string prefab)
        {
            // Only Offer quests match items, and the prefab must equal one of the targets exactly.
            if (q == null || q.Kind != OdynKind.Offer || string.IsNullOrEmpty(prefab)) return false;
            return Array.IndexOf(q.Targets, prefab) >= 0;
        }

        public static bool MatchKill(OdynQuest q, string prefab, int level, int biome, int skill, int dmgMask,
                                     bool victimIsPlayerOrTame)
        {
            // Players and tamed creatures never count as kills.
            if (q == null || victimIsPlayerOrTame) return false;
            switch (q.Kind)
            {
                case OdynKind.Kill:
                    return !string.IsNullOrEmpty(prefab) && Array.IndexOf(q.Targets, prefab) >= 0;
                case OdynKind.KillStar:
                    // Needs a level above 1 and the death biome's bit in the quest's biome.
                    return level > 1 && (biome & q.Biome) != 0;
                case OdynKind.KillSkill:
                    // The skill is compared as invariant text against the target numbers, such as
                    // 7 for SkAxes.
                    return Array.IndexOf(q.Targets, skill.ToString(CultureInfo.InvariantCulture)) >= 0;
                case OdynKind.KillDamage:
                    {
                        int mask;
                        // The first target is parsed as a damage mask, and any shared bit matches,
                        // so a target of 1 matches any hit with the DmgFire bit. An empty or
                        // non-numeric target never matches.
                        return int.TryParse(q.Targets.Length != 0 ? q.Targets[0] : "", NumberStyles.Integer,
                                            CultureInfo.InvariantCulture, out mask) && (dmgMask & mask) != 0;
                    }
                default:
                    return false;
            }
        }

        public static bool TouchHit(OdynState s, float x, float z)
        {
            // Only a running Touch quest can be hit.
            if (s == null || s.Phase != 1) return false;
            OdynQuest q = Quest(s.Quest);
            if (q == null || q.Kind != OdynKind.Touch) return false;
            // Px and Pz are whole numbers, so the mark sits on an integer point, and the distance
            // is measured in XZ only.
            float dx = x - s.Px;
            float dz = z - s.Pz;
            return dx * dx + dz * dz <= TouchRadius * TouchRadius;
        }

        public static bool Participant(float distAtStart, bool contributed)
        {
            // A contribution always counts; otherwise the distance at start must be at most 30 m.
            return contributed || distAtStart <= ParticipantRadius;
        }

        public static bool InStartWindow(OdynState s, long now)
        {
            // True for 20 s after Started, inclusive. Started 0, as in a state decoded from v1,
            // never opens it.
            return s != null && s.Phase == 1 && s.Started > 0L && now >= s.Started && now - s.Started <= StartWindow;
        }

        public static bool TimedOver(long endMs, long nowMs)
        {
            // Zero in either argument means unset and never times out, and equal times are not yet
            // over.
            return endMs > 0L && nowMs > 0L && nowMs > endMs;
        }

        public static bool HeldLink(long untilMs, long nowMs)
        {
            // Held only while now is strictly before the end: 899999 against 900000 holds, 900000
            // does not.
            return untilMs > 0L && nowMs > 0L && nowMs < untilMs;
        }

        public static int Refund(int sent, int took)
        {
            // Returns what was sent but not taken, with took clamped into 0..sent. Examples: 10
            // sent and 4 taken gives 6, 9 taken of 5 gives 0, and −2 taken gives 5.
            return Math.Max(0, sent - Math.Max(0, Math.Min(sent, took)));
        }

        public static bool DamageBreaks(int hitType, bool hasAttacker, float total)
        {
            // Totals at or below 0.1 never break the no-damage condition.
            if (total <= 0.1f) return false;
            switch (hitType)
            {
                // Hit types 1, 2, 16 and 19 always break it, type 0 only with an attacker, and any
                // other type is ignored.
                case 1:
                case 2:
                case 16:
                case 19:
                    return true;
                case 0:
                    return hasAttacker;
                default:
                    return false;
            }
        }

        public static bool TeleportBreaks(bool result, bool distant)
        {
            // Only a teleport that both succeeded and was distant breaks the no-portal condition.
            return result && distant;
        }

        public static int Accept(OdynState s, int seq, int amount)
        {
            // Rejects a null state, a stale seq, a state that is not running and non-positive
            // amounts.
            if (s == null || s.Phase != 1 || s.Seq != seq || amount <= 0) return 0;
            OdynQuest q = Quest(s.Quest);
            // Only Offer quests take items; other kinds move through Progress.
            if (q == null || q.Kind != OdynKind.Offer) return 0;
            // Takes no more than is still needed, and the caller gets the taken count back.
            // Example: need 10 with 7 held and 5 sent takes 3.
            int take = Math.Min(amount, s.Need - s.Have);
            if (take <= 0) return 0;
            s.Have += take;
            // Reaching Need moves to Phase 2, after which further items are refused.
            if (s.Have >= s.Need) s.Phase = 2;
            return take;
        }

        public static bool CanStart(OdynState s, long now)
        {
            // Requires an idle state past its cooldown; now equal to Cooldown is enough.
            return s != null && s.Phase == 0 && now >= s.Cooldown;
        }

        public static bool Start(OdynState s, OdynOffer o, int tier, long now, long deadline, long zUser, long zId,
                                 long px, long pz)
        {
            if (!CanStart(s, now) || o == null) return false;
            OdynQuest q = Quest(o.Quest);
            // The deadline must lie in the future and the reward must exist.
            if (q == null || deadline <= now || Reward(o.Reward) == null) return false;
            // Each condition slot must be empty or hold a known, compatible condition, and C2 must
            // differ from C1.
            if ((o.C1 != 0 && (Cond(o.C1) == null || !Compatible(q, o.C1))) ||
                (o.C2 != 0 && (Cond(o.C2) == null || o.C2 == o.C1 || !Compatible(q, o.C2))))
                return false;
            int need = Need(q, tier);
            // The offered amount must be between 1 and twice the tier's Need. Example: Need 10
            // allows 1 to 20.
            if (o.Need < 1 || o.Need > need * 2) return false;
            s.Phase = 1;
            // Seq increases on every start, so any call still carrying the previous quest's seq is
            // rejected by the seq checks.
            s.Seq++;
            s.Quest = q.Id;
            s.Need = o.Need;
            s.Have = 0;
            s.C1 = o.C1;
            s.C2 = o.C2;
            s.Reward = o.Reward;
            s.Biome = o.Biome;
            s.Tier = tier;
            s.Deadline = deadline;
            s.ZUser = zUser;
            s.ZId = zId;
            s.Px = px;
            s.Pz = pz;
            // Reason is reset so the last quest's end reason does not carry over.
            s.Reason = ReasonNone;
            s.Started = now;
            // Members are cleared here; the chooser overload then adds the first member.
            s.Members.Clear();
            return true;
        }

        public static bool Start(OdynState s, OdynOffer o, int tier, long now, long deadline, long zUser, long zId,
                                 long px, long pz, long chooser)
        {
            // Chooser 0 is refused before any change, so the state stays idle.
            if (chooser == 0L || !Start(s, o, tier, now, deadline, zUser, zId, px, pz)) return false;
            s.Members.Add(chooser);
            return true;
        }

        public static bool IsMember(OdynState s, long pid)
        {
            // pid 0 is never a member.
            return s != null && pid != 0L && s.Members.Contains(pid);
        }

        public static bool JoinOpen(OdynState s, long now)
        {
            // Requires Phase 1 and a time within JoinWindow seconds of Started, both ends
            // inclusive.
            return s != null && s.Phase == 1 && now >= s.Started && now - s.Started <= JoinWindow;
        }

        public static long JoinLeft(OdynState s, long now)
        {
            if (!JoinOpen(s, now)) return 0L;
            // Example: Started 1000 at now 1010 leaves 50 s.
            return JoinWindow - (now - s.Started);
        }

        public static bool Join(OdynState s, int seq, long pid, long now)
        {
            // Refuses a null state, pid 0, a stale seq, a closed window, a duplicate and a group
            // already at MaxMembers.
            if (s == null || pid == 0L || s.Seq != seq || !JoinOpen(s, now) || s.Members.Contains(pid) ||
                s.Members.Count >= MaxMembers)
                return false;
            s.Members.Add(pid);
            return true;
        }

        // 0 = not a member, 1 = left, 2 = left as the last one (quest fails).
        public static int Leave(OdynState s, int seq, long pid, long now)
        {
            // Only a member of a running quest can leave, and the result of Remove doubles as the
            // membership test.
            if (s == null || s.Seq != seq || s.Phase != 1 || !s.Members.Remove(pid)) return 0;
            if (s.Members.Count > 0) return 1;
            // When the last member leaves, the quest fails with ReasonEmpty and the cooldown
            // starts: leaving at 1101 gives Cooldown 2301.
            Fail(s, seq, ReasonEmpty, now);
            return 2;
        }

        public static bool ProgressBy(OdynState s, int seq, int amount, long pid)
        {
            // Membership is checked first, so non-members cannot move progress.
            return IsMember(s, pid) && Progress(s, seq, amount);
        }

        public static int AcceptBy(OdynState s, int seq, int amount, long pid)
        {
            if (!IsMember(s, pid)) return 0;
            return Accept(s, seq, amount);
        }

        public static bool FailBy(OdynState s, int seq, int reason, long now, long pid)
        {
            // Unlike Fail, this acts only in Phase 1, so a finished quest cannot be failed through
            // FailBy.
            return IsMember(s, pid) && s.Phase == 1 && Fail(s, seq, reason, now);
        }

        public static int ClaimBy(OdynState s, int seq, long now, long pid)
        {
            if (!IsMember(s, pid)) return 0;
            return Claim(s, seq, now);
        }

        public static bool Progress(OdynState s, int seq, int amount)
        {
            if (s == null || s.Phase != 1 || s.Seq != seq || amount <= 0) return false;
            OdynQuest q = Quest(s.Quest);
            // Offer quests count items through Accept; a quest id with no table entry still
            // progresses.
            if (q != null && q.Kind == OdynKind.Offer) return false;
            // Progress is capped at Need, and reaching Need moves the state to Phase 2.
            s.Have = Math.Min(s.Need, s.Have + amount);
            if (s.Have >= s.Need) s.Phase = 2;
            return true;
        }

        public static bool Fail(OdynState s, int seq, int reason, long now)
        {
            // Running or finished states can fail; a stale seq does nothing.
            if (s == null || (s.Phase != 1 && s.Phase != 2) || s.Seq != seq) return false;
            s.Phase = 0;
            s.Reason = reason;
            // Every failure starts the full cooldown from now.
            s.Cooldown = now + CooldownSeconds;
            return true;
        }

        public static int Claim(OdynState s, int seq, long now)
        {
            if (s == null || s.Phase != 2 || s.Seq != seq) return 0;
            // The reward is read before the state is cleared and then returned. A result of 0
            // means nothing was claimed.
            int reward = s.Reward;
            s.Phase = 0;
            s.Reason = ReasonDone;
            s.Cooldown = now + CooldownSeconds;
            return reward;
        }

        public static int ClaimFromMinutes(float min)
        {
            // Non-finite input falls back to 900 s.
            if (float.IsNaN(min) || float.IsInfinity(min)) return DefaultClaimSeconds;
            // Clamps to 1..60 minutes and rounds to seconds: 5 gives 300, 0 gives 60, 99 gives
            // 3600.
            return (int)Math.Round(60d * Math.Max(1f, Math.Min(60f, min)));
        }

        public static int PinKind(int phase, bool member, bool touch)
        {
            // Non-members get no pin. A running Touch quest points at its target, other running
            // quests at the stone, and a finished quest at the claim.
            if (!member) return PinNone;
            if (phase == 1) return touch ? PinTarget : PinStone;
            if (phase == 2) return PinClaim;
            return PinNone;
        }

        public static string PinLabel(int kind, string quest)
        {
            // Unknown pin kinds give an empty label, and a missing quest title falls back to
            // generic words.
            switch (kind)
            {
                case PinTarget:
                    return "Odyn: " + (string.IsNullOrEmpty(quest) ? "cel zadania" : quest);
                case PinStone:
                    return "Odyn: " + (string.IsNullOrEmpty(quest) ? "zadanie" : quest) + " (kamień)";
                case PinClaim:
                    return "Hugin: odbierz dar";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Checks claim-minute conversion, pin kinds and labels, and a 900 s claim window through
        /// start, completion and expiry.
        /// </summary>
        internal static bool SelfTest554()
        {
            bool ok = ClaimFromMinutes(15f) == DefaultClaimSeconds && ClaimFromMinutes(5f) == 300 &&
                      ClaimFromMinutes(0f) == 60 && ClaimFromMinutes(99f) == 3600 &&
                      ClaimFromMinutes(float.NaN) == DefaultClaimSeconds;
            ok &= PinKind(1, true, true) == PinTarget && PinKind(1, true, false) == PinStone &&
                  PinKind(2, true, false) == PinClaim && PinKind(0, true, true) == PinNone &&
                  PinKind(1, false, true) == PinNone && PinKind(2, false, false) == PinNone;
            ok &= PinLabel(PinClaim, "x") == "Hugin: odbierz dar" && PinLabel(PinTarget, "Szczyt") == "Odyn: Szczyt" &&
                  PinLabel(PinNone, "x") == "";
            int saved = ClaimSeconds;
            try
            {
                ClaimSeconds = DefaultClaimSeconds;
                OdynOffer offer = new OdynOffer { Quest = 22, Need = 10, C1 = 5, Reward = 2 };
                OdynState s = new OdynState();
                // A claim opened at 1890 with 900 s gets Deadline 2790. Tick at 2490 keeps Phase
                // 2, and Tick at 2791 expires it.
                ok &= Start(s, offer, 2, 1000L, 1900L, 7L, 8L, 0L, 0L, 11L) && Join(s, s.Seq, 22L, 1010L) &&
                      ProgressBy(s, s.Seq, 10, 22L) && OpenClaim(s, 1890L) && s.Deadline == 2790L;
                ok &= !Tick(s, 2490L, true) && s.Phase == 2;
                ok &= Tick(s, 2791L, true) && s.Reason == ReasonUnclaimed && ReasonText(ReasonUnclaimed).Contains("15 minut");
            }
            finally
            {
                ClaimSeconds = saved;
            }
            return ok;
        }

        public static bool OpenClaim(OdynState s, long now)
        {
            // Works only for a finished quest and only once, so a second call leaves the deadline
            // where the first one put it.
            if (s == null || s.Phase != 2 || s.Reason == ReasonClaimOpen) return false;
            s.Reason = ReasonClaimOpen;
            // Deadline is reused as the claim deadline, and Tick reads it while Reason is
            // ReasonClaimOpen.
            s.Deadline = now + ClaimSeconds;
            return true;
        }

        public static long ClaimHoldMs(OdynState s, long zUser, long zId)
        {
            // Non-zero only while the claim is open and for the pentagram identified by the same
            // ZUser and ZId.
            if (s == null || s.Phase != 2 || s.Reason != ReasonClaimOpen || s.ZUser != zUser || s.ZId != zId) return 0L;
            // Deadline is in seconds, and multiplying by 1000 gives milliseconds, so 2190 becomes
            // 2190000.
            return s.Deadline * 1000L;
        }

        public static int LongShotMeters(int tier)
        {
            // The tier is clamped into the table bounds.
            return LongShotByTier[Math.Max(0, Math.Min(tier, LongShotByTier.Length - 1))];
        }

        public static int ParamFor(OdynQuest q, int tier)
        {
            if (q == null) return 0;
            // Only LongShot scales by tier; other kinds use the fixed Param from the table, 1600
            // for quest 59.
            return q.Kind == OdynKind.LongShot ? LongShotMeters(tier) : q.Param;
        }

        public static string WhatFor(OdynQuest q, int tier)
        {
            if (q == null) return "zadanie";
            // The LongShot text is built with the tier's distance instead of the table's fixed
            // What text.
            if (q.Kind == OdynKind.LongShot)
                return "traf wroga strzałą z co najmniej " + LongShotMeters(tier).ToString() + " m";
            return q.What;
        }

        public static bool Tick(OdynState s, long now, bool pentagramAlive)
        {
            // Idle states never change.
            if (s == null || s.Phase == 0) return false;
            if (s.Phase == 2)
            {
                // A finished quest waits without a timer until OpenClaim.
                if (s.Reason != ReasonClaimOpen) return false;
                // Expiry is checked before the pentagram, so a claim that is both late and without
                // its pentagram fails as unclaimed.
                if (now > s.Deadline) return Fail(s, s.Seq, ReasonUnclaimed, now);
                return !pentagramAlive && Fail(s, s.Seq, ReasonGone, now);
            }
            // Same order for running quests: timeout wins over pentagram loss, and now equal to
            // Deadline is still in time.
            if (now > s.Deadline) return Fail(s, s.Seq, ReasonTime, now);
            return !pentagramAlive && Fail(s, s.Seq, ReasonGone, now);
        }

        public static string ReasonText(int reason)
        {
            // Reasons above 100 carry a condition id, so 105 is reported with the name of
            // condition 5.
            if (reason > 100)
            {
                OdynCond c = Cond(reason - 100);
                return c == null ? "złamany warunek" : "złamany warunek: " + c.Name;
            }
            switch (reason)
            {
                case ReasonTime: return "czas pentagramu minął";
                // Minutes come from the current ClaimSeconds by integer division: 300 gives 5, 900
                // gives 15.
                case ReasonUnclaimed: return "minęło " + (ClaimSeconds / 60).ToString() + " minut na odbiór daru";
                case ReasonGone: return "pentagram zniknął";
                case ReasonAbort: return "przerwane";
                case ReasonDone: return "wykonane";
                case ReasonEmpty: return "wszyscy uczestnicy wyszli";
                default: return "";
            }
        }

        public static string Encode(OdynState s)
        {
            // Format v3 is the prefix, 18 numbers in a fixed order, the member count and then the
            // member ids, all joined by '_' in the invariant culture. Decode reads the same order,
            // so a field change must be made in both places.
            StringBuilder sb = new StringBuilder("v3");
            long[] values = { s.Phase, s.Seq, s.Quest, s.Need, s.Have, s.C1, s.C2, s.Reward, s.Biome, s.Tier,
                              s.Reason, s.Deadline, s.ZUser, s.ZId, s.Cooldown, s.Px, s.Pz, s.Started };
            for (int i = 0; i < values.Length; i++)
                sb.Append('_').Append(values[i].ToString(CultureInfo.InvariantCulture));
            // Members beyond MaxMembers are dropped, so the count stays within what Decode
            // accepts.
            int count = Math.Min(MaxMembers, s.Members.Count);
            sb.Append('_').Append(count.ToString(CultureInfo.InvariantCulture));
            for (int i = 0; i < count; i++)
                sb.Append('_').Append(s.Members[i].ToString(CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        public static OdynState Decode(string text)
        {
            OdynState s = new OdynState();
            // Empty input gives an idle state.
            if (string.IsNullOrEmpty(text)) return s;
            string[] parts = text.Trim().Split('_');
            // v2 carries 19 parts (18 fields), and v1 carries 18 parts without Started, which then
            // stays 0. Any other layout gives 0 fields.
            int fields = parts.Length == 19 && parts[0] == "v2" ? 18 : parts.Length == 18 && parts[0] == "v1" ? 17 : 0;
            long members = 0L;
            // v3 needs the member count at index 19, within 0..MaxMembers, and exactly 20 + count
            // parts. Example: a string whose count says 2 but which carries one id has 21 parts
            // instead of 22, so it decodes as idle.
            if (parts.Length >= 20 && parts[0] == "v3" &&
                long.TryParse(parts[19], NumberStyles.Integer, CultureInfo.InvariantCulture, out members) &&
                members >= 0L && members <= MaxMembers && parts.Length == 20L + members)
                fields = 18;
            else if (parts[0] == "v3")
                return s;
            // Unknown prefixes and v1/v2 strings of the wrong length give an idle state.
            if (fields == 0) return s;
            long[] v = new long[18];
            // Any unparsable number discards everything and returns a fresh state rather than a
            // half-filled one.
            for (int i = 0; i < fields; i++)
                if (!long.TryParse(parts[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out v[i]))
                    return new OdynState();
            s.Phase = (int)v[0];
            s.Seq = (int)v[1];
            s.Quest = (int)v[2];
            s.Need = (int)v[3];
            s.Have = (int)v[4];
            s.C1 = (int)v[5];
            s.C2 = (int)v[6];
            s.Reward = (int)v[7];
            s.Biome = (int)v[8];
            s.Tier = (int)v[9];
            s.Reason = (int)v[10];
            s.Deadline = v[11];
            s.ZUser = v[12];
            s.ZId = v[13];
            s.Cooldown = v[14];
            s.Px = v[15];
            s.Pz = v[16];
            s.Started = v[17];
            // members stays 0 for v1 and v2, so those formats never carry members.
            for (int i = 0; i < members; i++)
            {
                long pid;
                if (!long.TryParse(parts[20 + i], NumberStyles.Integer, CultureInfo.InvariantCulture, out pid))
                    return new OdynState();
                // Zero ids and duplicates are dropped, and ids keep the order in which they first
                // appear.
                if (pid != 0L && !s.Members.Contains(pid)) s.Members.Add(pid);
            }
            // Unknown phases are reset to idle.
            if (s.Phase < 0 || s.Phase > 2) s.Phase = 0;
            return s;
        }

        // Seconds spent per biome, stored as "biome:seconds,...".
        public static Dictionary<int, int> ParseStay(string text)
        {
            Dictionary<int, int> d = new Dictionary<int, int>();
            if (string.IsNullOrEmpty(text)) return d;
            // Malformed parts are skipped: no colon, a leading colon, or non-numbers. A repeated
            // biome keeps its last value, and negative seconds become 0.
            foreach (string part in text.Split(','))
            {
                int colon = part.IndexOf(':');
                int biome, seconds;
                if (colon > 0 &&
                    int.TryParse(part.Substring(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out biome) &&
                    int.TryParse(part.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds))
                    d[biome] = Math.Max(0, seconds);
            }
            return d;
        }

        public static string FormatStay(Dictionary<int, int> d)
        {
            // Keys are sorted so the same data always yields the same string.
            List<int> keys = new List<int>(d.Keys);
            keys.Sort();
            StringBuilder sb = new StringBuilder();
            foreach (int k in keys)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(k.ToString(CultureInfo.InvariantCulture)).Append(':')
                  .Append(d[k].ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        public static bool AddStay(Dictionary<int, int> d, int biome, int seconds)
        {
            // Zero or negative input is refused.
            if (biome <= 0 || seconds <= 0) return false;
            int have;
            d.TryGetValue(biome, out have);
            // Returns false once the biome is full, so the caller can tell nothing changed.
            if (have >= StaySeconds) return false;
            // Capped at StaySeconds: 290 plus 25 stores 300.
            d[biome] = Math.Min(StaySeconds, have + seconds);
            return true;
        }

        public static int AllowedMask(Dictionary<int, int> d)
        {
            int mask = 0;
            foreach (KeyValuePair<int, int> kv in d)
                if (kv.Value >= StaySeconds) mask |= kv.Key;
            return mask;
        }

        public static string Clock(long seconds)
        {
            // A negative remaining time shows as 0:00.
            if (seconds < 0L) seconds = 0L;
            // Minutes are not wrapped into hours: 3600 s reads 60:00, and 190 s reads 3:10.
            return (seconds / 60L).ToString(CultureInfo.InvariantCulture) + ":" +
                   (seconds % 60L).ToString("00", CultureInfo.InvariantCulture);
        }

        public static string CondText(OdynState s)
        {
            // Unknown condition ids contribute nothing.
            string c1 = s.C1 != 0 && Cond(s.C1) != null ? Cond(s.C1).Name : "";
            string c2 = s.C2 != 0 && Cond(s.C2) != null ? Cond(s.C2).Name : "";
            // Joins the two with a comma only when both exist.
            if (c1.Length > 0 && c2.Length > 0) return c1 + ", " + c2;
            return c1.Length > 0 ? c1 : c2;
        }

        public static string Line(OdynState s, long now)
        {
            // A null or idle state shows no line.
            if (s == null || s.Phase == 0) return "";
            OdynQuest q = Quest(s.Quest);
            string title = q != null ? q.Title : "zadanie";
            string goal;
            // Finished, Touch and counted goals each get their own text, and Touch shows the
            // chosen biome's name.
            if (s.Phase == 2)
                goal = "wykonane – odbierz u Hugina";
            else if (q != null && q.Kind == OdynKind.Touch)
                goal = "dotknij znaku (" + BiomeName(s.Biome) + ")";
            else
                goal = GoalText(q, s);
            string conds = CondText(s);
            // Conditions appear only when present. The countdown uses Deadline, which after
            // OpenClaim is the claim deadline.
            return "Sieć Odyna: " + title + " " + goal + (conds.Length > 0 ? "  •  " + conds : "") + "  •  " +
                   Clock(s.Deadline - now);
        }

        public static string Describe(OdynState s)
        {
            // Expects a non-null state; an unknown quest id gives an empty string.
            OdynQuest q = Quest(s.Quest);
            OdynReward reward = Reward(s.Reward);
            if (q == null) return "";
            // Shows no amount for Touch quests or a Need of 1. Distance kinds get " N m", and
            // others get " ×N".
            string amount = q.Kind == OdynKind.Touch || s.Need <= 1 ? ""
                          : Meters(q.Kind) ? " " + s.Need.ToString() + " m" : " ×" + s.Need.ToString();
            string conds = CondText(s);
            return "Hugin: " + WhatFor(q, s.Tier) + amount + (conds.Length > 0 ? "  •  warunki: " + conds : "") +
                   (reward != null ? "  •  nagroda: " + reward.Name : "");
        }

        public static bool Meters(OdynKind k)
        {
            // Kinds whose Need is counted in meters.
            return k == OdynKind.Sail || k == OdynKind.Swim || k == OdynKind.CarryUnport;
        }

        public static string GoalText(OdynQuest q, OdynState s)
        {
            if (s == null) return "";
            // Shows Have/Need, with " m" appended for distance kinds, such as 3/10 or 120/600 m.
            string text = s.Have.ToString(CultureInfo.InvariantCulture) + "/" + s.Need.ToString(CultureInfo.InvariantCulture);
            if (q == null || !Meters(q.Kind)) return text;
            return text + " m";
        }

        public static float Progress01(OdynState s)
        {
            if (s == null || s.Need <= 0) return 0f;
            // The ratio is clamped to 0..1, and Need 0 gives 0 instead of dividing by zero.
            return Math.Max(0f, Math.Min(1f, (float)s.Have / s.Need));
        }

        public static OdynView View(bool eikthyr, bool linked, OdynState s, bool mine, long now, int offers)
        {
            // Checks run in priority order: silence, an active quest (even on an unlinked
            // pentagram), the link, the cooldown, and finally whether any offer exists.
            if (!eikthyr) return OdynView.Silent;
            if (s != null && s.Phase != 0)
            {
                // An active quest at another pentagram shows Elsewhere; at this pentagram it shows
                // Quest or Done by phase.
                if (!mine) return OdynView.Elsewhere;
                return s.Phase == 2 ? OdynView.Done : OdynView.Quest;
            }
            if (!linked) return OdynView.NotLinked;
            if (s != null && now < s.Cooldown) return OdynView.Rest;
            if (offers <= 0) return OdynView.NoBiome;
            return OdynView.Choose;
        }

        public static int ChallengeCount(OdynOffer o)
        {
            if (o == null) return 0;
            // Counts the filled condition slots; a null offer counts as none.
            return (o.C1 != 0 ? 1 : 0) + (o.C2 != 0 ? 1 : 0);
        }

        public static string ChallengesText(int n)
        {
            if (n <= 0) return "bez wyzwań";
            if (n == 1) return "1 wyzwanie";
            // Plural rule: a last digit of 2–4 takes one ending, except 12–14, and everything else
            // takes the other. So 2 and 22 get the first ending, 5 and 12 the second.
            int last = n % 10;
            int lastTwo = n % 100;
            return n.ToString(CultureInfo.InvariantCulture) +
                   (last >= 2 && last <= 4 && (lastTwo < 12 || lastTwo > 14) ? " wyzwania" : " wyzwań");
        }

        public static int Difficulty(OdynOffer o)
        {
            OdynQuest q = o != null ? Quest(o.Quest) : null;
            if (q == null) return 1;
            // A hard quest adds 2 and each challenge adds 1, and a Need raised above a Base larger
            // than 1 adds 1 more.
            int d = 1 + (q.Hard ? 2 : 0) + ChallengeCount(o);
            if (o.Need > q.Base && q.Base > 1) d++;
            // The hard bonus is cut back by 1 before clamping to 1..4, so a hard quest adds 1
            // overall. Example: hard, two challenges and a raised need give 1 + 2 + 2 + 1 − 1 = 5,
            // clamped to 4.
            return Math.Max(1, Math.Min(4, d - (q.Hard ? 1 : 0)));
        }

        public static string DifficultyName(int d)
        {
            // Values at or below 1 get the easiest name, and anything above 3 gets the hardest.
            if (d <= 1) return "łatwa";
            if (d == 2) return "średnia";
            if (d == 3) return "trudna";
            return "bardzo trudna";
        }

        public static string GiftHint(int reward)
        {
            OdynReward r = Reward(reward);
            // Unknown rewards count as ordinary gifts.
            return r == null || !r.Strong ? "zwykły dar" : "silny dar";
        }

        // 1 = kept, -1 = broken, 0 = not applicable.
        public static int CondMark(OdynState s, int cond, bool member)
        {
            if (s == null || cond == 0) return 0;
            // After the quest ends, a condition counts as kept unless the end reason is exactly
            // 100 + its id. While the quest runs, members see it as kept and others see it as not
            // applicable.
            if (s.Phase == 0) return s.Reason != 100 + cond ? 1 : -1;
            return member ? 1 : 0;
        }

        public static string ViewTitle(OdynView v)
        {
            switch (v)
            {
                case OdynView.Silent: return "Sieć Odyna milczy";
                case OdynView.NotLinked: return "Pentagram bez połączenia";
                case OdynView.Elsewhere: return "Zadanie trwa gdzie indziej";
                case OdynView.Rest: return "Sieć Odyna odpoczywa";
                case OdynView.Choose: return "Dwie oferty Hugina";
                case OdynView.Done: return "Zadanie wykonane";
                case OdynView.NoBiome: return "Hugin milczy";
                default: return "Sieć Odyna";
            }
        }

        public static string LockText(OdynView v, OdynState s, long now)
        {
            switch (v)
            {
                case OdynView.Silent:
                    return "Kra! Odyn jeszcze nie słucha. Najpierw pokonaj Eikthyra – wtedy kruk zaniesie twoje słowa.";
                case OdynView.NotLinked:
                    return "Ten pentagram nie jest połączony z siecią. Postaw nowy na kamieniu, gdy sieć jest wolna.";
                case OdynView.Elsewhere:
                    {
                        // Shows the other pentagram's quest title with its progress, or its
                        // waiting gift in Phase 2.
                        OdynQuest q = s != null ? Quest(s.Quest) : null;
                        string what = q != null
                            ? "„" + q.Title + "” – " + (s.Phase == 2 ? "wykonane, dar czeka u tamtego Hugina" : GoalText(q, s))
                            : "zadanie";
                        // With a null state the countdown is now − now, which shows 0:00.
                        return "Odyn słucha teraz innego pentagramu: " + what + ".\nKoniec za " +
                               Clock((s != null ? s.Deadline : now) - now) + ".";
                    }
                case OdynView.Rest:
                    return "Kruki odpoczywają po ostatnim zadaniu. Nowe oferty za " +
                           Clock((s != null ? s.Cooldown : now) - now) + ".";
                case OdynView.NoBiome:
                    return "Żaden biom nie jest ci znany dość długo. Pobądź w nim 5 minut, a Hugin znajdzie zadanie.";
                default:
                    return "";
            }
        }

        public static string CardText(OdynOffer o, int idx)
        {
            // The card shows only its index, challenge count and difficulty, not the quest title.
            return (idx == 0 ? "Oferta I" : "Oferta II") + "\n\n" + ChallengesText(ChallengeCount(o)) +
                   "\ntrudność: " + DifficultyName(Difficulty(o));
        }

        public static string MembersText(IList<string> names, long joinLeft)
        {
            StringBuilder sb = new StringBuilder("Uczestnicy (");
            // The count comes first, and a null or empty list reads as nobody.
            sb.Append(names != null ? names.Count : 0).Append("): ");
            if (names == null || names.Count == 0)
            {
                sb.Append("nikt");
            }
            else
            {
                for (int i = 0; i < names.Count; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append(names[i]);
                }
            }
            // joinLeft is the value JoinLeft gives; 0 means joining is closed.
            sb.Append("  •  ").Append(joinLeft > 0L ? "dołączanie jeszcze " + Clock(joinLeft) : "dołączanie zamknięte");
            return sb.ToString();
        }

        public static int Buttons(OdynView v, OdynState s, bool member, long now)
        {
            // During a running quest, members may leave or abort. Non-members may join only while
            // the window is open and there is room.
            if (v == OdynView.Quest)
            {
                if (member) return BLeave | BAbort;
                if (!JoinOpen(s, now) || (s != null && s.Members.Count >= MaxMembers)) return 0;
                return BJoin;
            }
            // For a finished quest, only members see the claim button.
            if (v == OdynView.Done)
                return member ? BClaim : 0;
            return 0;
        }

        public static string CompactLine(OdynState s, long now, int maxChars = 44)
        {
            if (s == null || s.Phase == 0) return "";
            // A finished quest has a fixed short line.
            if (s.Phase == 2) return "Odyn: dar czeka u Hugina";
            OdynQuest q = Quest(s.Quest);
            string goal = q != null && q.Kind == OdynKind.Touch ? "znak" : GoalText(q, s);
            string tail = " " + goal + " • " + Clock(s.Deadline - now);
            string title = q != null ? q.Title : "zadanie";
            // Room left for the title after the fixed prefix and the tail. Example with maxChars
            // 44: the tail " 3/10 • 10:00" is 13 chars, so room = 44 − 6 − 13 = 25.
            int room = maxChars - "Odyn: ".Length - tail.Length;
            // Below 4 characters of room the title is dropped, and when even the tail does not
            // fit, only the goal remains.
            if (room < 4)
            {
                if (("Odyn:" + tail).Length > maxChars) return "Odyn: " + goal;
                return "Odyn:" + tail;
            }
            if (title.Length > room)
                title = title.Substring(0, room - 1).TrimEnd() + "…";
            return "Odyn: " + title + tail;
        }

        public static string ClaimNotice(string name, int reward)
        {
            OdynReward r = Reward(reward);
            // A missing name and an unknown reward fall back to generic words.
            return (string.IsNullOrEmpty(name) ? "Uczestnik" : name) + " odebrał dar Odyna: " +
                   (r != null ? r.Name : "dar") + ".";
        }

        /// <summary>
        /// Checks the CompactLine length limits for every quest at 44 and 30 chars, its fixed
        /// texts, ClaimNotice and the condition names, and runs the ledger self-test.
        /// </summary>
        internal static bool SelfTest539()
        {
            OdynState s = new OdynState { Phase = 1, Quest = 1, Need = 10, Have = 3, Deadline = 1000L };
            string line = CompactLine(s, 400L, 44);
            bool ok = line.StartsWith("Odyn: ", StringComparison.Ordinal) && line.Contains("3/10") &&
                      line.EndsWith("10:00", StringComparison.Ordinal) && line.Length <= 44;
            for (int i = 0; i < Quests.Length; i++)
            {
                s.Quest = Quests[i].Id;
                ok &= CompactLine(s, 400L, 44).Length <= 44 && CompactLine(s, 400L, 30).Length <= 30;
            }
            s.Phase = 2;
            ok &= CompactLine(s, 400L, 44) == "Odyn: dar czeka u Hugina";
            s.Phase = 0;
            ok &= CompactLine(s, 400L, 44) == "";
            ok &= ClaimNotice("Bjørn", 13) == "Bjørn odebrał dar Odyna: " + Reward(13).Name + "." &&
                  ClaimNotice("", 0) == "Uczestnik odebrał dar Odyna: dar.";
            for (int i = 0; i < Conds.Length; i++)
                ok &= Conds[i].Name.IndexOf("lecz", StringComparison.OrdinalIgnoreCase) < 0;
            ok &= OdynOfferLedger.SelfTest();
            return ok;
        }

        /// <summary>
        /// Broad check covering table sizes, a How text for each later kind, membership, the encode
        /// round trip, leaving to empty and malformed decodes. It also covers plurals, views, gift
        /// hints, context eligibility, compatibility, the matching helpers and buttons.
        /// </summary>
        internal static bool SelfTest537()
        {
            bool ok = Quests.Length >= 80 && Conds.Length >= 21 && Rewards.Length >= 15;
            for (int k = (int)OdynKind.LongShot; k <= (int)OdynKind.Climb; k++)
            {
                bool found = false;
                foreach (OdynQuest q in Quests)
                    if ((int)q.Kind == k) found = true;
                ok &= found && How((OdynKind)k).Length > 0;
            }
            OdynState s = new OdynState();
            OdynOffer offer = new OdynOffer { Quest = 22, Need = 10, C1 = 5, Reward = 2 };
            ok &= Start(s, offer, 2, 1000L, 1900L, 1L, 2L, 0L, 0L, 111L) && IsMember(s, 111L) && !IsMember(s, 222L);
            ok &= !ProgressBy(s, s.Seq, 1, 222L) && s.Have == 0 && ProgressBy(s, s.Seq, 1, 111L) && s.Have == 1;
            ok &= !FailBy(s, s.Seq, 105, 1001L, 222L) && s.Phase == 1;
            // A join at 1059 is inside the 60 s window from 1000, while 1061 is outside, and a
            // duplicate join is refused.
            ok &= Join(s, s.Seq, 222L, 1059L) && !Join(s, s.Seq, 333L, 1061L) && !Join(s, s.Seq, 222L, 1010L);
            OdynState back = Decode(Encode(s));
            ok &= back.Members.Count == 2 && back.Members[1] == 222L && Encode(back) == Encode(s) &&
                  Encode(s).StartsWith("v3_", StringComparison.Ordinal);
            // The last member leaving at 1101 fails the quest with ReasonEmpty and Cooldown 1101 +
            // 1200 = 2301.
            ok &= Leave(s, s.Seq, 222L, 1100L) == 1 && Leave(s, s.Seq, 222L, 1100L) == 0 &&
                  Leave(s, s.Seq, 111L, 1101L) == 2 && s.Phase == 0 && s.Reason == ReasonEmpty && s.Cooldown == 2301L;
            // The v3 string declares 2 members but carries one, so it decodes as idle; the v2
            // string has no member section at all.
            ok &= Decode("v3_1_1_1_1_0_0_0_1_0_1_0_9_1_2_0_0_0_5_2_7").Phase == 0 &&
                  Decode("v2_1_3_1_5_2_0_0_1_0_1_0_900_7_9_0_0_0_5").Members.Count == 0;
            ok &= ChallengesText(0) == "bez wyzwań" && ChallengesText(2) == "2 wyzwania" && ChallengesText(5) == "5 wyzwań" &&
                  ChallengesText(12) == "12 wyzwań" && ChallengesText(22) == "22 wyzwania";
            ok &= View(false, true, new OdynState(), false, 0L, 2) == OdynView.Silent &&
                  View(true, true, new OdynState { Cooldown = 50L }, false, 10L, 2) == OdynView.Rest &&
                  View(true, true, new OdynState { Phase = 1 }, false, 10L, 2) == OdynView.Elsewhere &&
                  View(true, true, new OdynState { Phase = 2 }, true, 10L, 2) == OdynView.Done &&
                  View(true, true, new OdynState(), false, 10L, 2) == OdynView.Choose &&
                  View(true, false, new OdynState(), false, 10L, 2) == OdynView.NotLinked;
            ok &= GiftHint(13) == "silny dar" && GiftHint(2) == "zwykły dar" && GearOrder(13, 9, 3).Count >= 20 &&
                  GearOrder(15, 1, 0)[0] == "ArrowFire";
            ok &= !Eligible(Quest(82), 3, 1, 0) && Eligible(Quest(82), 3, 1, CtxNight) &&
                  !Eligible(Quest(83), 3, 1, CtxNight) && Eligible(Quest(83), 3, 1, CtxStorm);
            ok &= !Compatible(Quest(58), CNoDeath) && !Compatible(Quest(85), CNoDamage) && !Compatible(Quest(86), CTorch) &&
                  Compatible(Quest(60), CTorch) && !Compatible(Quest(86), CStayBiome);
            ok &= !Compatible(Quest(63), CTorch) && !Compatible(Quest(64), CTorch);
            ok &= IsParry(1.5f, 0.1f) && !IsParry(1.5f, 0.3f) && LongShotHit(100f, 100) && !LongShotHit(99f, 100) &&
                  IsStormEnv("ThunderStorm") && !IsStormEnv("Clear");
            ok &= KillsInWindow(new float[] { 10f, 12f, 14f, -999f }, 15f, 5f) == 3 &&
                  Math.Abs(NightLeftSeconds(0.8f, 1200f) - 540f) < 0.5f && NightLeftSeconds(0.5f, 1200f) == 0f;
            ok &= MatchWeaponKill(Quest(60), "Torch", "Troll") && !MatchWeaponKill(Quest(60), "Torch", "Neck") &&
                  !MatchSameWeapon(Quest(80), Quest(80).Victims[0], SkUnarmed, SkUnarmed);
            ok &= MembersText(new List<string> { "A" }, 5L).Contains("0:05") &&
                  !CardText(new OdynOffer { Quest = 57 }, 1).Contains(Quest(57).Title) &&
                  MembersOnlyNote.Length > 0;
            OdynState other = new OdynState();
            Start(other, offer, 2, 1000L, 1900L, 1L, 2L, 0L, 0L, 111L);
            ok &= Buttons(OdynView.Quest, other, false, 1010L) == BJoin &&
                  Buttons(OdynView.Quest, other, true, 1010L) == (BLeave | BAbort) &&
                  Buttons(OdynView.Done, other, false, 1010L) == 0;
            return ok;
        }

        /// <summary>
        /// Checks the Offer path through Accept, a v1 decode without Started, the start window, and
        /// the small timer, refund and damage helpers.
        /// </summary>
        internal static bool SelfTest536()
        {
            int ok = 1;
            OdynState s = new OdynState();
            OdynOffer offer = new OdynOffer { Quest = 1, Need = Need(Quest(1), 1), C1 = 0, Reward = 2 };
            ok &= (Quest(1) != null && Quest(1).Kind == OdynKind.Offer &&
                   Start(s, offer, 1, 500L, 1400L, 1L, 2L, 0L, 0L) && s.Started == 500L) ? 1 : 0;
            int need = s.Need;
            // The surplus is not taken: sending need + 7 accepts exactly need, and then Phase 2
            // refuses further items.
            ok &= (Accept(s, s.Seq, need + 7) == need && s.Phase == 2 && s.Have == need && Accept(s, s.Seq, 3) == 0) ? 1 : 0;
            // A stale seq is refused, and an Offer quest cannot move through Progress.
            ok &= (Accept(s, s.Seq + 1, 1) == 0 && !Progress(s, s.Seq, 1)) ? 1 : 0;
            OdynState back = Decode(Encode(s));
            ok &= (back.Started == 500L && Encode(back) == Encode(s)) ? 1 : 0;
            OdynState old = Decode("v1_1_3_1_5_2_0_0_1_0_1_0_900_7_9_0_0_0");
            ok &= (old.Phase == 1 && old.Seq == 3 && old.Started == 0L) ? 1 : 0;
            ok &= (InStartWindow(new OdynState { Phase = 1, Started = 100L }, 110L) &&
                   !InStartWindow(new OdynState { Phase = 1, Started = 100L }, 130L) &&
                   !InStartWindow(old, 100L)) ? 1 : 0;
            ok &= (DamageBreaks(1, true, 5f) && DamageBreaks(2, true, 5f) && !DamageBreaks(3, false, 50f) &&
                   !DamageBreaks(8, false, 5f) && !DamageBreaks(1, true, 0f) && !DamageBreaks(0, false, 5f) &&
                   DamageBreaks(0, true, 5f)) ? 1 : 0;
            ok &= (HeldLink(900000L, 899999L) && !HeldLink(900000L, 900000L) && !HeldLink(0L, 5L) &&
                   !HeldLink(900000L, 0L)) ? 1 : 0;
            ok &= (TimedOver(1000L, 1001L) && !TimedOver(1000L, 1000L) && !TimedOver(0L, 5000L) &&
                   !TimedOver(1000L, 0L)) ? 1 : 0;
            ok &= (Refund(10, 4) == 6 && Refund(5, 5) == 0 && Refund(5, 9) == 0 && Refund(5, -2) == 5) ? 1 : 0;
            ok &= (TeleportBreaks(true, true) && !TeleportBreaks(true, false) && !TeleportBreaks(false, true)) ? 1 : 0;
            return ok != 0;
        }

        /// <summary>
        /// Root self-test covering unique quest ids, a Kill quest from start through claim and
        /// cooldown, the encode round trip, the two sub-tests and the Eikthyr gate in Tier.
        /// </summary>
        internal static bool SelfTest()
        {
            bool ok = Quests.Length >= 25 && Conds.Length >= 15 && Rewards.Length >= 12;
            HashSet<int> ids = new HashSet<int>();
            foreach (OdynQuest q in Quests)
                ok &= ids.Add(q.Id);
            OdynState s = new OdynState { Cooldown = 0L };
            OdynOffer offer = new OdynOffer { Quest = 22, Need = Need(Quest(22), 2), C1 = 1, Reward = 2 };
            ok &= Start(s, offer, 2, 100L, 1000L, 7L, 9L, 0L, 0L) && s.Phase == 1 && s.Need == 10;
            ok &= MatchKill(Quest(22), "Greydwarf", 1, 8, 7, 0, false) && !MatchKill(Quest(22), "Boar", 1, 1, 7, 0, false);
            // A claim at 200 returns reward 2 and sets Cooldown 200 + 1200 = 1400, which CanStart
            // accepts at exactly 1400.
            ok &= Progress(s, s.Seq, 10) && s.Phase == 2 && Claim(s, s.Seq, 200L) == 2 && s.Phase == 0 && s.Cooldown == 1400L;
            ok &= !CanStart(s, 300L) && CanStart(s, 1400L);
            OdynState back = Decode(Encode(s));
            ok &= back.Cooldown == s.Cooldown && back.Seq == s.Seq && back.Reward == s.Reward && Encode(back) == Encode(s);
            ok &= SelfTest536();
            ok &= SelfTest537();
            ok &= Tier(k => k == "defeated_gdking") == 0 &&
                  Tier(k => k == EikthyrKey || k == "defeated_gdking") == 2;
            return ok;
        }

        /// <summary>
        /// Order in which Build lists biomes for a Touch draw, so reordering changes Touch offers
        /// for the same seed.
        /// </summary>
        public static readonly int[] Biomes = { Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean };

        /// <summary>
        /// Tier counts how many of these keys are set, and the first one is also the gate Tier
        /// requires.
        /// </summary>
        public static readonly string[] BossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader"
        };

        /// <summary>
        /// Quest table. Ids must be unique, which SelfTest checks. Lookups search by id, and Offers
        /// builds its pool in this order, so inserting entries shifts which quest a seed draws.
        /// </summary>
        public static readonly OdynQuest[] Quests =
        {
            new OdynQuest(1, OdynKind.Offer, 1, "Raspberry", 10, 2, false, 1, "Dar malin", "złóż maliny w wirze", 0, null, 0),
            new OdynQuest(2, OdynKind.Offer, 1, "LeatherScraps", 8, 2, false, 1, "Dar skóry", "złóż skrawki skóry w wirze", 0, null, 0),
            new OdynQuest(3, OdynKind.Offer, 1, "Feathers", 6, 2, false, 1, "Dar piór", "złóż pióra w wirze", 0, null, 0),
            new OdynQuest(4, OdynKind.Offer, 8, "Thistle", 6, 2, false, 1, "Dar ostu", "złóż oset w wirze", 0, null, 0),
            new OdynQuest(5, OdynKind.Offer, 8, "TrophyGreydwarf", 2, 1, false, 1, "Trofea karłów", "złóż trofea szarych karłów", 0, null, 0),
            new OdynQuest(6, OdynKind.Offer, 2, "Guck", 4, 1, false, 2, "Dar mazi", "złóż maź w wirze", 0, null, 0),
            new OdynQuest(7, OdynKind.Offer, 2, "Bloodbag", 5, 1, false, 2, "Dar krwi", "złóż worki krwi w wirze", 0, null, 0),
            new OdynQuest(8, OdynKind.Offer, 4, "WolfPelt", 3, 1, false, 3, "Wilcze skóry", "złóż wilcze skóry w wirze", 0, null, 0),
            new OdynQuest(9, OdynKind.Offer, 4, "FreezeGland", 3, 1, true, 3, "Gruczoły mrozu", "złóż gruczoły mrozu w wirze", 0, null, 0),
            new OdynQuest(10, OdynKind.Offer, 16, "Cloudberry", 10, 2, false, 4, "Dar moroszki", "złóż moroszki w wirze", 0, null, 0),
            new OdynQuest(11, OdynKind.Offer, 16, "Barley", 10, 3, false, 4, "Dar jęczmienia", "złóż jęczmień w wirze", 0, null, 0),
            new OdynQuest(12, OdynKind.Offer, 512, "RoyalJelly", 4, 1, true, 5, "Mleczko królewskie", "złóż mleczko królewskie w wirze", 0, null, 0),
            new OdynQuest(13, OdynKind.Offer, 1, "Fish1", 1, 0, false, 1, "Okoń dla Odyna", "złów okonia i złóż go w wirze", 0, null, 0),
            new OdynQuest(14, OdynKind.Offer, 8, "Fish2", 1, 0, false, 1, "Szczupak dla Odyna", "złów szczupaka i złóż go w wirze", 0, null, 0),
            new OdynQuest(15, OdynKind.Offer, 2, "Fish5", 1, 0, true, 2, "Ryba trolli", "złów rybę trolli i złóż ją w wirze", 0, null, 0),
            new OdynQuest(16, OdynKind.Offer, 16, "Fish7", 1, 0, true, 4, "Granik", "złów granika i złóż go w wirze", 0, null, 0),
            new OdynQuest(17, OdynKind.Offer, 256, "Fish3,Fish6,Fish8,Fish12", 1, 0, true, 2, "Ryba z oceanu", "złów rybę oceaniczną i złóż ją w wirze", 0, null, 0),
            new OdynQuest(18, OdynKind.Offer, 512, "Fish9", 1, 0, true, 5, "Żabnica", "złów żabnicę i złóż ją w wirze", 0, null, 0),
            new OdynQuest(19, OdynKind.Kill, 1, "Boar", 5, 2, false, 1, "Łowy na dziki", "zabij dziki", 0, null, 0),
            new OdynQuest(20, OdynKind.Kill, 1, "Neck", 5, 2, false, 1, "Łowy na nyksy", "zabij nyksy", 0, null, 0),
            new OdynQuest(21, OdynKind.Kill, 1, "Greyling", 6, 2, false, 1, "Szaraki", "zabij szaraki", 0, null, 0),
            new OdynQuest(22, OdynKind.Kill, 8, "Greydwarf,Greydwarf_Elite,Greydwarf_Shaman", 8, 2, false, 1, "Szare karły", "zabij szare karły", 0, null, 0),
            new OdynQuest(23, OdynKind.Kill, 8, "Skeleton,Skeleton_Poison", 6, 2, false, 1, "Kości", "zabij szkielety", 0, null, 0),
            new OdynQuest(24, OdynKind.Kill, 8, "Troll", 1, 0, true, 2, "Troll", "zabij trolla", 0, null, 0),
            new OdynQuest(25, OdynKind.Kill, 2, "Draugr,Draugr_Elite,Draugr_Ranged", 6, 2, false, 2, "Draugry", "zabij draugry", 0, null, 0),
            new OdynQuest(26, OdynKind.Kill, 2, "Blob,BlobElite", 4, 1, false, 2, "Szlamy", "zabij szlamy", 0, null, 0),
            new OdynQuest(27, OdynKind.Kill, 2, "Leech", 4, 1, false, 2, "Pijawki", "zabij pijawki", 0, null, 0),
            new OdynQuest(28, OdynKind.Kill, 2, "Wraith", 1, 0, true, 3, "Upiór", "zabij upiora", 0, null, 0),
            new OdynQuest(29, OdynKind.Kill, 4, "Wolf", 4, 1, false, 3, "Wilki", "zabij wilki", 0, null, 0),
            new OdynQuest(30, OdynKind.Kill, 4, "Hatchling", 3, 1, false, 3, "Smocze pisklęta", "zabij smocze pisklęta", 0, null, 0),
            new OdynQuest(31, OdynKind.Kill, 4, "Fenring,Fenring_Cultist", 2, 1, true, 3, "Fenringi", "zabij fenringi", 0, null, 0),
            new OdynQuest(32, OdynKind.Kill, 16, "Goblin,GoblinArcher,GoblinBrute,GoblinShaman", 5, 2, false, 4, "Fulingi", "zabij fulingi", 0, null, 0),
            new OdynQuest(33, OdynKind.Kill, 16, "Deathsquito", 4, 1, false, 4, "Komary śmierci", "zabij komary śmierci", 0, null, 0),
            new OdynQuest(34, OdynKind.Kill, 16, "Lox", 1, 1, true, 4, "Loks", "zabij loksa", 0, null, 0),
            new OdynQuest(35, OdynKind.Kill, 512, "Seeker,SeekerBrood", 4, 1, false, 5, "Poszukiwacze", "zabij poszukiwaczy", 0, null, 0),
            new OdynQuest(36, OdynKind.Kill, 512, "Tick", 5, 1, false, 5, "Kleszcze", "zabij kleszcze", 0, null, 0),
            new OdynQuest(37, OdynKind.Kill, 512, "Gjall", 1, 0, true, 6, "Gjall", "zabij gjalla", 0, null, 0),
            new OdynQuest(38, OdynKind.Kill, 256, "Serpent", 1, 0, true, 3, "Wąż morski", "zabij węża morskiego", 0, null, 0),
            new OdynQuest(39, OdynKind.Kill, 32, "Charred_Melee,Charred_Archer,Charred_Mage,Charred_Twitcher", 5, 1, false, 7, "Zwęgleni", "zabij zwęglonych", 0, null, 0),
            new OdynQuest(40, OdynKind.Kill, 32, "Asksvin", 3, 1, true, 7, "Asksviny", "zabij asksviny", 0, null, 0),
            new OdynQuest(41, OdynKind.KillStar, 1, "", 1, 1, false, 1, "Gwiazda Łąk", "zabij wroga z gwiazdką na Łąkach", 0, null, 0),
            new OdynQuest(42, OdynKind.KillStar, 8, "", 1, 1, false, 1, "Gwiazda Lasu", "zabij wroga z gwiazdką w Czarnym Lesie", 0, null, 0),
            new OdynQuest(43, OdynKind.KillStar, 2, "", 1, 1, true, 2, "Gwiazda Bagien", "zabij wroga z gwiazdką na Bagnach", 0, null, 0),
            new OdynQuest(44, OdynKind.KillStar, 4, "", 1, 1, true, 3, "Gwiazda Gór", "zabij wroga z gwiazdką w Górach", 0, null, 0),
            new OdynQuest(45, OdynKind.KillStar, 16, "", 1, 1, true, 4, "Gwiazda Równin", "zabij wroga z gwiazdką na Równinach", 0, null, 0),
            new OdynQuest(46, OdynKind.KillSkill, 0, "8,14", 4, 1, false, 1, "Łucznik Odyna", "zabij wrogów łukiem lub kuszą", 0, null, 0),
            new OdynQuest(47, OdynKind.KillSkill, 0, "5", 4, 1, false, 1, "Włócznia Gungnir", "zabij wrogów włócznią", 0, null, 0),
            new OdynQuest(48, OdynKind.KillSkill, 0, "3", 4, 1, false, 1, "Ciężka ręka", "zabij wrogów maczugą", 0, null, 0),
            new OdynQuest(49, OdynKind.KillSkill, 0, "2", 3, 1, false, 1, "Cichy nóż", "zabij wrogów nożem", 0, null, 0),
            new OdynQuest(50, OdynKind.KillSkill, 0, "7", 4, 1, false, 1, "Topór", "zabij wrogów toporem", 0, null, 0),
            new OdynQuest(51, OdynKind.KillSkill, 0, "11", 2, 1, true, 1, "Gołe pięści", "zabij wrogów bez broni", 0, null, 0),
            new OdynQuest(52, OdynKind.KillDamage, 0, "1", 3, 1, false, 2, "Ogień Surtra", "zabij wrogów ciosem z ogniem", 0, null, 0),
            new OdynQuest(53, OdynKind.KillDamage, 0, "2", 3, 1, false, 3, "Mróz Ymira", "zabij wrogów ciosem z mrozem", 0, null, 0),
            new OdynQuest(54, OdynKind.KillDamage, 0, "4", 3, 1, false, 2, "Jad", "zabij wrogów ciosem z trucizną", 0, null, 0),
            new OdynQuest(55, OdynKind.Touch, -1, "", 1, 0, false, 1, "Wędrówka", "dotknij znaku na mapie i wróć do Hugina", 0, null, 0),
            new OdynQuest(56, OdynKind.Sail, 256, "", 600, 200, false, 2, "Żegluga", "przepłyń łodzią (za sterem)", 0, null, 0),
            new OdynQuest(57, OdynKind.LongShot, 0, "", 1, 0, true, 1, "Oko sokoła", "traf wroga strzałą z co najmniej 100 m", 100, null, 0),
            new OdynQuest(58, OdynKind.FallDeath, 0, "", 1, 0, false, 1, "Lot bez skrzydeł", "zgiń od upadku", 0, null, 0),
            new OdynQuest(59, OdynKind.Burden, 0, "", 1, 0, true, 1, "Juczny koń Odyna", "noś materiały o wadze co najmniej 1600", 1600, null, 0),
            new OdynQuest(60, OdynKind.KillWeapon, 8, "Torch", 1, 0, true, 2, "Pochodnia na trolla", "zabij trolla pochodnią", 0, "Troll", 0),
            new OdynQuest(61, OdynKind.KillWeapon, 0, "FishingRod", 1, 0, true, 1, "Wędkarz wojownik", "zabij wroga wędką", 0, null, 0),
            new OdynQuest(62, OdynKind.KillWeapon, 0, "Hammer", 2, 1, false, 1, "Budowniczy", "zabij wrogów młotkiem budowlanym", 0, null, 0),
            new OdynQuest(63, OdynKind.KillWeapon, 0, "PickaxeAntler,PickaxeBronze,PickaxeIron,PickaxeBlackMetal", 2, 1, false, 1, "Górnik", "zabij wrogów kilofem", 0, null, 0),
            new OdynQuest(64, OdynKind.KillWeapon, 0, "MaceSilver", 3, 1, false, 3, "Frostner", "zabij wrogów Frostnerem", 0, null, 0),
            new OdynQuest(65, OdynKind.KillWeapon, 0, "SledgeDemolisher", 3, 1, false, 5, "Burzyciel", "zabij wrogów Demolisherem", 0, null, 0),
            new OdynQuest(66, OdynKind.KillWeapon, 0, "Torch", 3, 1, false, 1, "Żagiew", "zabij wrogów pochodnią", 0, null, 0),
            new OdynQuest(67, OdynKind.KillWeapon, 0, "Club", 3, 1, false, 1, "Pałka praojców", "zabij wrogów zwykłą pałką", 0, null, 0),
            new OdynQuest(68, OdynKind.KillNaked, 0, "", 2, 1, false, 1, "Nagi wojownik", "zabij wrogów bez żadnej zbroi na sobie", 0, null, 0),
            new OdynQuest(69, OdynKind.MultiKill, 0, "3", 1, 0, true, 1, "Rzeźnia", "zabij 3 wrogów w 5 s", 5, null, 0),
            new OdynQuest(70, OdynKind.KillOnBoat, 0, "", 2, 1, false, 2, "Abordaż", "zabij wrogów, stojąc na łodzi", 0, null, 0),
            new OdynQuest(71, OdynKind.BirdShot, 0, "", 1, 0, false, 1, "Strąć ptaka", "zestrzel strzałą mewę lub kruka", 0, null, 0),
            new OdynQuest(72, OdynKind.EatDistinct, 1, "Raspberry,Honey,Mushroom,CookedMeat,CookedDeerMeat,NeckTailGrilled,FishCooked", 3, 0, false, 1, "Uczta Łąk", "zjedz 3 różne potrawy Łąk", 0, null, 0),
            new OdynQuest(73, OdynKind.EatDistinct, 8, "Blueberries,CarrotSoup,QueensJam,DeerStew,MinceMeatSauce,MushroomYellow,BoarJerky", 3, 0, false, 2, "Uczta Lasu", "zjedz 3 różne potrawy Czarnego Lasu", 0, null, 0),
            new OdynQuest(74, OdynKind.EatDistinct, 4, "Sausages,TurnipStew,BlackSoup,ShocklateSmoothie,Eyescream,OnionSoup,WolfJerky,CookedWolfMeat,SerpentStew,WolfMeatSkewer", 3, 0, false, 3, "Uczta Gór i Bagien", "zjedz 3 różne potrawy Bagien i Gór", 0, null, 0),
            new OdynQuest(75, OdynKind.EatDistinct, 16, "Bread,LoxPie,BloodPudding,FishWraps,CookedLoxMeat,Cloudberry", 3, 0, false, 4, "Uczta Równin", "zjedz 3 różne potrawy Równin", 0, null, 0),
            new OdynQuest(76, OdynKind.FireSurvive, 0, "", 1, 0, true, 1, "Próba Surtra", "płoń bez przerwy 5 s i przeżyj", 5, null, 0),
            new OdynQuest(77, OdynKind.KillAirborne, 0, "", 2, 1, false, 1, "Cios z nieba", "zabij wrogów w powietrzu (w skoku lub spadając)", 0, null, 0),
            new OdynQuest(78, OdynKind.Parry, 0, "", 5, 1, false, 1, "Mur tarczy", "odbij ataki w ostatniej chwili (parowanie)", 0, null, 0),
            new OdynQuest(79, OdynKind.Backstab, 0, "", 3, 0, false, 1, "Cień", "zadaj ciosy w plecy z ukrycia", 0, null, 0),
            new OdynQuest(80, OdynKind.KillSameWeapon, 2, "", 1, 0, true, 2, "Ich własną bronią", "zabij draugra, szkieleta lub fulinga tym rodzajem broni, który on trzyma", 0, "Draugr,Draugr_Elite,Draugr_Ranged,Skeleton,Skeleton_Poison,Goblin,GoblinArcher", 0),
            new OdynQuest(81, OdynKind.CarryUnport, 0, "", 400, 100, false, 2, "Ruda na grzbiecie", "przenieś rudę lub metal (nie przejdą przez portal)", 0, null, 0),
            new OdynQuest(82, OdynKind.NightOut, 0, "", 1, 0, true, 1, "Noc pod gwiazdami", "przetrwaj 4 min nocy poza bazą i bez schronienia", 240, null, CtxNight),
            new OdynQuest(83, OdynKind.KillStorm, 0, "", 3, 1, false, 1, "Gniew Thora", "zabij wrogów w czasie burzy", 0, null, CtxStorm),
            new OdynQuest(84, OdynKind.TombRecover, 0, "", 1, 0, true, 1, "Powrót z Helu", "zgiń i odzyskaj swój nagrobek", 0, null, 0),
            new OdynQuest(85, OdynKind.LowHp, 0, "5", 1, 0, true, 1, "Na krawędzi", "przetrwaj 10 s z najwyżej 5 HP", 10, null, 0),
            new OdynQuest(86, OdynKind.Swim, 0, "", 300, 50, false, 1, "Wpław", "przepłyń wpław", 0, null, 0),
            new OdynQuest(87, OdynKind.Climb, 4, "", 1, 0, false, 3, "Szczyt", "wejdź pieszo na szczyt 150 m nad morzem", 150, null, 0)
        };

        /// <summary>
        /// Condition table, looked up by id through Cond, with a note after each name on how the
        /// condition is detected. Build lists compatible entries in this order before drawing.
        /// </summary>
        public static readonly OdynCond[] Conds =
        {
            new OdynCond(1, "bez obrażeń", "Character.ApplyDamage (postfix) na lokalnym graczu: cios wroga, gracza, wieżyczki lub katapulty z sumą > 0,1 (upadek, pogoda, ogień, trucizna i woda się nie liczą)"),
            new OdynCond(2, "bez Oceanu", "co 0,25 s Player.GetCurrentBiome() == Ocean"),
            new OdynCond(3, "bez jedzenia", "Player.EatFood (postfix) z wynikiem true; zjedzone wcześniej jedzenie zostaje i można je przedłużyć runą"),
            new OdynCond(4, "bez portali", "Player.TeleportTo (postfix) z wynikiem true i distantTeleport (portale i dalekie przeniesienia; drzwi lochów nie)"),
            new OdynCond(5, "bez run i lasek", "tylko czynne działania: rzut runy (MagiaRuneStats.AddCast), rzut runy wiązanej i atak laską (ElementalMagic/BloodMagic); ciężary, kręgi, forma Ansuz i ubytki eitru same nie łamią"),
            new OdynCond(6, "bez tarczy", "co klatkę: wyposażony przedmiot typu Shield"),
            new OdynCond(7, "bez biegu", "co klatkę: Character.IsRunning()"),
            new OdynCond(8, "bez śmierci", "Player.OnDeath (postfix) lokalnego gracza"),
            new OdynCond(9, "bez łodzi", "co 0,25 s: Ship.GetLocalShip() != null albo GetControlledShip()"),
            new OdynCond(10, "bez bloku", "co klatkę: Character.IsBlocking()"),
            new OdynCond(11, "bez skradania", "co klatkę: Character.IsCrouching()"),
            new OdynCond(12, "bez pływania", "co klatkę: Character.IsSwimming()"),
            new OdynCond(13, "bez mikstur", "Player.ConsumeItem (postfix) z wynikiem true dla przedmiotu, który nie jest jedzeniem ani zwojem"),
            new OdynCond(14, "bez łuku", "co 0,25 s: wyposażona broń z umiejętnością Bows albo Crossbows"),
            new OdynCond(15, "bez snu", "co 0,25 s: Player.IsSleeping()"),
            new OdynCond(16, "bez hełmu", "co 0,25 s: wyposażony przedmiot typu Helmet"),
            new OdynCond(17, "jedna broń", "Humanoid.StartAttack (postfix): pierwsza użyta broń (prefab, pięści = brak) zapamiętana; atak inną łamie"),
            new OdynCond(18, "bez zbroi", "co 0,25 s po 20 s od dołączenia: wyposażony hełm, napierśnik, nogawice albo płaszcz"),
            new OdynCond(19, "bez wychodzenia z biomu", "co 0,25 s: biom inny niż przy dołączeniu dłużej niż 5 s z rzędu"),
            new OdynCond(20, "z pochodnią w ręce", "co 0,25 s po 20 s od dołączenia: brak wyposażonej pochodni (Torch) dłużej niż 2 s"),
            new OdynCond(21, "wytrzymałość min. 50%", "co klatkę po 20 s od dołączenia: GetStamina() < 50% GetMaxStamina()")
        };

        /// <summary>
        /// Reward table. Build filters on each entry's Strong flag, MinTier and Item flag, and
        /// draws from the survivors in this order.
        /// </summary>
        public static readonly OdynReward[] Rewards =
        {
            new OdynReward(1, "woda", "Chodzenie po wodzie", "przez 5 min chodzisz po wodzie (kucnięcie = zanurzenie)", 300, false, 1, false),
            new OdynReward(2, "naprawa", "Naprawa", "naprawia i ładuje cały ekwipunek", 0, false, 1, false),
            new OdynReward(3, "oko", "Oko Odyna", "odsłania mapę w promieniu 300 m", 0, false, 1, false),
            new OdynReward(4, "wiatr", "Pomyślny wiatr", "przez 10 min wiatr zawsze w żagiel (tylko łodzie)", 600, false, 1, false),
            new OdynReward(5, "krok", "Lekki krok", "przez 10 min bez obrażeń od upadku i +150 udźwigu", 600, false, 1, false),
            new OdynReward(6, "ymir", "Oddech Ymira", "przez 10 min odporność na zimno, mróz i mokro", 600, false, 1, false),
            new OdynReward(7, "waz", "Sprzymierzony wąż", "przyzywa oswojonego węża morskiego na 10 min (trzeba stać przy głębokiej wodzie)", 600, true, 3, false),
            new OdynReward(8, "lewiatan", "Lewiatan", "przyzywa Lewiatana (chitynowa bestia) na 10 min na głębokiej wodzie", 600, true, 4, false),
            new OdynReward(9, "sojusz", "Sprzymierzeniec", "przyzywa oswojonego stwora (troll, loks albo fenring wg siły świata) na 10 min", 600, true, 2, false),
            new OdynReward(10, "burza", "Wezwanie burzy", "burza z piorunami wokół ciebie na 5 min (wszyscy w promieniu 500 m)", 300, true, 2, false),
            new OdynReward(11, "wzrost", "Dar Freyi", "rośliny w promieniu 30 m dojrzewają od razu", 0, true, 2, false),
            new OdynReward(12, "kruki", "Kruki zwiadowcy", "przez 10 min kruki odsłaniają mapę wokół ciebie (150 m) i 4 punkty 250 m dalej", 600, true, 2, false),
            new OdynReward(13, "orez", "Oręż Odyna", "broń z poziomu świata, najwyższa jakość, podpis „Odyn”", 0, true, 1, true),
            new OdynReward(14, "tarcza", "Tarcza Odyna", "tarcza z poziomu świata, najwyższa jakość, podpis „Odyn”", 0, true, 1, true),
            new OdynReward(15, "kolczan", "Kołczan Odyna", "100 najlepszych strzał z poziomu świata", 0, true, 1, true)
        };

        /// <summary>
        /// Weapon prefab names by world tier, row 1 for tier 1; GearList clamps tiers into these
        /// rows.
        /// </summary>
        public static readonly string[][] GearWeapons =
        {
            new[] { "SwordBronze", "AxeBronze", "MaceBronze", "SpearBronze", "AtgeirBronze" },
            new[] { "SwordIron", "AxeIron", "MaceIron", "AtgeirIron", "BowHuntsman" },
            new[] { "SwordSilver", "MaceSilver", "SpearWolfFang", "BowDraugrFang" },
            new[] { "SwordBlackmetal", "AxeBlackMetal", "AtgeirBlackmetal", "KnifeBlackMetal", "MaceNeedle" },
            new[] { "SwordMistwalker", "THSwordKrom", "AxeJotunBane", "SledgeDemolisher", "BowSpineSnap", "CrossbowArbalest", "SpearCarapace" }
        };

        /// <summary>
        /// Shield rows by tier, clamped the same way as weapons.
        /// </summary>
        public static readonly string[][] GearShields =
        {
            new[] { "ShieldBronzeBuckler" },
            new[] { "ShieldBanded", "ShieldIronTower" },
            new[] { "ShieldSilver" },
            new[] { "ShieldBlackmetal", "ShieldBlackmetalTower" },
            new[] { "ShieldCarapace", "ShieldCarapaceBuckler" }
        };

        /// <summary>
        /// Arrow rows by tier; the first entry of row 1 is what GearOrder(15, 1, 0) returns first.
        /// </summary>
        public static readonly string[][] GearArrows =
        {
            new[] { "ArrowFire" },
            new[] { "ArrowIron", "ArrowPoison" },
            new[] { "ArrowSilver", "ArrowFrost" },
            new[] { "ArrowNeedle", "ArrowObsidian" },
            new[] { "ArrowCarapace" }
        };

        /// <summary>
        /// Quest ids that Eligible never offers, although Quest still finds them.
        /// </summary>
        public static readonly int[] Unreachable = { 61, 62 };

        /// <summary>
        /// Mutable claim window in seconds, read by OpenClaim, TimesLine and ReasonText.
        /// ClaimFromMinutes produces values for it, and the self-tests swap it temporarily.
        /// </summary>
        public static int ClaimSeconds = DefaultClaimSeconds;

        /// <summary>
        /// Long-shot distance in meters, indexed by the tier after clamping, so index 0 covers tier
        /// 0 and below.
        /// </summary>
        public static readonly int[] LongShotByTier = { 50, 50, 60, 70, 85, 100 };

        // Small xorshift generator so offers are reproducible from a seed.
        internal struct Rng
        {
            /// <summary>
            /// Generator state, kept non-zero because xorshift would stay at 0 forever.
            /// </summary>
            private uint _s;

            public Rng(int seed)
            {
                // The seed is XORed with a fixed constant, and a zero result is replaced by 1.
                _s = (uint)(seed ^ -1640531527);
                if (_s == 0u) _s = 1u;
                // One output is discarded before the first draw.
                Next();
            }

            public uint Next()
            {
                // 32-bit xorshift with shifts 13, 17 and 5, whose cycle covers every non-zero
                // state.
                _s ^= _s << 13;
                _s ^= _s >> 17;
                _s ^= _s << 5;
                return _s;
            }

            public int Range(int n)
            {
                // n of 1 or less returns 0 without advancing the state, so a single-item pool does
                // not consume a draw.
                if (n <= 1) return 0;
                // The modulo maps the draw into 0..n−1.
                return (int)(Next() % (uint)n);
            }

            public float Value()
            {
                // The low 24 bits over 2^24 give a float in [0, 1) in exact steps.
                return (Next() & 0xFFFFFFu) / 16777216f;
            }
        }
    }
}
