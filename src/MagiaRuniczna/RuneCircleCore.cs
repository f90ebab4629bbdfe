/*
 * Keeps a fixed-size registry of rune circles and builds links between active circles of different
 * kinds. It also supplies the visibility, urgency, refresh-cost and HUD-text helpers that the
 * circles share. Circles report themselves through Upsert and Remove into 96 slots keyed by id.
 * RebuildBonds pairs active slots whose kinds form a synergy pair, whose centres lie within
 * LinkMaxMeters in XZ and which MagiaDrzewka allows, and stores at most 32 bonds with the lower
 * kind first. Bonds are rebuilt at once when a slot's active state changes, and otherwise by
 * RefreshBondsIfDue at most once per second.
 */
using UnityEngine;

namespace MagiaRuniczna;

/// <summary>Rejestr aktywnych kręgów run i powiązań między nimi.</summary>
public static class RuneCircleCore
{
    public const float BoundaryAlphaMul = 0.18f;
    public const float BoundaryWidthScale = 0.28f;

    // Prawie niewidoczna krawędź poza wskazaniem — bez stałego „kloca” znaczników.
    public const float EdgeHoverAlpha = 0.1f;
    public const float EdgeRestAlpha = 0.035f;
    public const float EdgeHoverWidth = 0.03f;
    public const float EdgeRestWidth = 0.018f;

    public const float BoundaryIdleVis = 0f;
    public const float BoundarySpawnBrightSec = 1.8f;

    /// <summary>Poniżej tego ułamka czasu / eitry → wyraźne ostrzeżenie.</summary>
    public const float EndPhaseFrac = 0.40f;

    /// <summary>Ułamek kosztu bazowego runy za pełne odnowienie.</summary>
    public const float FullRefreshCostFrac = 0.60f;

    public const float OverlapScanInterval = 1f;

    /// <summary>
    /// Product of the clamped config alpha, the 0.18 multiplier, the clamped visibility and an
    /// unclamped pulse; for example, config 0.5, vis 1 and pulse 1 give 0.09.
    /// </summary>
    public static float BoundaryAlpha(float cfgAlpha, float vis = 1f, float pulse = 1f)
    {
        return Mathf.Clamp01(cfgAlpha) * BoundaryAlphaMul * Mathf.Clamp01(vis) * pulse;
    }

    /// <summary>
    /// Width is floored at 0.005 before scaling, so a zero or negative config still gives 0.0014.
    /// </summary>
    public static float BoundaryWidth(float cfgWidth) =>
        Mathf.Max(0.005f, cfgWidth) * BoundaryWidthScale;

    /// <summary>Pełna widoczność przy wskazaniu; świeżo postawiony krąg gaśnie płynnie.</summary>
    public static float RingVisHover(bool hoverOrPour, float ageSec)
    {
        if (hoverOrPour)
            return 1f;
        // A negative age is treated as an old circle and gets idle visibility.
        if (ageSec < 0f)
            ageSec = 999f;
        if (ageSec < BoundarySpawnBrightSec)
        {
            // Smoothstep fade from full to idle over 1.8 s. At 0.9 s, t = 0.5 stays 0.5 after
            // easing, so visibility is 0.5 with idle at 0.
            float t = Mathf.Clamp01(ageSec / BoundarySpawnBrightSec);
            t = t * t * (3f - 2f * t);
            return Mathf.Lerp(1f, BoundaryIdleVis, t);
        }

        return BoundaryIdleVis;
    }

    /// <summary>
    /// Presence can hold a circle more visible than the hover or spawn value, but it never lowers
    /// it.
    /// </summary>
    public static float RingVisPresence(bool hoverOrPour, float ageSec, float presence) =>
        Mathf.Max(RingVisHover(hoverOrPour, ageSec), Mathf.Clamp01(presence));

