/*
 * Runs a shared vision mode tied to the Mannaz rune: every frame Tick turns input and flags into a
 * latch state (from the rune's Use press or a separate hotkey), charges a per-second load on the
 * cast flow, and switches the astral view and aura on or off. While vision shows, Refresh gathers
 * world places about once a second and rebuilds markers about every half second. Markers come from
 * nearby creatures plus places, are ranked by gaze and distance, capped at 64, checked for
 * occlusion and passed through the rules' selection. DrawGui then paints them in OnGUI. Claim lets
 * the use arbiter decide whether a Use press belongs to this vision.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Y = MagiaRuniczna.MagiaAstralSight;
using M = RuneOfMannaz.MannazMark;
using R = MagiaRuniczna.MannazVisionRules;
using S = RuneOfMannaz.MannazPlaces;
using A = MagiaRuniczna.MagiaAstralKey933Rules;
using C = MagiaRuniczna.MagiaCastFlow;

namespace MagiaRuniczna
{
    /// <summary>Wzrok Mannaz: wspólny astralny wzrok przy runie Mannaz.</summary>
    internal static class MannazVision
    {
        /// <summary>
        /// Missing config is treated as defaults: Enabled reads null as on, and Tick falls back to
        /// 1.5 for the focus cost.
        /// </summary>
        internal static ConfigEntry<bool> EnabledCfg;
        internal static ConfigEntry<float> FocusCostCfg;

        /// <summary>
        /// Rune-driven latch and focus state, advanced by R.Step each tick and reset to default by
        /// Quiet.
        /// </summary>
        private static R.State s_state;
        /// <summary>
        /// Rate currently held on the flow load, fed back into LoadSlack and ResolvePay next tick;
        /// zeroed whenever the load is released.
        /// </summary>
        private static float s_heldRate;
        /// <summary>
        /// One-shot guards so each out-of-flow message is shown once per episode and re-armed when
        /// the condition clears.
        /// </summary>
        private static bool s_saidDry;
        private static bool s_saidDrop;
        /// <summary>
        /// Makes Apply register with the arbiter only once.
        /// </summary>
        private static bool s_registered;
        /// <summary>
        /// Vision latch toggled by the hotkey, kept apart from the rune latch in s_state and
        /// cleared on death, logout or scene loss.
        /// </summary>
        private static bool s_keyLatch;

        private static R.ScanClock s_live;
        private static R.ScanClock s_worldClock;

        /// <summary>
        /// Screen marker drawn by DrawGui; Shape 0 is a diamond, 1 a small square, 2 a wide bar, 3
        /// a tall rotated bar.
        /// </summary>
        internal struct Mark
        {
            public Vector3 Pos;
            public float R, G, B, A;
            public float PulseHz;
            public float Scale;
            public int Shape;
            public string Label;
        }
        /// <summary>
        /// Unfiltered source: Cat 0 is a creature with Kind and Who set, other Cat values come from
        /// the place list with a Label.
        /// </summary>
        private struct Raw
        {
            public Vector3 Pos;
            public float Height;
            public int Cat;
            public int Kind;
            public string Label;
            public bool Belt;
            public Character Who;
        }

        /// <summary>
        /// Buffers reused between rebuilds; s_pos, s_cats and s_labels are parallel lists filled by
        /// CopyVision.
        /// </summary>
        private static readonly List<Mark> s_marks = new List<Mark>();
        private static readonly List<Raw> s_world = new List<Raw>();
        private static readonly List<Raw> s_raw = new List<Raw>();
        private static readonly List<R.Cand> s_cand = new List<R.Cand>();
        private static readonly List<int> s_pick = new List<int>();
        private static readonly List<Vector3> s_pos = new List<Vector3>();
        private static readonly List<int> s_cats = new List<int>();
        private static readonly List<string> s_labels = new List<string>();

        internal static void Bind(ConfigFile cfg)
        {
            // Binding happens once; later calls with another file are ignored.
            if (cfg == null || EnabledCfg != null) return;
            EnabledCfg = cfg.Bind("17 - Astralny wzrok", "MannazWzrokV1", true,
                "Krótkie E przy Mannaz włącza wspólny wzrok: stwory, rudy, miejsca, kamienie runiczne i dzikie znaki naraz. Wyłączone = E tego nie robi, a dawny klawisz też nie.");
            FocusCostCfg = cfg.Bind("17 - Astralny wzrok", "MannazWzrokSkupienieObciazenieV1", 1.5f,
                new ConfigDescription("Obciążenie przepływu na sekundę, dopóki przy Mannaz trzymasz E i wzrok jest skupiony. Zwykły wzrok zostaje przy dawnym koszcie.",
                    new AcceptableValueRange<float>(0f,20f)));
        }

        internal static void Apply(Harmony harmony)
        {
            // The flag is set before Register, so a failing register is not retried.
            if (s_registered || harmony == null) return;
            s_registered = true;
            MagiaUseArbiter.Register(harmony, "MannazVision", Claim);
        }

        internal static void Tick()
        {
            // On a dedicated server the rules refuse client rendering and Tick falls through to
            // Quiet.
            bool dedicated=false;
            try{dedicated=ZNet.instance!=null&&ZNet.instance.IsDedicated();}catch(Exception e){MagiaLog.Site("MannazVision.Dedicated",e);}
            Player lp=Player.m_localPlayer;
            if(!R.AllowClientRender(dedicated,lp!=null)){Quiet();return;}
            if(!R.Authoritative(lp!=null)){Quiet();return;}
            R.Flags fl=FlagsOf(lp);
            var step=R.Step(s_state,fl);
            s_state=step.State;
            // A stop condition drops the hotkey latch before the toggle and key handlers run this
            // tick.
            if(A.KeyStop(fl.StopDeath,fl.StopLogout,fl.StopScene))s_keyLatch=false;
            bool rune=s_state.Latched;
            bool keyBefore=s_keyLatch;
            // The rune toggle and the hotkey edge both act on one shared latched value, which is
            // written back into s_state afterwards.
            A.OnRuneToggle(ref rune,ref s_keyLatch,step.Toggled);
            bool key=KeyEdge(out bool keyIsP);
            DiagKey(lp,key,fl.Blocked);
            // Conflict is only checked on a key press: build mode together with a loaded Gizmo
            // plugin, and whether the key is P, let the rules decline the press.
            A.OnKey(ref rune,ref s_keyLatch,key,fl.Blocked,A.PlaceConflict(key&&InPlaceMode(lp),key&&GizmoLoaded(),keyIsP));
            s_state.Latched=rune;
            if(keyBefore!=s_keyLatch)MagiaRunicznaPlugin.Log?.LogInfo("[Wzrok 933] klawisz: "+(s_keyLatch?"włączony":"wyłączony")+(Chosen(lp)?" (Mannaz w ręce)":" (bez Mannaz)"));
            bool o=false;
            float f=0f;
            // o reports whether the flow load is active; f is the slack left, computed with the
            // rate this vision already holds.
            try{o=MagiaCastFlow.LoadOn;if(o)f=MagiaCastFlow.LoadSlack(s_heldRate);}catch(Exception e){MagiaLog.Site("MannazVision.Flow",e);}
            float low=Y.CostCfg!=null?Y.CostCfg.Value:0.5f;
            float key933=Y.KeyCost933Cfg!=null?Y.KeyCost933Cfg.Value:0.8f;
            // With the hotkey latch on, the base rate depends on whether Mannaz is equipped, using
            // the key cost; otherwise the plain astral cost applies.
            float rateLow=s_keyLatch ? A.BaseRate(Chosen(lp),low,key933,0.5f) : low;
            float rateFocus=FocusCostCfg!=null?FocusCostCfg.Value:1.5f;
            // Payment is asked for while either latch is on; focus uses the separate focus rate.
            R.Pay pay=R.ResolvePay(s_state.Latched||s_keyLatch,s_state.Focus,f,s_heldRate,rateLow,rateFocus,o);
            // With the hotkey latch, AfterPay may drop both latches when the flow is exhausted;
            // without it the rune latch simply follows the pay result.
            if(s_keyLatch){bool r=s_state.Latched;A.AfterPay(ref r,ref s_keyLatch,pay.Exhausted);s_state.Latched=r;}
            else s_state.Latched=pay.Latched;
            Speak(lp,pay);
            try
            {
                // Release clears both load names, while holding only uses the Mannaz one, so a
                // leftover astral load is never kept alongside it.
                if(pay.Release||pay.Rate<=0f){MagiaCastFlow.LoadRelease("obciazenie:wzrok-mannaz");MagiaCastFlow.LoadRelease("obciazenie:wzrok-astralny");s_heldRate=0f;}
                else{MagiaCastFlow.LoadHold("obciazenie:wzrok-mannaz",pay.Rate);s_heldRate=pay.Rate;}
            }catch(Exception e){MagiaLog.Site("MannazVision.Pay",e);}
            bool focusVisible=pay.Show&&pay.Focus;
            try{MagiaAstralSight.ApplyView(pay.Show,focusVisible);}catch(Exception e){MagiaLog.Site("MannazVision.View",e);}
            try{MagiaAstralSight.Tick();}catch(Exception e){MagiaLog.Site("MannazVision.Draw",e);}
            // Markers are cleared immediately when vision stops, so DrawGui has nothing left to
            // paint.
            if(pay.Show&&lp!=null)Refresh(lp);else ClearMarks();
            try{if(pay.Show&&lp!=null)MagiaAstralAura.Tick(lp,focusVisible);else MagiaAstralAura.Clear();}catch(Exception e){MagiaLog.Site("MannazVision.Aura",e);}
        }

        /// <summary>
        /// Sets both scan clocks' waits to the same periods that Refresh passes to Due.
        /// </summary>
        internal static void Kick(){s_live.Wait=0.5f;s_worldClock.Wait=1f;}
        internal static void ClearMarks(){s_marks.Clear();}

        private static Texture2D s_px;
        private static GUIStyle s_lab;
        /// <summary>
        /// Called from OnGUI; draws nothing unless the astral view is on and markers exist.
        /// </summary>
        internal static void DrawGui()
        {
            if(!Y.On||s_marks.Count==0)return;
            var cam=Camera.main;if(cam==null)return;
            // A single white pixel is created lazily and tinted through GUI.color for every
            // marker.
            if(s_px==null){s_px=new Texture2D(1,1);s_px.SetPixel(0,0,Color.white);s_px.Apply();}
            if(s_lab==null)s_lab=new GUIStyle(GUI.skin.label){fontSize=12,alignment=TextAnchor.UpperCenter};
            var col=GUI.color;var mtx=GUI.matrix;
            try
            {
                float t=Time.time;
                for(int i=0;i<s_marks.Count;i++)
                {
                    var m=s_marks[i];
                    Vector3 sp=cam.WorldToScreenPoint(m.Pos);
                    // Points behind the camera have non-positive depth and are skipped.
                    if(sp.z<=0f)continue;
                    float pulse=1f+0.14f*Mathf.Sin(t*m.PulseHz+i);
                    // Size shrinks with depth: 220/depth clamped to 5..18 px, so depth 20 gives 11
                    // px, depth 5 clamps to 18 and depth 100 clamps to 5, then scaled and pulsed
                    // by about 14 percent.
                    float sz=Mathf.Clamp(220f/Mathf.Max(1f,sp.z),5f,18f)*m.Scale*pulse;
                    GUI.color=new Color(m.R,m.G,m.B,m.A);
                    // GUI coordinates grow downward while screen points grow upward, hence the
                    // flip against Screen.height.
                    float cx=sp.x,cy=Screen.height-sp.y;
                    // Shapes 0 and 3 are rotated 45 degrees about their centre before drawing.
                    if(m.Shape==0||m.Shape==3)GUIUtility.RotateAroundPivot(45f,new Vector2(cx,cy));
                    float w=sz,h=sz;
                    if(m.Shape==1){w*=0.72f;h*=0.72f;}else if(m.Shape==2){w*=1.35f;h*=0.38f;}else if(m.Shape==3){w*=0.7f;h*=1.55f;}
                    GUI.DrawTexture(new Rect(cx-w*0.5f,cy-h*0.5f,w,h),s_px);
                    // The matrix is restored after every marker so the next one and the label are
                    // not rotated.
                    GUI.matrix=mtx;
                    // Labels sit 16 px above the marker and are drawn slightly more opaque.
                    if(!string.IsNullOrEmpty(m.Label))
                    {GUI.color=new Color(m.R,m.G,m.B,Mathf.Clamp01(m.A+0.15f));GUI.Label(new Rect(cx-70f,cy-h*0.5f-16f,140f,16f),m.Label,s_lab);}
                }
            }
            finally{GUI.color=col;GUI.matrix=mtx;}
        }

        /// <summary>
        /// World places refresh every second; markers rebuild on the half-second clock or whenever
        /// the world list changed.
        /// </summary>
        private static void Refresh(Player p)
        {
            float dt=Time.deltaTime;
            bool worldDue=s_worldClock.Due(dt,1f);
            bool live=s_live.Due(dt,0.5f);
            if(worldDue)CollectWorld(p);
            if(live||worldDue)BuildMarks(p);
        }

        /// <summary>
        /// Fills s_world with places within 68 m; on a copy failure it returns with the list empty.
        /// </summary>
        private static void CollectWorld(Player p)
        {
            s_world.Clear();s_pos.Clear();s_cats.Clear();s_labels.Clear();
            try{S.CopyVision(p.transform.position,68f,s_pos,s_cats,s_labels);}
            catch(Exception e){MagiaLog.Site("MannazVision.World",e);return;}
            bool belt=false;
            // The Isaz_6 belt check marks only category 1 entries as belt-revealed.
            try{belt=MagiaBeltEihwaz.Copies("Isaz_6")>0;}catch(Exception e){MagiaLog.Site("MannazVision.Belt",e);}
            // Uses the shortest of the three parallel lists so a size mismatch cannot index out of
            // range.
            int n=s_pos.Count;
            if(s_cats.Count<n)n=s_cats.Count;
            if(s_labels.Count<n)n=s_labels.Count;
            for(int i=0;i<n;i++)
            {
                // Category 2 markers float at 2.4 m, others at 1.5 m.
                float height=s_cats[i]==2?2.4f:1.5f;
                s_world.Add(new Raw{Pos=s_pos[i],Height=height,Cat=s_cats[i],Label=s_labels[i],Belt=belt&&s_cats[i]==1});
            }
        }

        /// <summary>
        /// Rebuilds s_marks from creatures plus cached places: filter by range, rank, cap at 64,
        /// add occlusion and shimmer, then let R.Select choose.
        /// </summary>
        private static void BuildMarks(Player p)
        {
            s_raw.Clear();
            try
            {
                foreach(var c in Character.GetAllCharacters())
                {
                    if(c==null)continue;
                    bool player=false,dead=false,bird=false;
                    try{player=c.IsPlayer();}catch(Exception e){MagiaLog.Site("MannazVision.Player",e);}
                    try{dead=c.IsDead();}catch(Exception e){MagiaLog.Site("MannazVision.Dead",e);}
                    try{bird=M.IsBirdPrefab(Utils.GetPrefabName(c.gameObject)??"");}catch(Exception e){MagiaLog.Site("MannazVision.Bird",e);}
                    if(R.SkipCreature(player,dead,bird))continue;
                    bool tame=false,enemy=false,boss=false;
                    try{tame=c.IsTamed();}catch(Exception e){MagiaLog.Site("MannazVision.Tame",e);}
                    try{enemy=BaseAI.IsEnemy(p,c);}catch(Exception e){MagiaLog.Site("MannazVision.Enemy",e);}
                    try{boss=c.IsBoss();}catch(Exception e){MagiaLog.Site("MannazVision.Boss",e);}
                    // Priority is boss over tame over enemy, anything else is neutral: a tamed
                    // boss is still kind 3.
                    int kind=boss?3:tame?1:enemy?0:2;
                    float height=1.6f;
                    try{height=c.GetHeight()+0.35f;}catch(Exception e){MagiaLog.Site("MannazVision.Height",e);}
                    s_raw.Add(new Raw{Pos=c.transform.position,Height=height,Cat=0,Kind=kind,Who=c});
                }
            }catch(Exception e){MagiaLog.Site("MannazVision.Creatures",e);}
            for(int i=0;i<s_world.Count;i++)s_raw.Add(s_world[i]);
            var cam=Camera.main;
            // Without a main camera the eye falls back to 1.5 m above the player and the player's
            // facing.
            Vector3 eye=cam!=null?cam.transform.position:p.transform.position+Vector3.up*1.5f;
            Vector3 fwd=cam!=null?cam.transform.forward:p.transform.forward;
            bool focus=Y.Focus;
            s_cand.Clear();
            var keep=new List<int>();
            for(int i=0;i<s_raw.Count;i++)
            {
                var r=s_raw[i];
                // Range is measured on the horizontal plane only, so height differences do not
                // exclude a target.
                float d=new Vector2(r.Pos.x-p.transform.position.x,r.Pos.z-p.transform.position.z).magnitude;
                if(d>68f)continue;
                Vector3 to=r.Pos+Vector3.up*r.Height-eye;
                // GazeDot is the cosine between view direction and the marker top; points within
                // 0.1 m of the eye count as straight ahead.
                float dot=to.sqrMagnitude>0.01f?Vector3.Dot(fwd,to.normalized):1f;
                keep.Add(i);
                s_cand.Add(new R.Cand{Cat=r.Cat,Dist=d,GazeDot=dot,BeltXRay=r.Belt,Kind=r.Kind});
            }
            var rank=new List<int>();
            for(int i=0;i<keep.Count;i++)rank.Add(i);
            // Sorts positions in keep, not raw indices; CompareRank reads s_cand, which is aligned
            // with keep.
            rank.Sort(CompareRank);
            // At most 64 candidates go on to raycasts and selection.
            if(rank.Count>64)rank.RemoveRange(64,rank.Count-64);
            var nc=new List<R.Cand>();
            var nr=new List<Raw>();
            for(int j=0;j<rank.Count;j++)
            {
                int ci=rank[j];
                int ri=keep[ci];
                var r=s_raw[ri];
                var view=s_cand[ci];
                Vector3 pos=r.Pos+Vector3.up*r.Height;
                // Occlusion is stored on the candidate that goes into the new list.
                view.Occluded=Occluded(eye,pos,r.Who);
                Vector3 final=pos;
                float shimmer=R.Fuzz(r.Cat,focus,view.GazeDot);
                if(shimmer>0f)
                {
                    // Shimmer shifts the marker horizontally by an offset seeded from the source
                    // position and category.
                    MannazPlaceRules.Offset(MannazPlaceRules.Seed(r.Pos.x,r.Pos.z,r.Cat+1),shimmer,out float ox,out float oz);
                    final.x+=ox;final.z+=oz;
                }
                nc.Add(view);
                nr.Add(new Raw{Pos=final,Height=r.Height,Cat=r.Cat,Kind=r.Kind,Label=r.Label,Belt=r.Belt,Who=r.Who});
            }
            s_cand.Clear();s_raw.Clear();
            // Both lists are rebuilt in rank order so one index refers to the same target in
            // s_cand and s_raw, as R.Select and the loop below assume.
            for(int i=0;i<nc.Count;i++){s_cand.Add(nc[i]);s_raw.Add(nr[i]);}
            R.Select(s_cand,focus,s_pick);
            s_marks.Clear();
            int labels=0;
            for(int i=0;i<s_pick.Count;i++)
            {
                int ci=s_pick[i];
                var c=s_cand[ci];
                var r=s_raw[ci];
                R.Aura a=c.Cat==0?R.CreatureAura(c.Kind,focus,c.GazeDot):PlaceAura(c.Cat,focus,c.GazeDot);
                string lab=null;
                // Creatures never get labels; R.ShowLabel sees the running label count, so it can
                // limit how many appear.
                if(c.Cat!=0 && R.ShowLabel(focus,c.GazeDot,labels))
                {lab=r.Label;labels++;}
                s_marks.Add(new Mark{Pos=r.Pos,R=a.R,G=a.G,B=a.B,A=a.A,PulseHz=a.PulseHz,Scale=a.Scale,Shape=a.Shape,Label=lab});
            }
        }

        /// <summary>
        /// Starts from the neutral creature aura and overrides colour, shape and pulse per place
        /// category, then dims alpha to 90 percent.
        /// </summary>
        private static R.Aura PlaceAura(int cat,bool focus,float gaze)
        {
            R.Aura a=R.CreatureAura(2,focus,gaze);
            // Category 1 pulses faster (1.8 instead of 0.8 Hz) only while focused and looked at
            // within the gaze threshold.
            if(cat==1){a.R=0.95f;a.G=0.62f;a.B=0.28f;a.Shape=2;a.PulseHz=focus&&gaze>=0.9063078f?1.8f:0.8f;}
            else if(cat==2){a.R=0.45f;a.G=0.72f;a.B=1f;a.Shape=1;a.PulseHz=0.55f;}
            else{a.R=0.72f;a.G=0.55f;a.B=1f;a.Shape=3;a.PulseHz=1.1f;}
            a.A*=0.9f;
            return a;
        }

        /// <summary>
        /// Descending score with index as tie-break gives a deterministic order from List.Sort.
        /// </summary>
        private static int CompareRank(int a,int b)
        {
            float sa=RankScore(s_cand[a]);
            float sb=RankScore(s_cand[b]);
            int c=sb.CompareTo(sa);
            if(c==0)return a.CompareTo(b);
            return c;
        }
        private static float RankScore(R.Cand c)
        {
            // Distances are at most 68 m, so any candidate at or above the gaze threshold outranks
            // every other: looked-at at 60 m scores 940, not looked-at at 2 m scores -2.
            return c.GazeDot>=0.9063078f?1000f-c.Dist:-c.Dist;
        }

        /// <summary>
        /// Targets closer than 0.8 m, or a failed raycast, count as visible.
        /// </summary>
        private static bool Occluded(Vector3 from,Vector3 to,Character ignore)
        {
            Vector3 d=to-from;
            float dist=d.magnitude;
            if(dist<0.8f)return false;
            RaycastHit[] hits=null;
            // Casts against all layers and ignores triggers; RaycastAll returns unsorted hits, so
            // every hit is examined.
            try{hits=Physics.RaycastAll(from,d/dist,dist,-1,QueryTriggerInteraction.Ignore);}
            catch(Exception e){MagiaLog.Site("MannazVision.Ray",e);return false;}
            if(hits==null)return false;
            for(int i=0;i<hits.Length;i++)
            {
                var col=hits[i].collider;
                if(col==null)continue;
                // The target's own colliders and any player collider never block the view.
                if(ignore!=null && col.GetComponentInParent<Character>()==ignore)continue;
                if(col.GetComponentInParent<Player>()!=null)continue;
                // Only hits more than 2.5 m before the target count, so ground or objects right at
                // the target do not hide it.
                if(hits[i].distance<dist-2.5f)return true;
            }
            return false;
        }

        private static void Speak(Player p,R.Pay pay)
        {
            if(p==null)return;
            if(pay.Exhausted && !s_saidDry)
            {
                s_saidDry=true;
                try{p.Message(MessageHud.MessageType.Center,"Wzrok gaśnie: za mało wolnego przepływu.",0,null,false);}catch(Exception e){MagiaLog.Site("MannazVision.Msg",e);}
            }
            if(!pay.Exhausted)s_saidDry=false;
            // Same once-per-episode scheme for losing focus.
            if(pay.FocusDropped && !s_saidDrop)
            {
                s_saidDrop=true;
                try{p.Message(MessageHud.MessageType.Center,"Skupienie opada: za mało wolnego przepływu.",0,null,false);}catch(Exception e){MagiaLog.Site("MannazVision.MsgFocus",e);}
            }
            if(!pay.FocusDropped)s_saidDrop=false;
        }

        /// <summary>
        /// Full reset: latches and held rate cleared, both loads released, the view turned off if
        /// it was on, markers removed.
        /// </summary>
        private static void Quiet()
        {
            s_state=default(R.State);
            s_keyLatch=false;
            s_heldRate=0f;
            try{MagiaCastFlow.LoadRelease("obciazenie:wzrok-mannaz");MagiaCastFlow.LoadRelease("obciazenie:wzrok-astralny");}catch(Exception e){MagiaLog.Site("MannazVision.Quiet",e);}
            try{if(MagiaAstralSight.On)MagiaAstralSight.ApplyView(false,false);}catch(Exception e){MagiaLog.Site("MannazVision.QuietView",e);}
            ClearMarks();
        }

        /// <summary>
        /// Arbiter callback; only the local player's fresh Use or JoyUse press can be claimed, and
        /// any error means no claim.
        /// </summary>
        private static bool Claim(Player p)
        {
            try
            {
                if(p==null || p!=Player.m_localPlayer)return false;
                bool edge=false;
                try{edge=ZInput.GetButtonDown("Use")||ZInput.GetButtonDown("JoyUse");}catch(Exception e){MagiaLog.Site("MannazVision.Edge",e);}
                return Would(p,edge);
            }catch(Exception e){MagiaLog.Site("MannazVision.Claim",e);return false;}
        }
        private static bool Would(Player p,bool edge)
        {
            bool attack=false;
            try{attack=ZInput.GetButton("Attack")||ZInput.GetButton("JoyAttack");}catch(Exception e){MagiaLog.Site("MannazVision.Attack",e);}
            return R.WouldClaim(edge,MagiaAstralSight.InputBlocked(),Chosen(p),Vanilla(p),Other(p),attack,Enabled());
        }

        private static R.Flags FlagsOf(Player p)
        {
            bool use=false;
            try{use=ZInput.GetButton("Use")||ZInput.GetButton("JoyUse");}catch(Exception e){MagiaLog.Site("MannazVision.Use",e);}
            bool attack=false;
            try{attack=ZInput.GetButton("Attack")||ZInput.GetButton("JoyAttack");}catch(Exception e){MagiaLog.Site("MannazVision.Attack2",e);}
            bool noScene=false;
            // If the scene check throws, the scene counts as missing.
            try{noScene=ZNetScene.instance==null;}catch(Exception e){MagiaLog.Site("MannazVision.Scene",e);noScene=true;}
            bool dead=false;
            try{dead=p != null && p.IsDead();}catch(Exception e){MagiaLog.Site("MannazVision.DeadFlag",e);}
            bool chosen=Chosen(p);
            // The stop flags are mutually exclusive: logout without a player, scene loss with a
            // player, death otherwise, and StopRune only for a live player in a scene without
            // Mannaz equipped.
            return new R.Flags
            {
                UseDown=use,
                Blocked=MagiaAstralSight.InputBlocked(),
                Eligible=chosen,
                VanillaInteract=Vanilla(p),
                OtherMagic=Other(p),
                AttackHeld=attack,
                Enabled=Enabled(),
                Dt=Time.deltaTime,
                StopDeath=dead,
                StopLogout=p==null,
                StopScene=p!=null && noScene,
                StopRune=p!=null && !dead && !noScene && !chosen,
                StopDisable=false
            };
        }

        private static bool Enabled()
        {
            // Brak bindu znaczy włączone.
            return EnabledCfg==null || EnabledCfg.Value;
        }

        /// <summary>
        /// Falls back to P when the key setting is unbound; a main key of None disables the hotkey.
        /// </summary>
        private static bool KeyEdge(out bool keyIsP)
        {
            keyIsP=false;
            try
            {
                var k933=Y.Key933Cfg;
                var spec=k933!=null ? k933.Value : new KeyboardShortcut(KeyCode.P);
                if(spec.MainKey==KeyCode.None)return false;
                keyIsP=spec.MainKey==KeyCode.P;
                // KeyboardShortcut.IsDown also checks the modifiers, so a raw press with extra
                // modifiers returns false here.
                return spec.IsDown();
            }catch(Exception e){MagiaLog.Site("MannazVision.Key933",e);return false;}
        }

        /// <summary>
        /// Logs every raw press of the main key with the reason it was accepted or refused:
        /// modifier mismatch, open UI, or Gizmo build mode.
        /// </summary>
        private static void DiagKey(Player p,bool edge,bool blocked)
        {
            try
            {
                var k933=Y.Key933Cfg;
                var spec=k933!=null ? k933.Value : new KeyboardShortcut(KeyCode.P);
                if(spec.MainKey==KeyCode.None||!Input.GetKeyDown(spec.MainKey))return;
                string why=!edge?"skrót nie pasuje (wciśnięty Shift/Ctrl/Alt?)":
                    blocked?"zablokowane: "+(MagiaHotkeyGate.Typing?"pisanie ":"")+(InventoryGui.IsVisible()?"ekwipunek ":"")+(Menu.IsVisible()?"menu ":"")+(Minimap.IsOpen()?"mapa ":"")+(GrimuarUI.IsOpen?"grimuar ":"")+(Chat.instance!=null&&Chat.instance.HasFocus()?"czat ":"")+(TextInput.IsVisible()?"pole tekstu ":""):
                    (InPlaceMode(p)&&GizmoLoaded())?"tryb budowania z ComfyGizmo":"przyjęty";
                MagiaRunicznaPlugin.Log?.LogInfo("[Wzrok 4244] "+spec.MainKey.ToString()+": "+why+(Chosen(p)?" (Mannaz w ręce)":" (bez Mannaz)")+", wzrok "+(MagiaAstralSight.On?"wł.":"wył."));
            }catch(Exception e){MagiaLog.Site("MannazVision.DiagKey",e);}
        }

        private static bool InPlaceMode(Player p)
        {
            try{return p!=null&&p.InPlaceMode();}catch(Exception e){MagiaLog.Site("MannazVision.PlaceMode",e);return false;}
        }
        /// <summary>
        /// Cached plugin check: -1 unknown, 0 absent, 1 present.
        /// </summary>
        private static int s_gizmo=-1;
        private static bool GizmoLoaded()
        {
            if(s_gizmo<0)
            {
                // Set to 0 before scanning so a failed scan is cached as absent and not repeated.
                s_gizmo=0;
                try{
                    foreach(var kv in BepInEx.Bootstrap.Chainloader.PluginInfos){
                        // Matches any plugin GUID containing gizmo, case-insensitively.
                        if(kv.Key!=null && kv.Key.IndexOf("gizmo",StringComparison.OrdinalIgnoreCase)>=0){s_gizmo=1;break;}
                    }
                    if(s_gizmo==1)MagiaRunicznaPlugin.Log?.LogInfo("[Wzrok 933] ComfyGizmo wczytany – w trybie budowania P zostaje dla Gizmo (selectTargetPieceKey).");
                }catch(Exception e){MagiaLog.Site("MannazVision.Gizmo",e);}
            }
            return s_gizmo==1;
        }

        private static bool Chosen(Player p)
        {
            if(p==null)return false;
            try{return RuneOfMannaz.RuneCaster.IsRuneEquipped(p);}catch(Exception e){MagiaLog.Site("MannazVision.Chosen",e);return false;}
        }

        /// <summary>
        /// On error this reports vanilla-first as true.
        /// </summary>
        private static bool Vanilla(Player p){try{return MagiaUseArbiter.VanillaFirst(p);}catch(Exception e){MagiaLog.Site("MannazVision.Vanilla",e);return true;}}
        private static bool Other(Player p)
        {
            // Circle pouring, a pending glyph placement, or a failure in these checks all report
            // another use of the key.
            try{if(MagiaCirclePour.WouldConsumeUse(p)||MagiaGlyphPlace.Pending)return true;}catch(Exception e){MagiaLog.Site("MannazVision.Other",e);return true;}
            return ModPiece(p);
        }

        /// <summary>
        /// True when the hovered object is a mod target or has an Interactable or Hoverable whose
        /// type is defined in this plugin's assembly; errors also return true.
        /// </summary>
        private static bool ModPiece(Player p)
        {
            if(p==null)return false;
            GameObject h=null;
            try{h=p.GetHoverObject();}catch(Exception e){MagiaLog.Site("MannazVision.Hover",e);return true;}
            if(h==null)return false;
            try{if(MagiaObjSpell.IsModTarget(h))return true;}catch(Exception e){MagiaLog.Site("MannazVision.Mod",e);return true;}
            try
            {
                var pk=h.GetComponentInParent<Interactable>() as Component;
                if(pk!=null && pk.GetType().Assembly==typeof(MannazVision).Assembly)return true;
                var hv=h.GetComponentInParent<Hoverable>() as Component;
                if(hv!=null && hv.GetType().Assembly==typeof(MannazVision).Assembly)return true;
            }catch(Exception e){MagiaLog.Site("MannazVision.Piece",e);return true;}
            return false;
        }
    }
}
