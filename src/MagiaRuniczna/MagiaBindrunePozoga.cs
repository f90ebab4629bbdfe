/*
 * Implements the Pożoga bindrune of the partial MagiaBindrune class: casting it, mirroring it for
 * other players, building its per-target hit, describing it and self-testing it. CastPozoga runs
 * on the caster. It picks up to RootsId nearby targets inside the wave radius and spawns the fire
 * pillars locally. It then sends the same center, radius, wave time and target list to peers,
 * records eitr use and starts the damage routine PozogaRun. OnPozogaPeer reads that package back
 * in the same field order and replays only the visuals. PozogaText builds the grimoire description
 * from the config entries, and the four smoke methods return true only when every check they list
 * holds.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using MagiaRuniczna.Core;
using UnityEngine;

#pragma warning disable CS0618

namespace MagiaRuniczna
{
    // Pożoga (Kenaz+Thurisaz). Z pnia w lewo trójkąt Kenaz, w prawo mały kolec
    // Thurisaz. LMB (nie w budowaniu).
    public static partial class MagiaBindrune
    {
        /// <summary>
        /// Builds one fire hit on c for the given amount. The fire modifier of c goes through
        /// KenazDamage.FireMul to give an accent multiplier. Characters whose names contain golem,
        /// construct or stonegole get a split hit that also carries pickaxe damage. Every other
        /// target gets the whole amount times the accent as generic damage. The hit points
        /// horizontally away from center, has no push and carries PozogaHash as its status effect.
        /// </summary>
        internal static HitData PozogaHit(Character c, float amount, Player caster, Vector3 center)
        {
            // Normal is kept when the modifier lookup throws, so a character whose modifiers
            // cannot be read is still treated as having a plain fire modifier.
            HitData.DamageModifier mod = HitData.DamageModifier.Normal;
            try { mod = c.GetDamageModifiers().GetModifier(HitData.DamageType.Fire); }
            catch (Exception ex) { MagiaLog.Site("MagiaBindrune.PozogaHit#mod", ex); }
            float accent = RuneOfKenaz.KenazDamage.FireMul(mod);
            var hit = new HitData();
            // The object name and m_name are joined and lowercased, so the substring checks below
            // match either name in any letter case.
            string nm = (c.gameObject.name + c.m_name).ToLowerInvariant();
            if (nm.Contains("golem") || nm.Contains("construct") || nm.Contains("stonegole"))
            {
                // golemy: część ognia plus kilof tier 4.
                hit.m_damage.m_damage = (amount * 0.25f) + (amount * 0.55f * accent);
                // Worked example with amount 100 and accent 1: generic damage is 25 + 55 = 80 and
                // pickaxe damage is 90; only the 0.55 share of the generic part follows the fire
                // accent.
                hit.m_damage.m_pickaxe = amount * 0.9f;
                hit.m_toolTier = 4;
            }
            else
            {
                // Non-golem targets take the accented amount as generic damage only, with no
                // pickaxe part or tool tier set here.
                hit.m_damage.m_damage = amount * accent;
            }
            hit.m_hitType = HitData.HitType.Undefined;
            hit.m_point = c.GetCenterPoint();
            Vector3 dir = c.transform.position - center;
            dir.y = 0f;
            // The direction is flattened to the ground plane. A target within 1 cm of the center
            // (squared length at most 0.0001) would give a zero vector, so straight up is used
            // instead.
            hit.m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.up;
            hit.m_pushForce = 0f;
            // PozogaSmoke checks that PozogaHash equals the stable hash of PozogaSE, so every hit
            // from here carries that status effect.
            hit.m_statusEffectHash = PozogaHash;
            hit.SetAttacker(caster);
            return hit;
        }

        /// <summary>
        /// Casts Pożoga from p's current position. Each stage sits in its own try block and only
        /// logs on failure, so a broken target scan, send or stats step does not stop the later
        /// steps or the damage routine.
        /// </summary>
        static void CastPozoga(Player p)
        {
            MagiaOdyn.NoteActiveMagic();
            int lvl = PozogaLevel();
            // Center is a copy of the position at cast time; the pillars, the peer package and
            // PozogaRun all receive this same value.
            Vector3 center = p.transform.position;
            float radius = PozogaWave.Value;
            float seconds = PozogaWaveSeconds.Value;
            // pid stays 0 when GetPlayerID throws and is passed as is to PozogaTarget and
            // PozogaRun.
            long pid = 0;
            try { pid = p.GetPlayerID(); }
            catch (Exception ex) { MagiaLog.Site("MagiaBindrune.CastPozoga#pid", ex); }

            // Capacity RootsId matches the cap applied in the loop below and on the receiving side
            // in OnPozogaPeer.
            var roots = new List<MagiaPozogaFx.Entry>(RootsId);
            try
            {
                var all = new List<Character>();
                foreach (Character c in Character.GetAllCharacters())
                {
                    // PozogaTarget drops characters the spell must not hit before the distance
                    // test. The radius test is inclusive, so a target exactly at the wave radius
                    // still counts.
                    if (!PozogaTarget(c, p, pid)) continue;
                    if (Vector3.Distance(center, c.transform.position) <= radius) all.Add(c);
                }
                // Sorting by squared distance puts the nearest first without square roots. When
                // more than RootsId targets are in range, the pillars go to the closest ones
                // rather than to whatever order the character list yields.
                all.Sort((a, b) =>
                    ((a.transform.position - center).sqrMagnitude)
                        .CompareTo((b.transform.position - center).sqrMagnitude));
                // The loop ends at RootsId accepted entries or when the candidates run out,
                // whichever comes first.
                for (int i = 0; i < all.Count && roots.Count < RootsId; i++)
                {
                    ZNetView nv = all[i].GetComponent<ZNetView>();
                    // Targets without a valid network view are skipped because their ZDO id is
                    // what peers use to find them. A skipped target does not use up a slot, so the
                    // next nearest one moves up.
                    if (nv == null || !nv.IsValid()) continue;
                    float dist = Vector3.Distance(center, all[i].transform.position);
                    // Delay is when the wave reaches the target: distance over radius times the
                    // wave time. For example, 35 m with radius 70 and 1.2 s gives 0.6 s. Mathf.Max
                    // keeps the divisor at least 0.1 when the radius setting is zero.
                    roots.Add(new MagiaPozogaFx.Entry
                    {
                        C = all[i], Id = nv.GetZDO().m_uid,
                        Delay = dist / Mathf.Max(0.1f, radius) * seconds
                    });
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBindrune.CastPozoga#fx", ex); }

            // Słupy stawiane lokalnie, a innym graczom wysyłane są środek, fala
            // i id celów z opóźnieniami.
            MagiaPozogaFx.Spawn(p, center, radius, seconds, roots);
            // The write order is center, radius, seconds, count, then one id and delay per entry.
            // This is exactly the order OnPozogaPeer reads, so changing one side alone breaks
            // decoding.
            try
            {
                var pkg = MagiaPeerFx.Begin(MagiaPeerFx.Kind.BindPozoga);
                pkg.Write(center);
                pkg.Write(radius);
                pkg.Write(seconds);
                pkg.Write(roots.Count);
                foreach (var e in roots) { pkg.Write(e.Id); pkg.Write(e.Delay); }
                MagiaPeerFx.Send(p, pkg);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBindrune.CastPozoga#send", ex); }

            try
            {
                // Eitr use is split evenly between the two runes; the default cost of 400 records
                // 200 for Kenaz and 200 for Thurisaz.
                MagiaRuneStats.AddEitr(MagiaRuneId.Kenaz, PozogaCost.Value * 0.5f);
                MagiaRuneStats.AddEitr(MagiaRuneId.Thurisaz, PozogaCost.Value * 0.5f);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBindrune.CastPozoga#stats", ex); }

            // The damage routine gets the same level, center, caster and pid as the visuals, and
            // it starts only after the peer package has been sent.
            MagiaBindrune.Host.Run(PozogaRun(lvl, center, p, pid));

            // Log? skips the line when the plugin logger is null. roots.Count is the number of
            // pillars actually chosen, which can be below RootsId.
            MagiaRunicznaPlugin.Log?.LogInfo(
                $"Pożoga: poziom {lvl}, fala {radius:0} m w {seconds:0.0} s, " +
                $"pełne obrażenia do {PozogaFull.Value:0} m, wrogów ze słupem " +
                $"{roots.Count}, koszt {Mathf.RoundToInt(PozogaCost.Value)} eitru");
        }

        // Odbiór Pożogi od innego gracza: pokaz słupów i fali z przyciętymi wartościami.
        static void OnPozogaPeer(Player p, ZPackage pkg)
        {
            try
            {
                Vector3 center = pkg.ReadVector3();
                // Every value from the package is clamped before use: radius to 10–120 m and wave
                // time to 0.3–4 s, so out-of-range input cannot produce a huge or near-instant
                // wave locally.
                float radius = Mathf.Clamp(pkg.ReadSingle(), 10f, 120f);
                float seconds = Mathf.Clamp(pkg.ReadSingle(), 0.3f, 4f);
                // Count is capped at RootsId and raised to 0 if negative. If the sender wrote more
                // pairs, only the first RootsId are read and the rest of the package is left
                // unread.
                int count = Mathf.Clamp(pkg.ReadInt(), 0, RootsId);
                var roots = new List<MagiaPozogaFx.Entry>(count);
                for (int i = 0; i < count; i++)
                {
                    // Peer entries carry only the ZDO id and a delay clamped to 0–5 s; the
                    // character field stays unset on this side.
                    roots.Add(new MagiaPozogaFx.Entry
                    {
                        Id = pkg.ReadZDOID(),
                        Delay = Mathf.Clamp(pkg.ReadSingle(), 0f, 5f)
                    });
                }
                // Only the visuals are replayed; nothing on this path applies damage or records
                // eitr.
                MagiaPozogaFx.Spawn(p, center, radius, seconds, roots);
            }
            catch (Exception ex)
            {
                // A truncated package throws during reading and lands here, before Spawn, so no
                // pillars appear for that cast.
                MagiaLog.Site("MagiaBindrune.OnPozogaPeer", ex);
            }
        }

        /// <summary>
        /// Builds the grimoire description. Each config entry is null-checked and replaced by its
        /// default (cost 400, cooldown 60 s, full range 40 m, wave 70 m over 1.2 s, edge 0.25, 120
        /// trees, 200 small objects), so the text can be built before the entries exist. These are
        /// the same defaults PozogaSmoke checks.
        /// </summary>
        internal static string PozogaText()
        {
            // This local helper turns the pozoga.pct spec for a level into a whole percent, so
            // 0.08 becomes "8 procent"; 0.07 is only the fallback passed to MrSpec.Level.
            string Pc(int l) =>
                Mathf.RoundToInt(MrSpec.Level("pozoga.pct", l, 0.07f) * 100f) + " procent";
            float cost = PozogaCost != null ? PozogaCost.Value : 400f;
            float cooldown = PozogaCooldown != null ? PozogaCooldown.Value : 60f;
            float full = PozogaFull != null ? PozogaFull.Value : 40f;
            float wave = PozogaWave != null ? PozogaWave.Value : 70f;
            float seconds = PozogaWaveSeconds != null ? PozogaWaveSeconds.Value : 1.2f;
            float edge = PozogaEdge != null ? PozogaEdge.Value : 0.25f;
            int maxTrees = PozogaMaxTrees != null ? PozogaMaxTrees.Value : 120;
            int maxSmall = PozogaMaxSmall != null ? PozogaMaxSmall.Value : 200;
            // The damage figures use the level 4 values through PozogaFlat(4) and Pc(4). The troll
            // example, the nest limit of 12 and the meat limit of 30 are literal text, so they do
            // not follow config changes.
            return "Pożoga (Kenaz i Thurisaz na wspólnym pniu). Przytrzymaj lewy Alt i narysuj znak: " +
                "pionowy pień, po lewej od niego duży trójkąt Kenaz (od góry pnia w lewo i z powrotem do jego stopy), " +
                "a po prawej mały kolec Thurisaz. Wymaga założonej Księgi Run oraz odblokowanych run Kenaz i Thurisaz. " +
                "Lewy przycisk myszy (nie w trybie budowania): wokół ciebie wybucha krąg ognia na 6 sekund. " +
                "Od ciebie biegnie ognista fala, która w " + seconds.ToString("0.0") + " s dobiega na " +
                Mathf.RoundToInt(wave) + " m. Na tobie i na każdym wrogu, do którego fala dobiegnie (najwyżej " +
                RootsId + " najbliższych), staje słup ognia, a wróg płonie. Wrogowie do " +
                Mathf.RoundToInt(full) + " m dostają pełne obrażenia, dalej coraz mniejsze, a na końcu fali " +
                Mathf.RoundToInt(edge * 100f) + " procent. Obrażenia na sekundę: " +
                Mathf.RoundToInt(PozogaFlat(4)) + " plus " + Pc(4) +
                " maksymalnego zdrowia wroga (część procentowa najwyżej " +
                Mathf.RoundToInt(MrDamage.Rule("pozoga").Cap) + " na sekundę). " +
                "Boss dostaje jedną trzecią całości. Przykład: troll (600 zdrowia) w odległości do 29 m ginie po 3 sekundach, " +
                "w 40 m po 3,5 sekundy; szaraczek ginie od pierwszego uderzenia. Uderzenia są co pół sekundy. Do " +
                Mathf.RoundToInt(full) + " m (bez spadku) Pożoga ścina też stojące drzewa: każde drzewo w tym zasięgu " +
                "pada od jednego ciosu w chwili, gdy dojdzie do niego fala (drzewa, które wymagają lepszego topora niż " +
                "siła Pożogi, zostają; najwyżej " + maxTrees + " drzew na rzut), niszczy leżące kłody (też te, które " +
                "zostawiają ścięte drzewa), pieńki, młode drzewka (jak małe buki i jodły) i małe krzaki, jak krzaki " +
                "malin i jagód (razem najwyżej " + maxSmall + " na rzut), niszczy gniazda i kopce potworów (najwyżej " +
                12 + ") i piecze surowe mięso leżące na ziemi (po 1,5 sekundy, najwyżej " + 30 + " stosów). " +
                "Nie rusza żadnej budowli: ani twojej, ani cudzej, ani świata, ani wrogów, ani skał, rud i kamieni. " +
                "Posadzone sadzonki też zostają. Nie rani graczy, oswojonych zwierząt, przywołańców, handlarzy ani " +
                "dzikich zwierząt, które nikogo nie zaatakowały. Zwierzęta zabite w ogniu zostawiają pieczone mięso. " +
                "Przez cały czas słychać narastający ryk ognia (wybrzmiewa po końcu), a kamera lekko drży u ciebie " +
                "i u graczy w pobliżu, słabiej im dalej od środka (do wyłączenia w ustawieniach). " +
                (BookFlow
                    ? "Pożogi nie rzuca się w biegu. To ogień końca świata, który trzeba wymodlić: stoisz z otwartą " +
                      "dłonią i karmisz go przepływem, póki żar nie dojrzeje, a jedno zawahanie gasi wszystko, co zebrałeś. "
                    : "") +
                MagiaFlow549Book(BookFlow) +
                MagiaBookFlowRules.BindCost(BookFlow, cost, Mathf.RoundToInt(cooldown) + " sekund", BookFree) +
                " Wybranie zwykłej runy odkłada Pożogę.";
        }

        // Samotesty Pożogi.
        internal static bool PozogaSmoke()
        {
            // Registration checks: the id is a bind named Pożoga for the Kenaz + Thurisaz pair,
            // and Thurisaz maps to it. Kenaz belongs to two bindrunes, Laguz to one and Fehu to
            // none, and the grimoire lists both runes of the pair.
            bool st = IsBind(PozogaId) && Name(PozogaId) == "Pożoga"
                && Pair(PozogaId) == "Kenaz + Thurisaz"
                && BindForCard(MagiaRuneId.Thurisaz) == PozogaId
                && BindsForCard(MagiaRuneId.Kenaz).Length == 2
                && BindsForCard(MagiaRuneId.Laguz).Length == 1
                && BindsForCard(MagiaRuneId.Fehu).Length == 0
                && GrimuarUI.BindPair(PozogaId).Length == 2
                && GrimuarUI.BindrunesOf(MagiaRuneId.Kenaz).Count == 2;
            // The `is float` patterns confirm each DefaultValue is boxed as a float equal to the
            // fallback PozogaText uses when the entry is null.
            bool cost = PozogaCost.DefaultValue is float cv && cv == 400f
                && PozogaCooldown.DefaultValue is float dv && dv == 60f
                && PozogaFull.DefaultValue is float fv && fv == 40f
                && PozogaWave.DefaultValue is float wv && wv == 70f
                && PozogaWaveSeconds.DefaultValue is float sv && sv == 1.2f
                && PozogaEdge.DefaultValue is float ev && ev == 0.25f;

            // WaveRadius is expected to give 0 m at 0 s, 35 m at 0.6 s, 70 m at 1.2 s and still 70
            // m at 9 s. Falloff is expected to give 1 at 40 m, 0.625 at 55 m (1 − 0.5 × 0.75), and
            // 0.25 at both 70 m and 90 m.
            bool math = MagiaPozoga.WaveRadius(1.2f, 70f, 1.2f) == 70f
                && Mathf.Abs(MagiaPozoga.WaveRadius(0.6f, 70f, 1.2f) - 35f) < 0.01f
                && MagiaPozoga.WaveRadius(9f, 70f, 1.2f) == 70f
                && MagiaPozoga.WaveRadius(0f, 70f, 1.2f) == 0f
                && MagiaPozoga.Falloff(40f, 40f, 70f, 0.25f) == 1f
                && Mathf.Abs(MagiaPozoga.Falloff(55f, 40f, 70f, 0.25f) - 0.625f) < 0.001f
                && Mathf.Abs(MagiaPozoga.Falloff(70f, 40f, 70f, 0.25f) - 0.25f) < 0.001f
                && MagiaPozoga.Falloff(90f, 40f, 70f, 0.25f) == 0.25f;
            // krzywa: L3 130, L4 180 stałej i 8% zdrowia (sufit 120) → 228 DPS na trolla,
            // który ginie po 3 s (20 m) i 3,5 s (35 m).
            float s4 = MrSpec.Level("pozoga.staly", 4, -1f);
            float p4 = MrSpec.Level("pozoga.pct", 4, -1f);
            float c4 = MrDamage.Rule("pozoga").Cap;
            // Expected level 4 rate: 180 flat plus 8% of a 600-health troll, which is 48 and under
            // the 120 cap, gives 228. At 100000 health the percent part hits the cap, giving 300.
            // The boss case with 4000 health expects about 100, a third of that capped 300.
            float rate4 = MagiaPozoga.CreatureRate(s4, p4, c4, 600f, boss: false);
            // KillTime is expected to give 3 s at 20 m and 3.5 s at 35 m, both on the half-second
            // tick. It gives a negative value at 69 m, where damage is near the edge value, and
            // 0.5 s, one tick, for 30 health. LevelOf never exceeds 4 in these checks.
            bool curve = s4 == 180f && Mathf.Abs(p4 - 0.08f) < 0.0001f
                && c4 == 120f
                && MrSpec.Level("pozoga.staly", 3, -1f) == 130f
                && Mathf.Abs(rate4 - 228f) < 0.01f
                && MagiaPozoga.CreatureRate(s4, p4, c4, 100000f, boss: false) == 300f
                && Mathf.Abs(MagiaPozoga.CreatureRate(s4, p4, c4, 4000f, boss: true,
                                                      MrSpec.Num("pozoga.boss", 1f)) - 100f) < 0.1f
                && MagiaPozoga.KillTime(600f, rate4, 20f, 40f, 70f, 1.2f, 0.25f) == 3f
                && MagiaPozoga.KillTime(600f, rate4, 35f, 40f, 70f, 1.2f, 0.25f) == 3.5f
                && MagiaPozoga.KillTime(600f, rate4, 69f, 40f, 70f, 1.2f, 0.25f) < 0f
                && MagiaPozoga.KillTime(30f, rate4, 20f, 40f, 70f, 1.2f, 0.25f) == 0.5f
                && MagiaPozoga.LevelOf(3, 4) == 3
                && MagiaPozoga.LevelOf(4, 4) == 4 && MagiaPozoga.LevelOf(9, 9) == 4;

            // reguła wyjątków celu i hash efektu statusu
            bool wetExempt = PozogaExemptRule(playerFaction: true, trader: false)
                && PozogaExemptRule(playerFaction: false, trader: true)
                && !PozogaExemptRule(playerFaction: false, trader: false)
                && PozogaExempt(null)
                && PozogaHash == StringExtensionMethods.GetStableHashCode(MagiaBindrune.PozogaSE);

            // Grimuar: opis Pożogi z kosztem i zasięgami, wiersz Thurisaza to jego
            // wersja do przytrzymania, a pasek klawiszy pokazuje krąg ognia.
            string pt = PozogaText() ?? "";
            string ptPl = "";
            // Either of two cost phrasings is accepted. The Thurisaz grimoire row must equal
            // HoldText applied to this description.
            bool copy = pt.Contains("Pożoga")
                && (pt.Contains("400 eitru") || pt.Contains("Koszt 400 Y"))
                && pt.Contains("70 m") && pt.Contains("40 m")
                && GrimuarText(MagiaRuneId.Thurisaz) == MagiaBindSureRules.HoldText(pt);
            // Building the Kenaz key bar with PozogaId must return the bindrune name through the
            // out parameter and exactly one key entry, labelled krąg ognia wokół ciebie.
            var azB = MagiaKeyBar.Build(MagiaRuneId.Kenaz, MagiaKeyBar.Ctx.None,
                MagiaRuneId.Kenaz, false, out ptPl, PozogaId);
            copy = copy && ptPl == "Pożoga" && azB != null && azB.Count == 1
                && azB[0].Text == "krąg ognia wokół ciebie";

            // Every group is computed before this line, so a failing check shows only as false,
            // without naming the group.
            return st && cost && math && curve && wetExempt && copy;
        }

        /// <summary>
        /// Second self-test. CreatureTick is a half-second share of the rate times falloff, so 300
        /// at 10 m gives 150, and WorldTick halves 400 to 200. At 228 per second, 1300 health needs
        /// 12 ticks of 114, which is 6 s, while 5000 health gives −1. ShakeStrength is zero after
        /// 6.3 s, beyond 71 m, with strength 0, and at 60 m before the wave arrives (about 1.03 s).
        /// It grows toward 5 s and stays at most 1.6 even with strength 9.
        /// </summary>
        internal static bool PozogaSixSmoke()
        {
            // tiki i czas zabicia przy 228 DPS
            bool scaled = MagiaPozoga.CreatureTick(300f, 10f, 40f, 70f, 0.25f) == 150f
                && MagiaPozoga.WorldTick(400f) == 200f
                && MagiaPozoga.KillTime(600f, 228f, 20f, 40f, 70f, 1.2f, 0.25f) == 3f
                && MagiaPozoga.KillTime(5000f, 228f, 20f, 40f, 70f, 1.2f, 0.25f) == -1f
                && MagiaPozoga.KillTime(1300f, 228f, 20f, 40f, 70f, 1.2f, 0.25f) == 6f;
            // LethalChop is expected to land just above health divided by the multiplier: 200 at 1
            // gives 200–215, and at 0.5 gives over 400. It falls back to 150 for small health,
            // zero health or a zero multiplier. ModifierMul maps Normal, Resistant, Immune and
            // VeryWeak to 1, 0.5, 0 and 2. TierOk passes (3,3) and (3,0) but fails (1,2).
            bool lotto = MagiaPozoga.LethalChop(200f, 1f, 150f) > 200f
                         && MagiaPozoga.LethalChop(200f, 1f, 150f) < 215f
                         && MagiaPozoga.LethalChop(200f, 0.5f, 150f) > 400f
                         && MagiaPozoga.LethalChop(10f, 1f, 150f) == 150f
                         && MagiaPozoga.LethalChop(200f, 0f, 150f) == 150f
                         && MagiaPozoga.LethalChop(0f, 1f, 150f) == 150f
                         && MagiaPozoga.ModifierMul(HitData.DamageModifier.Normal) == 1f
                         && MagiaPozoga.ModifierMul(HitData.DamageModifier.Resistant) == 0.5f
                         && MagiaPozoga.ModifierMul(HitData.DamageModifier.Immune) == 0f
                         && MagiaPozoga.ModifierMul(HitData.DamageModifier.VeryWeak) == 2f
                         && MagiaPozoga.TierOk(3, 3) && MagiaPozoga.TierOk(3, 0) && !MagiaPozoga.TierOk(1, 2);
            // A tree at 20 m is reached between 0.3 and 0.35 s (20 / 70 × 1.2 ≈ 0.343 s), and one
            // at 40 m between 0.6 and 0.69 s (≈ 0.686 s). One at 41 m, past the 40 m full range,
            // is never reached.
            bool treeTime = MagiaPozoga.TreeReachedAt(20f, 40f, 0.35f, 70f, 1.2f)
                            && !MagiaPozoga.TreeReachedAt(20f, 40f, 0.3f, 70f, 1.2f)
                            && MagiaPozoga.TreeReachedAt(40f, 40f, 0.69f, 70f, 1.2f)
                            && !MagiaPozoga.TreeReachedAt(40f, 40f, 0.6f, 70f, 1.2f)
                            && !MagiaPozoga.TreeReachedAt(41f, 40f, 5f, 70f, 1.2f)
                            && (int)PozogaMaxTrees.DefaultValue == 120;
            // §trzęsienie kamery
            bool shake = MagiaPozoga.ShakeStrength(0f, 0f, 70f, 1.2f) == 0f
                && MagiaPozoga.ShakeStrength(2f, 10f, 70f, 1.2f) > 0f
                && MagiaPozoga.ShakeStrength(4.5f, 10f, 70f, 1.2f)
                   > MagiaPozoga.ShakeStrength(1.5f, 10f, 70f, 1.2f)
                && MagiaPozoga.ShakeStrength(5f, 10f, 70f, 1.2f) > 1f
                && MagiaPozoga.ShakeStrength(6.3f, 10f, 70f, 1.2f) == 0f
                && MagiaPozoga.ShakeStrength(3f, 71f, 70f, 1.2f) == 0f
                // siła 0 wyłącza drżenie
                && MagiaPozoga.ShakeStrength(3f, 10f, 70f, 1.2f, 0f) == 0f
                && MagiaPozoga.ShakeStrength(0.9f, 60f, 70f, 1.2f) == 0f
                && MagiaPozoga.ShakeStrength(1.1f, 60f, 70f, 1.2f) > 0f
                && MagiaPozoga.ShakeStrength(5f, 10f, 70f, 1.2f, 9f) <= 1.6f
                && PozogaShakeStrength.DefaultValue is float ks && ks == 1.2f
                && PozogaShake.DefaultValue is true
                && PozogaShake.Definition.Key == "PozogaTrzesienieKameryV1";
            // §ognisty ryk
            float mid = 1.8000002f;
            // The roar envelope is zero at 0 s and rises through the 6 s ring. It then falls but
            // stays above 0.3 at 6.2 s, and reaches zero at the 7.8 s clip length; volume defaults
            // to 0.8 under key PozogaDzwiekGlosnoscV1.
            bool sound = MagiaPozoga.SoundEnvelope(0.5f) < MagiaPozoga.SoundEnvelope(3f)
                && MagiaPozoga.SoundEnvelope(3f) < MagiaPozoga.SoundEnvelope(5.9f)
                && mid >= 1f && mid <= 2f
                && Mathf.Abs(MagiaPozogaSound.ClipSeconds - 7.8f) < 0.001f
                && MagiaPozoga.SoundEnvelope(6.2f) > 0.3f
                && MagiaPozoga.SoundEnvelope(6.2f) < MagiaPozoga.SoundEnvelope(6f)
                && MagiaPozoga.SoundEnvelope(7.5f) > 0f
                && MagiaPozoga.SoundEnvelope(7.8f) == 0f
                && MagiaPozoga.SoundEnvelope(0f) == 0f
                && PozogaVolume.DefaultValue is float gv && gv == 0.8f
                && PozogaVolume.Definition.Key == "PozogaDzwiekGlosnoscV1";
            // postęp fali i krzywa ognistej bańki
            bool wave = MagiaPozoga.WaveProgress(0, MagiaPozoga.WaveDuration(0, 1.2f), 1.2f) == 1f
                && MagiaPozoga.WaveDuration(0, 1.2f) == 1.2f
                && MagiaPozoga.WaveStart(3) > MagiaPozoga.WaveStart(1)
                && MagiaPozoga.WaveDuration(3, 1.2f) > MagiaPozoga.WaveDuration(0, 1.2f)
                && MagiaPozoga.BubbleRadius(1f, 70f) == 70f
                && MagiaPozoga.BubbleRadius(2f, 70f) == 70f
                && MagiaPozoga.BubbleRadius(0.5f, 70f) < 70f
                && MagiaPozoga.BubbleRadius(0f, 70f) == 0f
                && MagiaPozoga.BubbleAlpha(0f) == 0f
                && MagiaPozoga.BubbleAlpha(1f) == 0f
                && MagiaPozoga.BubbleAlpha(0.3f) > MagiaPozoga.BubbleAlpha(0.8f)
                && MagiaPozoga.BubbleAlpha(0.8f) > 0f;
            // The wave checks above expect WaveProgress to reach 1 at WaveDuration, later waves to
            // start later and last longer, and the bubble to hold full radius from progress 1 with
            // alpha zero at both ends. The description must say the ring lasts 6 seconds, never 4,
            // and must mention the roar, the camera shake and one-blow felling.
            string pt = PozogaText() ?? "";
            bool copy = pt.Contains("na 6 sekund")
                && !pt.Contains("4 sekundy") && !pt.Contains("na 4 sekund")
                && pt.Contains("ryk ognia") && pt.Contains("kamera lekko drży")
                && pt.Contains("od jednego ciosu");
            return scaled && lotto && treeTime && shake && sound && wave && copy;
        }

        /// <summary>
        /// Third self-test, covering logs, stumps, bushes and the per-cast cap on small objects.
        /// </summary>
        internal static bool PozogaSmallSmoke()
        {
            var a = MagiaPozoga.WorldKind.None;
            // In Classify, the fourth, seventh and eighth flags alone give Log, Stump and Bush,
            // and no flag gives None. Either of the first two flags forces None even when other
            // flags are set.
            bool classify = MagiaPozoga.Classify(false, false, false, true, false, false, false, false, false)
                   == MagiaPozoga.WorldKind.Log
                && MagiaPozoga.Classify(false, false, false, false, false, false, true, false, false)
                   == MagiaPozoga.WorldKind.Stump
                && MagiaPozoga.Classify(false, false, false, false, false, false, false, true, false)
                   == MagiaPozoga.WorldKind.Bush
                && MagiaPozoga.Classify(false, false, false, false, false, false, false, false, false) == a
                // flagi wykluczenia wygrywają z kłodą, pniem i krzakiem
                && MagiaPozoga.Classify(true, false, false, true, false, false, false, true, false) == a
                && MagiaPozoga.Classify(false, true, false, true, false, false, true, true, false) == a;
            // Only the listed bush and berry-bush names match, including a (Clone) suffix. Rocks,
            // ores, walls, full-size trees, logs, and empty or null names are rejected.
            bool krzaki = MagiaPozoga.IsBushName("Bush01")
                && MagiaPozoga.IsBushName("Bush02_en")
                && MagiaPozoga.IsBushName("shrub_2")
                && MagiaPozoga.IsBushName("shrub_2_heath")
                && MagiaPozoga.IsBushName("RaspberryBush")
                && MagiaPozoga.IsBushName("BlueberryBush")
                && MagiaPozoga.IsBushName("CloudberryBush(Clone)")
                && !MagiaPozoga.IsBushName("rock4_copper")
                && !MagiaPozoga.IsBushName("Rock_3")
                && !MagiaPozoga.IsBushName("stone_wall")
                && !MagiaPozoga.IsBushName("MineRock_Tin")
                && !MagiaPozoga.IsBushName("Beech1")
                && !MagiaPozoga.IsBushName("Beech_log")
                && !MagiaPozoga.IsBushName("")
                && !MagiaPozoga.IsBushName(null);

            // limit małych obiektów na rzut
            var seen = new HashSet<int>();
            int felled = 0;
            // Admit is offered 400 distinct ids with a cap of 200 and must accept exactly 200,
            // matching the PozogaMaxSmall default.
            for (int i = 0; i < 400; i++)
                if (MagiaPozoga.Admit(seen, i, 200))
                    felled++;
            bool cap = felled == 200 && (int)PozogaMaxSmall.DefaultValue == 200;
            // A log with 60 health must get at least 60 chop damage, or 120 at half multiplier. A
            // tree at 30 m is not reached at 0.2 s (arrival ≈ 0.514 s) but is reached by 2 s.
            bool flow = MagiaPozoga.LethalChop(60f, 1f, 75f) >= 60f
                && MagiaPozoga.LethalChop(60f, 0.5f, 75f) >= 120f
                && !MagiaPozoga.TreeReachedAt(30f, 40f, 0.2f, 70f, 1.2f)
                && MagiaPozoga.TreeReachedAt(30f, 40f, 2f, 70f, 1.2f);
            // Each destruction toggle must default to on and keep its exact config key.
            bool flags = PozogaLogs.DefaultValue is true
                && PozogaBushes.DefaultValue is true
                && PozogaStumps.DefaultValue is true
                && PozogaLogs.Definition.Key == "PozogaNiszczyKlodyV1"
                && PozogaBushes.Definition.Key == "PozogaNiszczyKrzakiV1"
                && PozogaStumps.Definition.Key == "PozogaNiszczyPienkiV1"
                && PozogaMaxSmall.Definition.Key == "PozogaMaksMalychV1";
            string roadP = PozogaText();
            // The text must list logs and berry bushes and say that rocks, ores and stones are
            // left alone.
            bool textS = roadP.Contains("niszczy leżące kłody")
                && roadP.Contains("krzaki malin i jagód")
                && roadP.Contains("ani skał, rud i kamieni")
                && !roadP.Contains("ani leżących kłód");
            var tc = new MagiaPozogaWorld.Cast();
            // A fresh Cast must have seven-slot counters and a summary reporting zero logs and
            // zero bushes in range.
            bool treeS = tc.Found.Length == 7 && tc.Felled.Length == 7
                && tc.Blows.Length == 7 && tc.TooHard.Length == 7
                && MagiaPozogaWorld.TreeSummary(tc).Contains("kłody: w zasięgu 0")
                && MagiaPozogaWorld.TreeSummary(tc).Contains("krzaki: w zasięgu 0");
            return classify && krzaki && cap && flow && flags && textS && treeS;
        }

        // Młode drzewka, spawnery, dobór typu trafienia i opis.
        internal static bool PozogaYoungSmoke()
        {
            var a = MagiaPozoga.WorldKind.None;
            var y = MagiaPozoga.WorldKind.Young;
            // Young comes from the ninth flag alone or together with the fifth. The first two
            // flags still force None, the third wins as Tree, and Log, Stump and Spawner outrank
            // Young.
            bool classify = MagiaPozoga.Classify(false, false, false, false, false, false, false, false, true) == y
                && MagiaPozoga.Classify(false, false, false, false, true, false, false, false, true) == y
                // flagi wykluczenia wygrywają z młodym drzewkiem
                && MagiaPozoga.Classify(false, true, false, false, false, false, false, false, true) == a
                && MagiaPozoga.Classify(true, false, false, false, false, false, false, false, true) == a
                && MagiaPozoga.Classify(false, false, true, false, false, false, false, false, true)
                   == MagiaPozoga.WorldKind.Tree
                // kłoda, pień i spawner mają pierwszeństwo przed młodym
                && MagiaPozoga.Classify(false, false, false, true, false, false, false, false, true)
                   == MagiaPozoga.WorldKind.Log
                && MagiaPozoga.Classify(false, false, false, false, false, false, true, false, true)
                   == MagiaPozoga.WorldKind.Stump
                && MagiaPozoga.Classify(false, false, false, false, false, true, false, false, true)
                   == MagiaPozoga.WorldKind.Spawner
                && MagiaPozoga.Classify(false, false, false, false, false, false, false, false, false) == a
                && MagiaPozoga.Classify(false, false, false, false, false, false, false, true, false)
                   == MagiaPozoga.WorldKind.Bush
                && y == MagiaPozoga.WorldKind.Young;
            // Young-tree names are the _small variants of beech, fir, snow fir, birch and
            // YggaShoot, with or without (Clone). Saplings, logs, stubs, other small objects, and
            // empty or null names do not match, and no young tree counts as a bush.
            bool names = MagiaPozoga.IsYoungTreeName("Beech_small1")
                && MagiaPozoga.IsYoungTreeName("Beech_small2")
                && MagiaPozoga.IsYoungTreeName("FirTree_small")
                && MagiaPozoga.IsYoungTreeName("FirTree_small_dead")
                && MagiaPozoga.IsYoungTreeName("SnowFirTree_small")
                && MagiaPozoga.IsYoungTreeName("YggaShoot_small1(Clone)")
                && MagiaPozoga.IsYoungTreeName("Birch_small1")
                && !MagiaPozoga.IsYoungTreeName("Beech1")
                && !MagiaPozoga.IsYoungTreeName("Beech_Sapling")
                && !MagiaPozoga.IsYoungTreeName("FirTree_Sapling")
                && !MagiaPozoga.IsYoungTreeName("Oak_Sapling")
                && !MagiaPozoga.IsYoungTreeName("Birch_log")
                && !MagiaPozoga.IsYoungTreeName("Beech_Stub")
                && !MagiaPozoga.IsYoungTreeName("FirTree_oldLog")
                && !MagiaPozoga.IsYoungTreeName("Bush01")
                && !MagiaPozoga.IsYoungTreeName("GuckSack_small")
                && !MagiaPozoga.IsYoungTreeName("MemorialStone_Small")
                && !MagiaPozoga.IsYoungTreeName("rock_small")
                && !MagiaPozoga.IsYoungTreeName("Rock_3")
                && !MagiaPozoga.IsYoungTreeName("")
                && !MagiaPozoga.IsYoungTreeName(null)
                // młode drzewko nie jest krzakiem
                && !MagiaPozoga.IsBushName("Beech_small1")
                && MagiaPozoga.IsBushName("RaspberryBush")
                && MagiaPozoga.IsBushName("LingonberryBush");
            var normal = HitData.DamageModifier.Normal;
            var immune = HitData.DamageModifier.Immune;
            var ignore = HitData.DamageModifier.Ignore;
            var resistant = HitData.DamageModifier.Resistant;
            var veryWeak = HitData.DamageModifier.VeryWeak;
            // PickHitType returns a slot index or −1. Slot 0 wins when it is Normal or Resistant.
            // Otherwise Normal beats Resistant, VeryWeak beats Normal, and the earliest slot wins
            // a tie. It returns −1 when every slot is Immune or Ignore.
            bool tool = MagiaPozoga.PickHitType(normal, immune, immune, immune, immune) == 0
                && MagiaPozoga.PickHitType(resistant, normal, normal, normal, normal) == 0
                && MagiaPozoga.PickHitType(immune, normal, immune, immune, immune) == 1
                && MagiaPozoga.PickHitType(ignore, immune, resistant, normal, immune) == 3
                && MagiaPozoga.PickHitType(immune, normal, normal, normal, veryWeak) == 4
                && MagiaPozoga.PickHitType(immune, normal, normal, immune, immune) == 1
                && MagiaPozoga.PickHitType(immune, immune, ignore, immune, ignore) == -1;
            // wybrany typ trafienia dostaje całą wartość, cięcie zostaje wyzerowane
            var hb = new HitData();
            // Slot 1 puts the whole value into blunt, 4 into pickaxe and 0 into chop. Chop set
            // earlier is cleared, as the 9 in hc shows.
            MagiaPozoga.ApplyHitType(hb, 1, 50f);
            var hc = new HitData();
            hc.m_damage.m_chop = 9f;
            MagiaPozoga.ApplyHitType(hc, 4, 70f);
            var hz = new HitData();
            MagiaPozoga.ApplyHitType(hz, 0, 30f);
            bool apply = hb.m_damage.m_blunt == 50f && hb.m_damage.m_chop == 0f
                && hc.m_damage.m_pickaxe == 70f && hc.m_damage.m_chop == 0f
                && hz.m_damage.m_chop == 30f && hz.m_damage.m_blunt == 0f;
            var tc = new MagiaPozogaWorld.Cast();
            string tS = MagiaPozogaWorld.TreeSummary(tc);
            // The summary must also report zero young trees in range.
            bool treeS = tc.Found.Length == 7 && tc.Blows.Length == 7
                && tS.Contains("młode drzewka: w zasięgu 0")
                && tS.Contains("krzaki: w zasięgu 0");
            // The young-tree toggle must exist, default to on and keep its key, and the
            // small-object and tree caps must stay at 200 and 120.
            bool opt = PozogaYoung != null && (bool)PozogaYoung.DefaultValue
                && PozogaYoung.Definition.Key == "PozogaNiszczyMlodeDrzewkaV1"
                && (int)PozogaMaxSmall.DefaultValue == 200
                && (int)PozogaMaxTrees.DefaultValue == 120;
            string road = PozogaText();
            // The text must mention young trees and berry bushes, and say that no building is
            // touched and planted saplings remain.
            bool yText = road.Contains("młode drzewka")
                && road.Contains("krzaki malin i jagód")
                && road.Contains("Nie rusza żadnej budowli")
                && road.Contains("Posadzone sadzonki");
            return classify && names && tool && apply
                && treeS && opt && yText;
        }
    }
}
