/*
 * Pure rules for a rune door: a low threshold with a bindrune, whose barrier energy (shown in Y)
 * comes from flow. Width and height are snapped to a 0.1 m grid. Capacity and upkeep both scale
 * with the square root of the opening's area relative to the default 2 × 2.2 m opening. The other
 * methods decide fade by distance, the barrier's on/off and attack state, catch-up drain after
 * absence, hover text, and the E-key tap/hold sequence, whose state the caller keeps in ref
 * variables between calls. SelfTest runs these methods with fixed numbers and returns the first
 * failing reason.
 */
using System;

namespace MagiaRuniczna {
    // ============ Drzwi runiczne, logika czysta ============
    // Próg z bindrunami przy otworze, energia z przepływu. Bez Unity, aby
    // test mógł uruchomić się poza grą.
    internal static class MagiaDrzwi4156Rules {
        /// <summary>
        /// Identifiers and bilingual texts; the descriptions promise a 3 m fade and that players
        /// always pass, which GlyphVisible, HazeVisible and FriendlyPass must keep matching.
        /// </summary>
        internal const string Prefab      = "MagiaRuniczna_DrzwiRuniczne";
        internal const string Token       = "mr4156_drzwi";
        internal const string DescToken   = "mr4156_drzwi_desc";
        internal const string NamePl      = "Runiczne drzwi";
        internal const string NameEn      = "Runic Door";
        internal const string DescPl      = "Niski próg z bindruną do otworu drzwi lub wrót. E otwiera panel: szerokość, wysokość i napełnianie zapory z przepływu. Z daleka runa świeci, po podejściu na 3 m zanika i zostaje tylko lekkie zniekształcenie powietrza. Zapora zatrzymuje wrogów, dopóki ma energię; ciosy ją wyczerpują. Gracze przechodzą zawsze.";
        internal const string DescEn      = "A low rune threshold for a doorway or gate. E opens a panel for width, height and charging the barrier from flow. The bindrune glows at a distance; within 3 m it fades and leaves only a slight shimmer in the air. The barrier blocks enemies while it has energy; hits drain it. Players can always pass.";
        internal const string LogPrefix   = "[Drzwi 4156] ";
        internal const string Station     = "piece_workbench";

        internal const string VisualRoot  = "Wizual";
        internal const string BlockerName = "Warder";
        internal const string HazeName    = "Znieksztalcenie";
        // Zmarszczka powietrza: skopiowany efekt w połowie wysokości otworu, rozciągnięty na
        // jego szerokość i wysokość (nie mniej niż pół metra), cienki w głąb.
        internal const float HazeYScale      = 0.5f;
        internal const float HazeUnitMin     = 0.5f;
        internal const float HazeWidthScale  = 1f;
        internal const float HazeHeightMin   = 0.5f;
        internal const float HazeHeightScale = 1f;
        internal const float HazeDepthScale  = 0.25f;
        internal const string GlyphName   = "Bindruna";
        internal const string PlateName   = "Prog";
        internal const string FootName    = "Stopa";

        /// <summary>
        /// Keys for stored per-object values and remote call names; a changed string no longer
        /// matches values saved or sent under the old one.
        /// </summary>
        internal const string FlowId      = "drzwi:4156";
        internal const string ZWidth      = "mr4156_dw";
        internal const string ZHeight     = "mr4156_dh";
        internal const string ZFlow       = "mr4156_dy";
        internal const string ZOn         = "mr4156_don";
        internal const string ZTick       = "mr4156_dt";
        internal const string RpcAdd      = "MR4156D_Add";
        internal const string RpcSize     = "MR4156D_Size";
        internal const string RpcHit      = "MR4156D_Hit";
        internal const string RpcOn       = "MR4156D_On";

        /// <summary>
        /// Width and BlockerHeight together define the default opening, so DefaultArea is 2 × 2.2 =
        /// 4.4 m², the base for every area-scaled amount below.
        /// </summary>
        internal const float Width      = 2f;     // szerokość bazowa, wyrównana do kroku
        internal const float Depth      = 0.62f;
        internal const float PlateHeight = 0.10f; // niski próg u dołu przejścia
        internal const float BlockerHeight = 2.2f;
        internal const float BlockerThick = 0.14f;

        /// <summary>
        /// Limits and step used by ClampWidth and ClampHeight through Snap.
        /// </summary>
        internal const float WidthMin   = 1f;
        internal const float WidthMax   = 8f;
        internal const float HeightMin  = 1.5f;
        internal const float HeightMax  = 6f;
        internal const float SizeStep   = 0.1f;

        /// <summary>
        /// HazeVisible fades between FadeNear and FadeFar; GlyphVisible uses FadeNear − 1 and
        /// FadeNear + 2 as its ends, so changing FadeNear moves both curves.
        /// </summary>
        internal const float FadeNear   = 3f;
        internal const float FadeFar    = 4f;
        internal const float FriendlyRefreshSec = 0.25f;
        internal const float FriendlyReach      = 12f;