    /// <summary>Krótki wybuch iskier przy złamaniu kręgu.</summary>
    public static void SpawnBreakBurst(Vector3 pos, Color color)
    {
        var go = new GameObject("MagiaRuneBreakBurst");
        go.transform.position = pos;
        // The burst emits 40 particles once at time 0 with no continuous emission. The object is
        // destroyed after 1.25 s, which is past the 0.38 s duration plus the 0.48 s lifetime.
        var ps = go.AddComponent<ParticleSystem>();

        var main = ps.main;
        main.duration = 0.38f;
        main.loop = false;
        main.startLifetime = 0.48f;
        main.startSpeed = 3f;
        main.startSize = 0.13f;
        Color start = color;
        start.a = 0.95f;
        main.startColor = start;
        main.maxParticles = 52;
        main.simulationSpace = ParticleSystemSimulationSpace.World;

        var emission = ps.emission;
        emission.rateOverTime = 0f;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)40) });

        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        // The emission sphere radius reuses BoundaryAlphaMul's value, 0.18.
        shape.radius = BoundaryAlphaMul;

        var col = ps.colorOverLifetime;
        col.enabled = true;
        // Colour starts 35% of the way toward white and ends at the circle colour, while alpha
        // goes from 1 to 0.
        var gradient = new Gradient();
        Color bright = Color.Lerp(color, Color.white, 0.35f);
        gradient.SetKeys(
            new[] { new GradientColorKey(bright, 0f), new GradientColorKey(color, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        col.color = gradient;

        ps.Play();
        Object.Destroy(go, 1.25f);
    }

    /// <summary>
    /// Linear blend between the rest and hover values; for example, presence 0.5 gives 0.0675 times
    /// colorAlpha.
    /// </summary>
    public static float EdgeAlpha(float presence, float colorAlpha = 1f)
    {
        float t = Mathf.Clamp01(presence);
        return Mathf.Clamp01(colorAlpha) *
               Mathf.Lerp(EdgeRestAlpha, EdgeHoverAlpha, t);
    }

    public static float EdgeWidth(float presence) =>
        Mathf.Lerp(EdgeRestWidth, EdgeHoverWidth, Mathf.Clamp01(presence));

    /// <summary>Maksymalna odległość w XZ, przy której kręgi się łączą.</summary>
    public static float LinkMaxMeters = 1.5f;

    public static readonly Color ColorOthala = new Color(0.62f, 0.78f, 0.95f, 1f);
    public static readonly Color ColorWunjo = new Color(0.72f, 0.88f, 0.42f, 1f);
    public static readonly Color ColorJeran = new Color(0.55f, 0.90f, 0.40f, 1f);

    public static readonly Color ColorKenaz = new Color(1.00f, 0.55f, 0.22f, 1f);
    public static readonly Color ColorLight = new Color(1.00f, 0.82f, 0.48f, 1f);
    public static readonly Color ColorBerkano = new Color(0.55f, 0.85f, 0.70f, 1f);
    public static readonly Color ColorFehu = new Color(0.80f, 0.42f, 0.22f, 1f);
    public static readonly Color ColorTiwaz = new Color(0.78f, 0.42f, 1.00f, 1f);
    public static readonly Color ColorThurisaz = new Color(0.95f, 0.48f, 0.32f, 1f);

    public enum CircleKind : byte
    {
        Shelter,
        Wunjo,
        Jeran,
        Kenaz,
        Light,
        Fehu,
        Tiwaz,
        Berkano,
        Thurisaz
    }

    /// <summary>Krąg, do którego gracz aktualnie wlewa Eitr.</summary>
    public static int PourHighlightId;
    public static CircleKind PourHighlightKind;

    /// <summary>
    /// Pouring also takes over the hover highlight, so the poured circle reads as hovered too.
    /// </summary>
    public static void SetPourHighlight(CircleKind kind, int instanceId)
    {
        PourHighlightId = instanceId;
        PourHighlightKind = kind;
        HoverHighlightId = instanceId;
        HoverHighlightKind = kind;
    }

    /// <summary>
    /// Clears only while the id still matches, so a late clear from another circle keeps the
    /// current pour. The hover id is left unchanged.
    /// </summary>
    public static void ClearPourHighlight(int instanceId)
    {
        if (PourHighlightId == instanceId)
            PourHighlightId = 0;
    }

    /// <summary>
    /// Id 0 means no highlight, so a circle with id 0 never reads as highlighted.
    /// </summary>
    public static bool IsPourHighlighted(int instanceId) =>
        PourHighlightId != 0 && PourHighlightId == instanceId;

    public static string PourHint =>
        "<color=#A8E86A>[E]</color> Wlewaj";

    public static string DispelHint =>
        "<color=#FFD36B>Przytrzymaj prawy przycisk 1,5 s</color>";

    /// <summary>Krąg aktualnie wskazywany przez gracza.</summary>
    public static int HoverHighlightId;
    public static CircleKind HoverHighlightKind;

    /// <summary>
    /// While another circle is being poured into, hover requests from other circles are ignored.
    /// </summary>
    public static void SetHoverHighlight(CircleKind kind, int instanceId)
    {
        if (PourHighlightId != 0 && PourHighlightId != instanceId)
            return;
        HoverHighlightId = instanceId;
        HoverHighlightKind = kind;
    }

    public static bool IsHoverHighlighted(int instanceId) =>
        (HoverHighlightId != 0 && HoverHighlightId == instanceId) || IsPourHighlighted(instanceId);

    public static Color ColorFor(CircleKind k) => k switch
    {
        CircleKind.Shelter => ColorOthala,
        CircleKind.Wunjo => ColorWunjo,
        CircleKind.Jeran => ColorJeran,
        CircleKind.Kenaz => ColorKenaz,
        CircleKind.Light => ColorLight,
        CircleKind.Fehu => ColorFehu,
        CircleKind.Tiwaz => ColorTiwaz,
        CircleKind.Berkano => ColorBerkano,
        CircleKind.Thurisaz => ColorThurisaz,
        _ => Color.white
    };

    public struct Slot
    {
        /// <summary>
        /// Used marks an occupied slot. Active decides whether the slot takes part in bonds and
        /// point queries.
        /// </summary>
        public bool Used;
        public bool Active;
        public CircleKind Kind;
        public int Id;
        public Vector3 Pos;
        public float GlyphY;
        public float Radius;
    }

    public struct Bond
    {
        /// <summary>
        /// A holds the lower CircleKind, and every A/B field pair follows that same order.
        /// </summary>
        public CircleKind A, B;
        public int IdA, IdB;
        public Vector3 PosA, PosB;
        public float GlyphYa, GlyphYb;
        public float RadiusA, RadiusB;
    }

    const int MaxSlots = 96;
    const int MaxBonds = 32;

    /// <summary>
    /// Slots are reused in place: Remove clears Used, and the next new id takes the first free
    /// index.
    /// </summary>
    static readonly Slot[] s_slots = new Slot[MaxSlots];
    static readonly Bond[] s_bonds = new Bond[MaxBonds];
    static int s_bondCount;
    /// <summary>
    /// Starts far in the past so the first RefreshBondsIfDue call rebuilds.
    /// </summary>
    static float s_nextScan = -999f;

    public static int BondCount => s_bondCount;
    public static Bond GetBond(int i) => s_bonds[i];

    /// <summary>
    /// The glyph height defaults to 1.15 above the circle position.
    /// </summary>
    public static void Upsert(CircleKind kind, int id, Vector3 pos, float radius, bool active)
    {
        Upsert(kind, id, pos, radius, active, pos.y + 1.15f);
    }

    /// <summary>
    /// Updates the slot that has this id, or else fills the first free slot. When all 96 slots are
    /// used, a new circle is not registered and nothing reports it.
    /// </summary>
    public static void Upsert(CircleKind kind, int id, Vector3 pos, float radius, bool active,
        float glyphWorldY)
    {
        bool changed = false;
        int free = -1;
        for (int i = 0; i < MaxSlots; i++)
        {
            ref Slot s = ref s_slots[i];
            if (s.Used && s.Id == id)
            {
                bool was = s.Active;
                s.Kind = kind;
                s.Pos = pos;
                s.GlyphY = glyphWorldY;
                // The radius is floored at 0.1, the value of EdgeHoverAlpha.
                s.Radius = Mathf.Max(EdgeHoverAlpha, radius);
                s.Active = active;
                // Bonds are rebuilt at once only when the active flag flips. A new position or
                // radius waits for the periodic RefreshBondsIfDue.
                if (was != active)
                    changed = true;
                if (changed)
                    InvalidateBondsNow();
                return;
            }

            if (free < 0 && !s.Used)
                free = i;
        }

        if (free < 0)
            return;

        s_slots[free] = new Slot
        {
            Used = true,
            Active = active,
            Kind = kind,
            Id = id,
            Pos = pos,
            GlyphY = glyphWorldY,
            Radius = Mathf.Max(EdgeHoverAlpha, radius)
        };
        // An inactive newcomer cannot form bonds, so it needs no rebuild.
        if (active)
            InvalidateBondsNow();
    }

    /// <summary>
    /// Frees only the first matching slot; an unknown id changes nothing.
    /// </summary>
    public static void Remove(int id)
    {
        bool changed = false;
        for (int i = 0; i < MaxSlots; i++)
        {
            if (s_slots[i].Used && s_slots[i].Id == id)
            {
                s_slots[i].Used = false;
                s_slots[i].Active = false;
                changed = true;
                break;
            }
        }

        if (changed)
            InvalidateBondsNow();
    }

    /// <summary>
    /// Rebuilds now and resets the timer, so the next RefreshBondsIfDue also rebuilds.
    /// </summary>
    public static void InvalidateBondsNow()
    {
        s_nextScan = -999f;
        RebuildBonds();
    }

    /// <summary>
    /// The visitor receives a copy of each active slot in index order, and returning false stops
    /// the walk. Changes to the copy do not reach the registry.
    /// </summary>
    public static void ForEachActive(System.Func<Slot, bool> visitor)
    {
        if (visitor == null)
            return;
        for (int i = 0; i < MaxSlots; i++)
        {
            if (!s_slots[i].Used || !s_slots[i].Active)
                continue;
            if (!visitor(s_slots[i]))
                break;
        }
    }

    /// <summary>
    /// Limits rebuilds to one per second of the given clock; for example, a rebuild at 10.2 sets
    /// the next one for 11.2.
    /// </summary>
    public static void RefreshBondsIfDue(float nowUnscaled)
    {
        if (nowUnscaled < s_nextScan)
            return;
        s_nextScan = nowUnscaled + 1f;
        RebuildBonds();
    }

    /// <summary>
    /// Each unordered pair of active slots is examined once, since j starts after i.
    /// </summary>
    public static void RebuildBonds()
    {
        s_bondCount = 0;
        for (int i = 0; i < MaxSlots; i++)
        {
            if (!s_slots[i].Used || !s_slots[i].Active)
                continue;
            for (int j = i + 1; j < MaxSlots; j++)
            {
                if (!s_slots[j].Used || !s_slots[j].Active)
                    continue;
                if (s_slots[i].Kind == s_slots[j].Kind)
                    continue;
                if (!MagiaSynergy.IsSynergyPair(s_slots[i].Kind, s_slots[j].Kind))
                    continue;
                if (!GlyphsWithinLinkXZ(s_slots[i].Pos, s_slots[j].Pos))
                    continue;
                if (!MagiaDrzewka.BondAllowed(s_slots[i].Pos, s_slots[j].Pos))
                    continue;
                // Once 32 bonds are stored, the rest of the pairs are skipped for this rebuild.
                if (s_bondCount >= MaxBonds)
                    return;
                // Porządek pary deterministyczny (niższy CircleKind = A) — bez tego
                // różna kolejność slotów dałaby B→A zamiast A→B i kreska by zniknęła.
                if (s_slots[i].Kind <= s_slots[j].Kind)
                    s_bonds[s_bondCount++] = new Bond
                    {
                        A = s_slots[i].Kind, B = s_slots[j].Kind,
                        IdA = s_slots[i].Id, IdB = s_slots[j].Id,
                        PosA = s_slots[i].Pos, PosB = s_slots[j].Pos,
                        GlyphYa = s_slots[i].GlyphY, GlyphYb = s_slots[j].GlyphY,
                        RadiusA = s_slots[i].Radius, RadiusB = s_slots[j].Radius
                    };
                else
                    s_bonds[s_bondCount++] = new Bond
                    {
                        A = s_slots[j].Kind, B = s_slots[i].Kind,
                        IdA = s_slots[j].Id, IdB = s_slots[i].Id,
                        PosA = s_slots[j].Pos, PosB = s_slots[i].Pos,
                        GlyphYa = s_slots[j].GlyphY, GlyphYb = s_slots[i].GlyphY,
                        RadiusA = s_slots[j].Radius, RadiusB = s_slots[i].Radius
                    };
            }
        }
    }

    public static bool GlyphsWithinLinkXZ(Vector3 a, Vector3 b)
    {
        // Link distance never goes below 0.25 m. With the default of 1.5 m, the squared XZ
        // distance is compared with 2.25.
        float link = Mathf.Max(0.25f, LinkMaxMeters);
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return dx * dx + dz * dz <= link * link;
    }

    /// <summary>Punkt świata zaliczany do danego typu kręgu (XZ + lekka tolerancja Y).</summary>
    public static bool PointInKind(CircleKind kind, Vector3 worldPos)
    {
        // Returns true as soon as any active circle of that kind contains the point.
        for (int i = 0; i < MaxSlots; i++)
        {
            if (!s_slots[i].Used || !s_slots[i].Active || s_slots[i].Kind != kind)
                continue;
            if (PointInCircleXZ(worldPos, s_slots[i].Pos, s_slots[i].Radius))
                return true;
        }

        return false;
    }

    public static bool PointInBoth(CircleKind a, CircleKind b, Vector3 worldPos) =>
        PointInKind(a, worldPos) && PointInKind(b, worldPos);

    /// <summary>Czy aktywny krąg danego typu stoi w zasięgu łącza od aktywnego slotu.</summary>
    public static bool OverlapsOther(int selfId, CircleKind otherKind)
    {
        // Looks up the caller's slot; an unknown or inactive id returns false.
        int slotIdx = -1;
        for (int i = 0; i < MaxSlots; i++)
        {
            if (s_slots[i].Used && s_slots[i].Id == selfId)
            {
                slotIdx = i;
                break;
            }
        }

        if (slotIdx < 0 || !s_slots[slotIdx].Active)
            return false;
        for (int o = 0; o < MaxSlots; o++)
        {
            if (!s_slots[o].Used || !s_slots[o].Active || s_slots[o].Kind != otherKind)
                continue;
            // Compares the distance between centres with the link limit; the radii play no part.
            // If otherKind equals the caller's own kind, the caller's slot matches itself at
            // distance 0.
            if (GlyphsWithinLinkXZ(s_slots[slotIdx].Pos, s_slots[o].Pos))
                return true;
        }

        return false;
    }

    public static bool HasBond(CircleKind a, CircleKind b)
    {
        // Orders the kinds like the stored bonds, so HasBond(x, y) and HasBond(y, x) agree.
        if (a > b)
        {
            CircleKind tmp = a;
            a = b;
            b = tmp;
        }
        for (int i = 0; i < s_bondCount; i++)
        {
            if (s_bonds[i].A == a && s_bonds[i].B == b)
                return true;
        }

        return false;
    }

    public static bool PointInCircleXZ(Vector3 p, Vector3 c, float r)
    {
        float dx = p.x - c.x;
        float dz = p.z - c.z;
        // Height difference counts at 35%. For example, r = 5 with the point 10 straight above
        // gives dy = 3.5, and 12.25 ≤ 25, so the point is inside.
        float dy = (p.y - c.y) * 0.35f;
        return dx * dx + dz * dz + dy * dy <= r * r;
    }
    /// <summary>
    /// Zero until the remaining fraction drops below 0.4, then linear up to 1 at 0; for example,
    /// 0.2 gives (0.4 − 0.2) / 0.4 = 0.5.
    /// </summary>
    public static float UrgencyFromRemainingFrac(float remainingFrac)
    {
        if (remainingFrac >= EndPhaseFrac)
            return 0f;
        return Mathf.Clamp01((EndPhaseFrac - remainingFrac) / EndPhaseFrac);
    }

    /// <summary>Pilność w ostatnich warnSec sekundach.</summary>
    public static float UrgencyFromRemainingSeconds(float remainingSec, float warnSec)
    {
        // A NaN or non-positive window yields 0. Negative remaining time is clamped to 0, which
        // gives full urgency.
        if (float.IsNaN(remainingSec) || float.IsNaN(warnSec) || warnSec <= 0f ||
            remainingSec >= warnSec)
            return 0f;
        return Mathf.Clamp01((warnSec - Mathf.Max(0f, remainingSec)) / warnSec);
    }

    /// <summary>Pilność, gdy zapas jednostek spadnie do warnUnits.</summary>
    public static float UrgencyFromUnits(float units, float warnUnits)
    {
        // Same shape as the seconds version. Units exactly equal to warnUnits pass the guard but
        // give 0 from the formula.
        if (float.IsNaN(units) || float.IsNaN(warnUnits) || warnUnits <= 0f ||
            units > warnUnits)
            return 0f;
        return Mathf.Clamp01((warnUnits - Mathf.Max(0f, units)) / warnUnits);
    }

    /// <summary>Pilność w oknie windowSec przed końcem ochrony.</summary>
    public static float UrgencyFromLifeLeft(float leftSec, float windowSec)
    {
        // A negative leftSec returns 0 here, where the other helpers clamp it to full urgency.
        if (float.IsNaN(leftSec) || float.IsNaN(windowSec) || windowSec <= 0f ||
            leftSec < 0f || leftSec >= windowSec)
            return 0f;
        return Mathf.Clamp01(1f - leftSec / windowSec);
    }

    public static float UrgencyFromPoolFrac(float poolFrac) =>
        UrgencyFromRemainingFrac(poolFrac);

    /// <summary>Pełne odnowienie = 60% kosztu bazowego runy.</summary>
    public static float FullRefreshCost(float castBaseEitr)
    {
        // For example, a base cost of 50 gives 30.
        return Mathf.Max(0f, castBaseEitr) * FullRefreshCostFrac;
    }

    /// <summary>
    /// Odnowienie: czas proporcjonalny do wlanej Eitry, ale tylko do brakującego czasu.
    /// Cena Eitry odpowiednia do dodanego czasu.
    /// </summary>
    public static void ComputeExtend(float remaining, float duration, float eitrAvailable,
        float fullRefreshCost, float eitrBudget, out float addSeconds, out float eitrCost)
    {
        addSeconds = 0f;
        eitrCost = 0f;
        // A duration under 0.5 s or a refresh cost under 0.01 leaves both outputs at 0.
        if (duration < 0.5f || fullRefreshCost < 0.01f)
            return;
        float deficit = Mathf.Max(0f, duration - Mathf.Max(0f, remaining));
        if (deficit < 0.05f)
            return;
        float slice = Mathf.Min(eitrAvailable, eitrBudget);
        // Example: remaining 20, duration 60, available 30, budget 10, full cost 24. The deficit
        // is 40 and the slice 10, so fromEitr is 10/24·60 = 25, addSeconds is 25 and eitrCost is
        // 25/60·24 = 10.
        float fromEitr = slice / fullRefreshCost * duration;
        addSeconds = Mathf.Min(deficit, fromEitr);
        // Additions under 0.01 s are dropped, so no Eitr is charged.
        if (addSeconds < 0.01f)
        {
            addSeconds = 0f;
            return;
        }

        // Cost is the added share of the duration times the full refresh cost, so it never exceeds
        // the Eitr slice.
        eitrCost = addSeconds / duration * fullRefreshCost;
    }

    /// <summary>Dodaje czas przesuwając początek zegara, zamiast restartować go do zera.</summary>
    public static float ApplyExtendShiftStart(ZDO zdo, string zStartMs, string zDuration,
        float addSeconds)
    {
        // Returns the seconds actually applied, or 0 when nothing changed.
        if (zdo == null || addSeconds <= 0.01f || ZNet.instance == null)
            return 0f;
        // A missing duration reads as 60 s and is floored at 1.
        float duration = Mathf.Max(1f, zdo.GetFloat(zDuration, 60f));
        long startMs = zdo.GetLong(zStartMs, 0L);
        double nowMs = ZNet.instance.GetTimeSeconds() * 1000.0;
        // With no stored start, elapsed is 0, remaining equals the duration and the deficit is 0,
        // so nothing is applied.
        float elapsed = startMs > 0 ? (float)((nowMs - startMs) / 1000.0) : 0f;
        float remainingBefore = duration - elapsed;
        float deficit = Mathf.Max(0f, duration - Mathf.Max(0f, remainingBefore));
        float applied = Mathf.Min(addSeconds, deficit);
        if (applied < 0.01f)
            return 0f;
        // Example: duration 60, started 50 s ago, add 20. The deficit is 50, so 20 s are applied
        // and the start moves 20000 ms later, leaving 40 s remaining.
        zdo.Set(zStartMs, startMs + (long)(applied * 1000.0));
        return applied;
    }

    public static string DispelMessage => "Złamano";

    public static string FormatTimeStatus(float remainingSec, float radiusM)
    {
        // Negative remaining time is shown as 0s.
        return $"<color=#E8F0FF>{Mathf.Max(0f, remainingSec):0}s</color>  ·  {radiusM:0.#} m";
    }

    public static string FormatPourLive(string runeName, string hexColor, float current, float maxEitr, float ratePerSec)
    {
        string hex = string.IsNullOrEmpty(hexColor) ? "#A8E86A" : hexColor;
        string namePart = $"<color={hex}>{runeName}:</color> ";
        string cur = Mathf.Max(0f, current).ToString("0");
        string rate = $" <color=#A8E86A>(+{Mathf.Max(0f, ratePerSec):0.#}/s)</color>";
        // A max under 0.5 counts as absent, so only the current amount is shown.
        if (maxEitr > 0.5f)
            return namePart + cur + " → " + maxEitr.ToString("0") + " " + PoolUnit + rate;
        return namePart + cur + " " + PoolUnit + rate;
    }

    public static string FormatPoolStatus(float eitr, float radiusM)
    {
        return $"<color=#A8E86A>{Mathf.Max(0f, eitr):0} {PoolUnit}</color>  ·  {radiusM:0.#} m";
    }

    /// <summary>Nazwa runy kręgu na HUD.</summary>
    public static string DisplayName(CircleKind k) => k switch
    {
        CircleKind.Shelter => "Othala",
        CircleKind.Wunjo => "Wunjo",
        CircleKind.Jeran => "Jeran",
        CircleKind.Kenaz => "Kenaz",
        CircleKind.Light => "Sowilo",
        CircleKind.Fehu => "Fehu",
        CircleKind.Tiwaz => "Tiwaz",
        CircleKind.Berkano => "Berkano",
        CircleKind.Thurisaz => "Thurisaz",
        _ => k.ToString()
    };

    /// <summary>Krótka etykieta jednostki wlewanej energii.</summary>
    public static string PoolUnit => MagiaYLabelRules.Short(MagiaEnergyLabels.PourY);

    public static string DispelHintNamed(string runeName) =>
        DispelHint + "  <color=#E8E0C8>" + runeName + "</color>";

    public static string FormatIdlePour(string runeName, string hexColor, float eitr, float radiusM)
    {
        string hex = string.IsNullOrEmpty(hexColor) ? "#A8E86A" : hexColor;
        return $"<color={hex}>{runeName}:</color> {Mathf.Max(0f, eitr):0} {PoolUnit}" +
               $" · {radiusM:0.#} m · {PourHint}";
    }

    public static string ExtendHint(string runeName, float remainingSec, float roomSec)
    {
        string name = string.IsNullOrEmpty(runeName) ? "Krąg" : runeName;
        // With under 0.05 s of room, the full-time message replaces the renew prompt.
        if (roomSec < 0.05f)
            return "<color=#A8E86A>" + name + ": pełny czas</color>";
        return "<color=#A8E86A>" + name + ":</color> <color=#FFD36B>[E]</color> Odnów czas" +
               $"  ·  {remainingSec:0}s";
    }
}