        /// <summary>
        /// GlyphEmitB also serves as the idle upkeep rate per second in UpkeepIdle, so changing the
        /// glow's blue channel changes the energy drain.
        /// </summary>
        internal const float GlyphFill   = 0.425f; // bok runy / mniejszy bok otworu
        internal const float GlyphStroke = 0.032f;
        internal const float GlyphEmitR  = 1.35f;  // czerwień w HDR
        internal const float GlyphEmitG  = 0.06f;
        internal const float GlyphEmitB  = 0.02f;

        internal const float PulsePeriod = 6.5f;   // powolny oddech, nie błysk
        internal const float PulseAmp    = 0.22f;
        internal const float WaveSpeed   = 0.35f;

        internal const float WearHealth = 300f;
        internal const float RoomEps    = 0.0005f;
        internal const float FlushSec   = 0.25f;
        internal const float PanelHoldGrace = 0.18f;
        internal const float PanelReach = 8f;

        internal const float LookSec     = 0.5f;

        internal const float AttackMul   = 4f;
        internal const float AttackHoldSec = 3f;
        // Pula dla domyślnego otworu 2×2,2 m = 400 Y. Bezczynność = GlyphEmitB.
        internal const float AbsentDrainFactor = 0.5f;
        internal const float AbsentHitchSec    = 10f;
        internal const float AbsentDtMaxSec    = 86400f;

        // Tryb use: zgodny z kręgiem.
        internal const int UseNone=0, UseToggle=1, UseCharge=2, UseEndCharge=3, UseShowHold=4;

        /// <summary>
        /// Stroke width as a fraction of the default glyph span: 0.032 / (2 × 0.425) ≈ 0.0376.
        /// </summary>
        internal static float GlyphUnitStroke { get { return GlyphStroke/(Width*GlyphFill); } }
        internal static float DefaultArea { get { return Width * BlockerHeight; } }

        // Kenaz: ramiona z (0, ±BindruneInner) do (±BindruneKenaz, ±1).
        internal const float BindruneInner = 0.47f;
        internal const float BindruneKenaz = 0.53f;

        /// <summary>
        /// Glyph side length: the smaller of the clamped width and height times GlyphFill. For
        /// example, 2 × 2.2 gives 0.85 m, 8 × 6 gives 2.55 m and 1 × 6 gives 0.425 m.
        /// </summary>
        internal static float GlyphSpan(float width, float height) {
            float w = ClampWidth(width), h = ClampHeight(height);
            return (w < h ? w : h) * GlyphFill;
        }

        // Alfa ściany zapory: tło, pasma, fala i jaśniejszy brzeg.
        internal static float WallAlpha(float u, float v) {
            const double twoPi=2.0*Math.PI;
            float baseGlow=0.3f;
            float amp=(float)(0.06*Math.Sin(u*twoPi*1.5));
            // Raising to the sixth or tenth power narrows each sine hump into a thin bright line
            // over a mostly flat background.
            float strand=(float)Math.Pow(0.5+0.5*Math.Sin((v+amp)*twoPi*2.0),6.0);
            float wave=(float)Math.Pow(0.5+0.5*Math.Sin((v-amp*0.7+0.37)*twoPi*5.0),10.0)*0.5f;
            float edge=Math.Min(u,1f-u);
            // Linear ramp from 0.15 at the very edge to 0 at distance 0.012.
            float edgeBoost=edge<0.012f?0.15f*(1f-edge/0.012f):0f;
            float a=baseGlow+PulseAmp*strand+0.1f*wave+edgeBoost;
            return a<0f?0f:(a>1f?1f:a);
        }

        // 2 m i bliżej bindruna 12 %, od 5 m pełna; mgiełka pełna do 3 m, od 4 m brak
        internal static float GlyphVisible(float distMeters) {
            // The glyph stays at 12 % up to 2 m and is full from 5 m. In between it is linear; for
            // example, 3.5 m gives 0.12 + 0.88 × 1.5 / 3 = 0.56.
            if(distMeters<=FadeNear-1f) return 0.12f;
            if(distMeters>=FadeNear+2f) return 1f;
            return 0.12f+(1f-0.12f)*(distMeters-2f)/(5f-2f);
        }
        internal static float HazeVisible(float distMeters) {
            // Inverse of the glyph: the shimmer is full up to 3 m, gone from 4 m, and 3.5 m gives
            // 0.5.
            if(distMeters<=FadeNear) return 1f;
            if(distMeters>=FadeFar) return 0f;
            return (FadeFar-distMeters)/(FadeFar-FadeNear);
        }
        // Heath to roślina, nie efekt. Nie wolno go schować.
        internal static bool IsHazeShader(string shader) {
            // Case-insensitive substring test; null or empty never matches, and any text
            // containing "heath" is rejected before the haze substrings are tried.
            if(string.IsNullOrEmpty(shader)) return false;
            string s=shader.ToLowerInvariant();
            if(s.IndexOf("heath",StringComparison.Ordinal)>=0) return false;
            return s.IndexOf("distort",StringComparison.Ordinal)>=0
                || s.IndexOf("refract",StringComparison.Ordinal)>=0
                || s.IndexOf("haze",StringComparison.Ordinal)>=0
                || s.IndexOf("heatdistort",StringComparison.Ordinal)>=0
                || s.IndexOf("heat_haze",StringComparison.Ordinal)>=0
                || s.IndexOf("heathaze",StringComparison.Ordinal)>=0;
        }
        /// <summary>
        /// Same matching rules as IsHazeShader, applied to an object name instead of a shader name.
        /// </summary>
        internal static bool IsHazeName(string name) {
            if(string.IsNullOrEmpty(name)) return false;
            string s=name.ToLowerInvariant();
            if(s.IndexOf("heath",StringComparison.Ordinal)>=0) return false;
            return s.IndexOf("distort",StringComparison.Ordinal)>=0
                || s.IndexOf("refract",StringComparison.Ordinal)>=0
                || s.IndexOf("haze",StringComparison.Ordinal)>=0
                || s.IndexOf("heatdistort",StringComparison.Ordinal)>=0
                || s.IndexOf("heat_haze",StringComparison.Ordinal)>=0
                || s.IndexOf("heathaze",StringComparison.Ordinal)>=0;
        }

        /// <summary>
        /// Rounds to the nearest multiple of step, then clamps. Math.Round here rounds exact halves
        /// to even. With step ≤ 0 it only clamps. Example: 8.04 → 80.4 steps → 80 → 8.0; 0.7 → 0.7
        /// → raised to the minimum 1.
        /// </summary>
        internal static float Snap(float v, float min, float max, float step) {
            if(step<=0f) return v<min?min:(v>max?max:v);
            float q=(float)Math.Round(v/step)*step;
            if(q<min) q=min;
            if(q>max) q=max;
            return q;
        }
        internal static float ClampWidth(float w)  { return Snap(w, WidthMin, WidthMax, SizeStep); }
        internal static float ClampHeight(float h) { return Snap(h, HeightMin, HeightMax, SizeStep); }

        // Pula = bazowa × √(A/A0). Jedna skala dla w, h i A.
        internal static float Area(float w, float h) { return ClampWidth(w)*ClampHeight(h); }
        /// <summary>
        /// Linear scale factor √(A / 4.4). For the 8 × 6 maximum, 48 / 4.4 ≈ 10.91 gives about
        /// 3.30; for the default opening it is exactly 1.
        /// </summary>
        internal static float AreaScale(float w, float h) {
            float a0=DefaultArea; if(a0<=0f) return 1f;
            float s=Area(w,h)/a0;
            return s<=0f?0f:(float)Math.Sqrt(s);
        }
        /// <summary>
        /// 400 Y for the default opening; about 1321 Y for 8 × 6.
        /// </summary>
        internal static float Capacity(float w, float h)    { return 400f*AreaScale(w,h); }
        /// <summary>
        /// Idle drain of 0.02 Y/s for the default opening, scaled by the same factor as capacity.
        /// </summary>
        internal static float UpkeepIdle(float w, float h)  { return GlyphEmitB*AreaScale(w,h); }
        /// <summary>
        /// Under attack the rate is 2 Y/s times the scale, which is 100× idle for any size, since
        /// both share AreaScale.
        /// </summary>
        internal static float Upkeep(float w, float h, bool underAttack) {
            return underAttack?2f*AreaScale(w,h):UpkeepIdle(w,h);
        }

        // Atak trwa AttackHoldSec od ostatniego ciosu; lastHitAt < 0 = brak ciosu.
        internal static bool UnderAttack(float now, float lastHitAt) {
            // Inclusive window: a hit at 0 still counts at 3.0 s but not at 3.01 s. A negative
            // lastHitAt means no hit has been recorded.
            return lastHitAt>=0f && now-lastHitAt<=AttackHoldSec;
        }
        internal static bool WantOn(int z) { return z!=0; }
        internal static bool BarrierActive(bool wantOn, float energy) {
            // Energy must exceed RoomEps (0.0005), so a residue left by float subtraction does not
            // keep the barrier up.
            return wantOn && energy>RoomEps;
        }
        // Wyłączona zapora nie zużywa energii.
        internal static float UpkeepNow(float w, float h, bool underAttack, bool on) {
            return !on?0f:Upkeep(w,h,underAttack);
        }

        /// <summary>
        /// Adding tops up to max; a zero or negative add returns flow unchanged. Example: 60 + 10
        /// with max 64 gives 64.
        /// </summary>
        internal static float Add(float flow, float add, float max) {
            if(add<=0f) return flow;
            float v=flow+add;
            return v>max?max:v;
        }

        internal static float AfterUpkeep(float energy, float dt, float w, float h, bool underAttack, bool on=true) {
            // A non-positive dt or energy drains nothing, and negative energy is raised to 0.
            if(dt<=0f || energy<=0f) return energy<0f?0f:energy;
            // Example: 400 Y for 10 s idle at 0.02 Y/s leaves 399.8; 20 Y for 10 s under attack at
            // 2 Y/s reaches exactly 0.
            float r=energy-UpkeepNow(w,h,underAttack,on)*dt;
            return r<0f?0f:r;
        }

        // Dodatni dt ze znaczników czasu. Ujemny/nieskończony/brak = 0.
        // Duża przerwa jest ograniczona do AbsentDtMaxSec.
        internal static float CatchupDt(long nowMs, long lastMs) {
            // A zero or negative timestamp means "not set", which makes dt 0. Milliseconds are
            // converted to seconds, so 20000 and 5000 give 15 s. A backwards clock also gives 0,
            // and a gap longer than a day is cut to 86400 s.
            if(nowMs<=0L || lastMs<=0L) return 0f;
            float dt=(nowMs-lastMs)/1000f;
            if(float.IsNaN(dt)||float.IsInfinity(dt)||dt<0f) return 0f;
            return dt>AbsentDtMaxSec?AbsentDtMaxSec:dt;
        }
        /// <summary>
        /// Strictly greater: exactly 10 s is still treated as a normal step.
        /// </summary>
        internal static bool IsAbsentCatchup(float dt) { return dt>AbsentHitchSec;}
        // Pod nieobecność zużywa 0,5× bezczynności, nie schodzi poniżej 0.
        internal static float AfterAbsent(float energy, float dt, float w, float h, bool on) {
            // An off barrier, a zero dt or an empty pool keeps its energy. Otherwise the drain is
            // half the idle rate: 400 Y over 10 s loses 0.02 × 0.5 × 10 = 0.1 Y.
            if(!on || dt<=0f || energy<=0f) return energy<0f?0f:energy;
            float e=energy-UpkeepIdle(w,h)*AbsentDrainFactor*dt;
            return e<0f?0f:e;
        }
        // Czas opróżnienia pełnego zbiornika pod nieobecność; ten sam dla każdego rozmiaru.
        internal static float AbsentFullSec(float w, float h) {
            // Capacity and idle rate share the AreaScale factor, so it cancels. Every size empties
            // in 400 / (0.02 × 0.5) = 40000 s.
            float r=UpkeepIdle(w,h)*AbsentDrainFactor;
            return r<=0f?0f:Capacity(w,h)/r;
        }

        internal static string ChargeText(float cur, float max) {
            // Both values are rounded to whole Y, halves to even, so the display can differ from
            // the stored float by up to 0.5.
            int c=(int)Math.Round(cur), m=(int)Math.Round(max);
            return c+" / "+m+" Y";
        }

        /// <summary>
        /// en picks English texts, otherwise Polish. The output is five lines joined by \n with no
        /// trailing newline: size, flow state, then the three key hints.
        /// </summary>
        internal static string HoverBody(bool en, float w, float h, float cur, float max, bool on, bool underAttack=false) {
            // Sizes are formatted with two decimals in the current culture, so the decimal
            // separator can differ between machines.
            string size = (en?"Width ":"Szerokość ")+w.ToString("0.00")+" m, "
                        + (en?"height ":"wysokość ")+h.ToString("0.00")+" m";
            string stan = (en?"Flow: ":"Przepływ: ")+ChargeText(cur,max)
                        + (!on ? (en?" (barrier off)":" (zapora wyłączona)") : (en?" (barrier on)":" (zapora włączona)"));
            // The attack note is appended after the on/off note, so callers should search for it
            // by content, not position.
            if(underAttack) stan += en ? " (under attack)" : " (pod atakiem)";
            // All three hints use yellow; "$KEY_Use" is passed through unchanged in the output.
            string yellow = "[<color=yellow><b>$KEY_Use</b></color>] ";
            string holdY  = "[<color=yellow><b>"+(en?"Hold $KEY_Use":"Przytrzymaj $KEY_Use")+"</b></color>] ";
            string cyan   = "[<color=yellow><b>Shift+$KEY_Use</b></color>] ";
            string lines =
                  size+"\n"
                 +stan+"\n"
                 +yellow+(en?"toggle barrier":"włącz / wyłącz zaporę")+"\n"
                 +holdY+(en?"charge with flow":"napełnij przepływem")+"\n"
                 +cyan+(en?"size":"rozmiar");
            return lines;
        }

        internal static bool FriendlyPass(bool isPlayer, bool tamedTameable=false) { return isPlayer || tamedTameable; }
        internal static bool HitDrainsEnergy(bool attackerIsPlayer) { return !attackerIsPlayer; }
        // Pocisk, którego właścicielem jest gracz, przechodzi.
        internal static bool PlayerProjectilePasses(bool ownerIsPlayer) { return ownerIsPlayer; }
        internal static bool HitArmsAttack(bool barrierLive) { return barrierLive; }
        internal static bool CanTurnOn(float have) { return have>RoomEps; }

        // ===== Dostęp i sekwencja E =====
        // 0 nic, 1 przełączenie, 2 napełnianie, 3 koniec napełniania, 4 pasek przytrzymania.
        internal static bool ShiftOpensPanel(bool alt, bool hold, ref bool tapPending) {
            // Shift with a plain press opens the panel. A press that is already a hold is left
            // alone.
            if(!alt || hold) return false;
            // Clearing the pending tap stops the release of the same press from also toggling the
            // barrier.
            tapPending=false;
            return true;
        }

        internal static bool BeginTap(ref float pressAt, ref bool tapPending, ref bool longStarted,
                                      ref float tapTimeout, float now) {
            // A press during a running hold is refused, so one hold is never split into a new tap.
            if(longStarted) return false;
            pressAt=now;
            tapPending=true;
            longStarted=false;
            // The timeout is only stored, five seconds ahead; UseTick learns of it solely through
            // its tapTimedOut argument.
            tapTimeout=now+5f;
            return true;
        }

        internal static int UseTick(ref bool tapPending, ref bool longStarted, float pressAt,
                                    float now, float threshold, bool held, bool looking, bool hasPlayer,
                                    bool tapTimedOut=false) {
            // A pending tap is resolved in priority order: a lost player or timeout cancels it,
            // then a release, then looking away, then reaching the hold threshold.
            if(tapPending) {
                if(!hasPlayer || tapTimedOut) { tapPending=false; return UseNone; }
                // A release is checked before looking, so letting go while looking away can still
                // toggle. Whether it counts as short is decided by IsShortTap with the press time
                // and threshold.
                if(!held) {
                    tapPending=false;
                    return MagiaRules930.IsShortTap(pressAt,now,longStarted,threshold)?UseToggle:UseNone;
                }
                if(!looking) { tapPending=false; return UseNone; }
                // Example with a 0.6 s threshold: still held at 0.3 s gives UseShowHold; at 0.6 s
                // the tap is dropped and the charge starts.
                if(now-pressAt>=threshold) { tapPending=false; longStarted=true; return UseCharge; }
                return UseShowHold;
            }
            // Without a pending tap or a running hold, a tick reports nothing.
            if(!longStarted) return UseNone;
            // Ending is reported once, because longStarted is cleared. Later ticks return UseNone,
            // and a release after a hold never produces UseToggle.
            if(!hasPlayer || !held || !looking) { longStarted=false; return UseEndCharge; }
            return UseCharge;
        }

        // ===== Powierzchnia: bindruny =====
        internal static int BindruneStrokeCount { get { return BindruneStrokes.Length/4; } }
        // Odcinki (x1, y1, x2, y2) w płaszczyźnie ściany, 20 liczb = 5 odcinków.
        internal static readonly float[] BindruneStrokes=new float[]{
            // Teiwaz
            0f,1f,  0f,-1f,
            // Górny Kenaz, dwa ramiona.
            0f,BindruneInner, -BindruneKenaz,1f,
            0f,BindruneInner, BindruneKenaz,1f,
            // Dolny Kenaz, to samo odbite w dół.
            0f,-BindruneInner, -BindruneKenaz,-1f,
            0f,-BindruneInner, BindruneKenaz,-1f };
        /// <summary>
        /// Prefab name lists that this class only stores; none of its methods read them.
        /// </summary>
        internal static readonly string[] Donors       = { "wood_floor_1x1","wood_floor","woodwall","stone_floor_1x1" };
        internal static readonly string[] WoodSrc      = { "darkwood_beam","darkwood_pole","darkwood_beam4x4","woodwall" };
        internal static readonly string[] IronSrc      = { "iron_floor_1x1","iron_wall_1x1","iron_grate" };
        internal static readonly string[] StoneSrc     = { "stone_floor_1x1","stone_wall_1x1","piece_stonefloor" };
        internal static readonly string[] HazePrefabs  = {
            "fire_pit","piece_fire","vfx_FireWork","vfx_Fire","portal","portal_wood",
            "Surtling","surtling","vfx_surtling","vfx_surtling_destroyed","vfx_Burning"};

        /// <summary>
        /// Recipe entry: item name and amount.
        /// </summary>
        internal struct Cost { internal string Item; internal int Amount; internal Cost(string i,int a){Item=i;Amount=a;} }
        internal static readonly Cost[] Costs = { new Cost("FineWood",4), new Cost("Iron",2), new Cost("MagiaRuniczna_Esencja",1) };

        /// <summary>
        /// The checks run in a fixed order and the first failure returns false with its reason in
        /// why. On success, why holds a summary of the tested values. The numbers are tied to the
        /// constants, so changing a constant calls for changing its check.
        /// </summary>
        internal static bool SelfTest(out string why) {
        if(Math.Abs(SizeStep-0.1f)>0.0001f){why="krok 0,10 m";return false;}
        if(Math.Abs(ClampWidth(8.04f)-8f)>0.001f || Math.Abs(ClampWidth(0.7f)-1f)>0.001f){why="kleszcze szerokości";return false;}
        if(Math.Abs(ClampHeight(6.04f)-6f)>0.001f || Math.Abs(ClampHeight(1.2f)-HeightMin)>0.001f){why="kleszcze wysokości";return false;}
        if(Math.Abs(Capacity(2f,BlockerHeight)-400f)>0.01f){why="pojemność jak pula kręgu (400 Y na typowy otwór)";return false;}
        // 400 × √(48 / 4.4) ≈ 1321.2 Y for the maximum opening.
        if(Math.Abs(Capacity(8f,6f)-400f*Math.Sqrt(10.909091))>0.05f){why="pojemność max √(A/A0)";return false;}
        if(Math.Abs(UpkeepIdle(2f,BlockerHeight)-GlyphEmitB)>0.0001f){why="bezczynność jak krąg (0,5 Y/s)";return false;}
        if(Math.Abs(UpkeepIdle(8f,6f)-GlyphEmitB*Math.Sqrt(10.909091))>0.0001f){why="bezczynność max √(A/A0)";return false;}
        // Pod atakiem 2 Y/s na typowy otwór, 100× bezczynności.
        if(Math.Abs(Upkeep(2f,BlockerHeight,true)-2f)>0.001f){why="pod atakiem stawka ×4";return false;}
        if(Math.Abs(Upkeep(8f,6f,true)-UpkeepIdle(8f,6f)*100f)>0.001f){why="max pod atakiem ×4 od bezczynności";return false;}
        if(BarrierActive(true,0f) || !BarrierActive(true,1f) || BarrierActive(false,400f)){why="zapora tylko gdy włączona i energia > 0";return false;}
        if(WantOn(0) || !WantOn(1)){why="ZDO/RPC włączania zapory i znacznik czasu";return false;}
        if(Math.Abs(0.5f-AbsentDrainFactor)>0.0001f){why="AbsentDrainFactor = 0,5";return false;}
            // 400 Y, 10 s × 0,02 Y/s × 0,5 = 0,1 Y.
            if(Math.Abs(AfterAbsent(400f,10f,2f,BlockerHeight,true)-399.9f)>0.01f){why="nieobecność: bezczynność × 0,5";return false;}
        if(Math.Abs(AfterAbsent(400f,10f,2f,BlockerHeight,false)-400f)>0.01f){why="wyłączona nie zużywa pod nieobecność";return false;}
            // dt ze znaczników czasu, nie z Time.deltaTime.
            if(CatchupDt(5000L,10000L)!=0f || CatchupDt(1000L,0L)!=0f || CatchupDt(0L,1000L)!=0f){why="ujemny / brak znacznika = 0 s";return false;}
            if(Math.Abs(CatchupDt(20000L,5000L)-15f)>0.001f){why="dt ze znacznika ZNet";return false;}
            if(Math.Abs(CatchupDt(86451000L,1000L)-AbsentDtMaxSec)>0.01f){why="sufit na duży skok czasu";return false;}
            if(IsAbsentCatchup(AbsentHitchSec) || !IsAbsentCatchup(10.01f)){why="próg nadrabiania jak palenisko (10 s)";return false;}
            // Pełna zapora 400 Y pod nieobecność: 400/(0,02×0,5) = 40000 s.
            double full=40000.0;
            if(Math.Abs(AfterAbsent(400f,400f/(GlyphEmitB*0.5f),2f,BlockerHeight,true))>0.01f
               || Math.Abs(AbsentFullSec(2f,BlockerHeight)-full)>1f){why="pełna zapora pod nieobecność: 40000 s";return false;}
            if(Math.Abs(AbsentFullSec(8f,6f)-full)>2f){why="max 8×6 ta sama długość nieobecności (skala √)";return false;}
            if(!UnderAttack(3f,0f) || UnderAttack(3.01f,0f)){why="okno ataku 3 s";return false;}
            if(Math.Abs(AfterUpkeep(400f,10f,2f,BlockerHeight,false,true)-399.8f)>0.01f){why="bezczynne utrzymanie gdy włączona";return false;}
            if(Math.Abs(AfterUpkeep(400f,10f,2f,BlockerHeight,false,false)-400f)>0.01f){why="wyłączona nie zużywa zapasu";return false;}
            if(Math.Abs(AfterUpkeep(20f,10f,2f,BlockerHeight,true,true))>0.001f){why="pod atakiem 10 s zjada 20 Y i gasi zaporę";return false;}
        if(Math.Abs(UpkeepNow(8f,6f,false,false))>0.0001f || Math.Abs(UpkeepNow(8f,6f,true,false))>0.0001f)
            { why="max wyłączona: utrzymanie 0, także pod atakiem"; return false; }
            // Ciosy tylko przy włączonej zaporze, włączanie nie przy 0 Y.
            if(HitArmsAttack(false) || !HitArmsAttack(true) || CanTurnOn(0f) || CanTurnOn(RoomEps) || !CanTurnOn(0.0015f)){why="×4 tylko gdy włączona; włączanie przy 0 Y zabronione";return false;}
            string useWhy;
            // The input-sequence checks run in the middle, so later checks are skipped when the
            // E-key sequence fails.
            if(!UseSeqOk(out useWhy)){why=useWhy;return false;}
            if(Add(60f,10f,64f)!=64f || Add(10f,-3f,64f)!=10f){why="dolewanie";return false;}
            // Przechodzą gracze i oswojone. Wrogowie zatrzymują.
            if(FriendlyPass(false,false) || !FriendlyPass(true,false) || !FriendlyPass(false,true)
               || FriendlyPass(false,false) || HitDrainsEnergy(true) || !HitDrainsEnergy(false)){why="przechodzą gracze i oswojone; cios gracza nie drenuje zapory";return false;}
            // Pocisk gracza przechodzi, pocisk stwora nie.
            if(!PlayerProjectilePasses(true) || PlayerProjectilePasses(false)){why="pocisk gracza przechodzi, pocisk stwora nie";return false;}
            if(GlyphVisible(2f)!=0.12f || GlyphVisible(1f)!=0.12f || HazeVisible(2f)!=1f || HazeVisible(5f)!=0f){why="na 3 m i bliżej bindruna przygaszona, mgiełka pełna";return false;}
            if(GlyphVisible(5f)!=1f || GlyphVisible(6f)!=1f){why="z daleka bindruna pełna";return false;}
            // Ściana: jasny brzeg, przejrzyste tło, jasna fala.
            if(WallAlpha(0f,0.3f)<0.42f || WallAlpha(0.02f,0.34f)>0.36f || WallAlpha(0.5f,0.34f)>0.36f
               || WallAlpha(0.5f,0.185f)<0.45f || WallAlpha(0.5f,0.185f)>0.6f){why="ściana: brzeg pełny, tło przejrzyste, fala jasna";return false;}
            if(Math.Abs(GlyphVisible(3.5f)-0.56f)>0.001f){why="zanikanie 3–4 m";return false;}
            if(Math.Abs(HazeVisible(3f)-1f)>0.001f || HazeVisible(5f)!=0f){why="zmarszczka odwrotnie do runy";return false;}
            if(BindruneStrokeCount!=5){why="bindruna: laska + 2 Kenaz (po 2 ramiona); romby to ramki, nie kreski";return false;}
            if(Math.Abs(BindruneInner-0.47f)>0.0001f || Math.Abs(BindruneKenaz-0.53f)>0.0001f){why="wewnętrzny romb 0,47, Kenaz do (±0,53, ±1)";return false;}
            if(Math.Abs(BindruneStrokes[0])>0.0001f || Math.Abs(BindruneStrokes[1]-1f)>0.0001f || Math.Abs(BindruneStrokes[3]+1f)>0.0001f){why="laska przez wierzchołki zewnętrznego rombu (0,±1)";return false;}
            if(Math.Abs(BindruneStrokes[6]+BindruneKenaz)>0.0001f || Math.Abs(BindruneStrokes[10]-BindruneKenaz)>0.0001f){why="górny Kenaz z (0, s) do (±(1−s), 1)";return false;}
            if(Math.Abs(GlyphFill-0.425f)>0.0001f || Math.Abs(GlyphSpan(2f,BlockerHeight)-0.85f)>0.0001f){why="skala 0,425 mniejszego boku otworu (połowa poprzedniej)";return false;}
            if(Math.Abs(GlyphSpan(8f,6f)-2.55f)>0.0001f || Math.Abs(GlyphSpan(1f,6f)-GlyphFill)>0.0001f){why="bindruna rośnie z otworem, zachowuje proporcje";return false;}
            if(Math.Abs(GlyphUnitStroke-0.03764706f)>0.0001f){why="grubość kreski zachowuje kształt przy mniejszej skali";return false;}
            // Both strings are built with the default 2 × 2.2 m opening, an empty pool and the
            // barrier off; the Contains checks then look for each language's texts.
            string pl=HoverBody(true,2f,BlockerHeight,0f,400f,false,false),en=HoverBody(false,2f,BlockerHeight,0f,400f,false,false);
            if(!pl.Contains("Flow:")||!en.Contains("Przepływ:")||!pl.Contains("barrier off")||!en.Contains("zapora wyłączona")){why="podpowiedź PL/EN stan i zapas";return false;}
            if(!pl.Contains("toggle barrier")||!en.Contains("włącz / wyłącz zaporę")||!pl.Contains("Hold $KEY_Use")||!en.Contains("Przytrzymaj $KEY_Use")||!pl.Contains("Shift+$KEY_Use")||!en.Contains("Shift+$KEY_Use")){why="podpowiedź klawiszy E / przytrzymaj / Shift+E";return false;}
            if(!HoverBody(true,2f,BlockerHeight,10f,400f,true,true).Contains("under attack")||!HoverBody(false,2f,BlockerHeight,10f,400f,true,true).Contains("pod atakiem")){why="podpowiedź pod atakiem";return false;}
            if(Costs.Length!=3||Costs[0].Amount!=4||Costs[2].Item!="MagiaRuniczna_Esencja"){why="receptura FineWood 4, Iron 2, Esencja 1";return false;}
            if(!IsHazeShader("Custom/HeatDistort")||IsHazeShader("Custom/StaticRock")||IsHazeName("heath_bush")){why="rozpoznawanie efektu zmarszczki";return false;}
            why="próg 2×0,62×0,10 m, wrota do 8×6 m (krok 0,10), pula 400×√(A/A0), bezczynność 0,5×√(A/A0), pod atakiem ×4, FineWood 4 / Iron 2 / Esencja 1"; return true;
        }
        /// <summary>
        /// Drives the tap/hold state through one scripted session with a 0.6 s threshold. Each step
        /// depends on the ref state left by the previous one, so the steps cannot be reordered.
        /// </summary>
        private static bool UseSeqOk(out string why) {
            float pressAt=-1f,to=0f;
            bool pend=false,started=false;
            // Shift+E tylko na alt, bez alt / hold / hold+alt.
            if(ShiftOpensPanel(false,false,ref pend)||!ShiftOpensPanel(true,false,ref pend)
               ||ShiftOpensPanel(true,true,ref pend)) {why="Shift+E otwiera panel tylko na alt bez hold";return false;}
            // Starting from a pending tap, a valid Shift press must clear it.
            pend=true;ShiftOpensPanel(true,false,ref pend);
            if(pend) {why="Shift+E kasuje oczekiwanie na krótki tap";return false;}
            // The value 10 passed in is only a press timestamp for the sequence.
            if(!BeginTap(ref pressAt,ref pend,ref started,ref to,AbsentHitchSec)
               || !pend || started) {why="E down zaczyna tap";return false;}
            // A release 0.3 s after the press, below the 0.6 s threshold, must toggle and leave no
            // state behind.
            int r=UseTick(ref pend,ref started,pressAt,pressAt+0.3f,0.6f,false,true,true);
            if(r!=UseToggle || pend || started) {why="krótki tap przełącza, nie napełnia";return false;}
            // A new press 10 s later opens a second tap for the hold path.
            BeginTap(ref pressAt,ref pend,ref started,ref to,pressAt+10f);
            r=UseTick(ref pend,ref started,pressAt,pressAt+0.3f,0.6f,true,true,true);
            if(r!=UseShowHold || !pend || started) {why="przed progiem tylko pasek, bez przełączenia";return false;}
            r=UseTick(ref pend,ref started,pressAt,pressAt+0.6f,0.6f,true,true,true);
            if(r!=UseCharge || pend || !started) {why="próg przytrzymania zaczyna napełnianie, kasuje tap";return false;}
            r=UseTick(ref pend,ref started,pressAt,pressAt+1f,0.6f,true,true,true);
            if(r!=UseCharge || !started) {why="trwanie hold tylko napełnia";return false;}
            r=UseTick(ref pend,ref started,pressAt,pressAt+1.2f,0.6f,false,true,true);
            if(r!=UseEndCharge || started || r==UseToggle) {why="puszczenie po hold kończy napełnianie i nie przełącza";return false;}
            // With a hold forced to be running, BeginTap must refuse and leave the hold intact.
            started=true; if(BeginTap(ref pressAt,ref pend,ref started,ref to,pressAt+10f) || !started) {why="nowy tap nie przerywa trwającego hold w ten sam ciąg";return false;}
            why=""; return true;
        }
    }
}
