/*
 * Procedurally paints a 512-by-512 material atlas of sixteen regions: twelve base surface tiles (0
 * to 11) and four strips (12 to 15), three of which carry rune glyphs. Build asks
 * MagiaEngineer956Geom.TilePixels for each region's rectangle and samples TilePx or StripPx at
 * every pixel centre into float buffers of colour, height, metal, gloss and emission. It then
 * packs them into RGBA byte maps and derives normals from height without crossing region borders.
 * All randomness comes from the integer Hash with fixed seeds, so repeated builds give identical
 * bytes. TileMean averages a packed region, and SelfTest uses it, together with size, determinism
 * and normal-map checks, to confirm the expected look of several tiles.
 */
using System;

namespace MagiaRuniczna
{
    internal static class MagiaEngineer956Tex
    {
        /// <summary>
        /// Glyph indices into MagiaRuneGlyphTable.Strokes for strips 12, 13 and 14; an index
        /// outside 0..23 makes Glyph return null and leaves that slot blank. The array length sets
        /// how many cells RuneDist splits the strip into.
        /// </summary>
        private static readonly int[] RunesGold = { 8,16,15,0,11,22,10,12 };
        private static readonly int[] RunesIce  = { 5,2,17,18,5,13,2,21 };
        private static readonly int[] RunesEmber= { 16,13,11,15,16,7,0,22, 16,9,14,23,16,19 };

        /// <summary>
        /// Edge length of the square atlas in pixels; every output map holds N*N*4 bytes, which
        /// SelfTest checks as 1048576.
        /// </summary>
        internal const int N=512;

        // ------------ szum -------------
        private static float Hash(int x,int y,int s)
        { unchecked { int h=x*374761393+y*668265263+s*1274126177; h=(h^(int)((uint)h>>13))*1274126177; h=(h^(int)((uint)h>>16)); return(float)((uint)(h&0xFFFFFF))/16777216f; } }
        /// <summary>
        /// Smoothstep 3t²-2t³, used by Value; Hash above maps a lattice point and seed to [0,1) by
        /// dividing its low 24 bits by 2^24.
        /// </summary>
        private static float Smooth(float t)=> t*t*(3f-2f*t);
        /// <summary>
        /// Value noise hashes the four lattice corners around (x,y) and blends them bilinearly with
        /// smoothstepped fractions. Because the weights form a convex blend, the result stays in
        /// [0,1) and equals corner a exactly at integer points.
        /// </summary>
        private static float Value(float x,float y,int s)
        { int ix=(int)Math.Floor(x),iy=(int)Math.Floor(y);
            float fx=Smooth(x-ix),fy=Smooth(y-iy);
            float a=Hash(ix,iy,s),b=Hash(ix+1,iy,s),c=Hash(ix,iy+1,s),d=Hash(ix+1,iy+1,s);
            return a+(b-a)*fx+(c-a)*fy+(a-b-c+d)*fx*fy; }
        /// <summary>
        /// Sums oct octaves of Value with amplitude halving from 0.5 and frequency growing by 2.03
        /// per octave, each on seed s+31i. Dividing by the summed amplitudes (0.9375 for four
        /// octaves) keeps the output in [0,1).
        /// </summary>
        private static float Fbm(float x,float y,int s,int oct=4)
        { float s0=0,amp=0.5f,fr=1,nrm=0;
            for(int i=0;i<oct;i++)
            { s0+=Value(x*fr,y*fr,s+i*31)*amp;nrm+=amp;amp*=0.5f;fr*=2.03f; }
            return s0/nrm; }
        /// <summary>
        /// Cellular noise: each unit cell holds one feature point jittered by hashes on seeds s and
        /// s+7. Scanning the 3x3 block around (x,y) finds the nearest point, whose distance is
        /// returned and whose seed s+13 hash goes to id as a per-cell value in [0,1). The starting
        /// squared distance 9 never survives, since the own cell's point lies within sqrt(2).
        /// </summary>
        private static float Cells(float x,float y,int s,out float id)
        { int ix=(int)Math.Floor(x),iy=(int)Math.Floor(y);
            float best=9,bid=0;
            for(int dy=-1;dy<=1;dy++)for(int dx=-1;dx<=1;dx++)
            { float px=ix+dx+Hash(ix+dx,iy+dy,s);
                float py2=iy+dy+Hash(ix+dx,iy+dy,s+7);
                float d=(px-x)*(px-x)+(py2-y)*(py2-y);
                if(d<best){best=d;bid=Hash(ix+dx,iy+dy,s+13);} }
            id=bid; return (float)Math.Sqrt(best); }

        private static float Clamp01(float v)=> v<0?0:(v>1?1:v);
        private static float Lerp(float a,float b,float t)=> a+(b-a)*t;

        private static Px Col(float r,float g,float b,float h,float metal,float gloss) { return new Px { R=r,G=g,B=b,H=h,Metal=metal,Gloss=gloss }; }

        // ------------ glify -----------
        private static float[][] Norm(float[][] st,out float w)
        {
            // Finds the bounding box of all x,y pairs, then recentres each point on the box centre
            // and divides by the box height (at least 0.05), so a glyph spans y from -0.5 to 0.5.
            // w receives width over height, and a trailing unpaired value stays 0 in the copy.
            float mnx=1e6f,mxx=-1e6f,mny=1e6f,mxy=-1e6f;
            foreach(var path in st)
                for(int i=0;i+1<path.Length;i+=2) {
                    if(path[i]<mnx){mnx=path[i];} if(path[i]>mxx){mxx=path[i];}
                    if(path[i+1]<mny){mny=path[i+1];} if(path[i+1]>mxy){mxy=path[i+1];}
                }
            float h=Math.Max(mxy-mny,0.05f);
            w=(mxx-mnx)/h;
            var r=new float[st.Length][];
            for(int i=0;i<st.Length;i++) {
                r[i]=new float[st[i].Length];
                for(int j=0;j+1<st[i].Length;j+=2) {
                    r[i][j]=(st[i][j]-(mnx+mxx)*0.5f)/h;
                    r[i][j+1]=(st[i][j+1]-(mny+mxy)*0.5f)/h;
                } }
            return r;
        }
        /// <summary>
        /// Projects p onto line a-b and clamps the parameter to [0,1], so points past an end
        /// measure to that endpoint; a near-zero-length segment is treated as the point a.
        /// </summary>
        private static float SegDist(float px,float py,float ax,float ay,float bx,float by)
        {
            float vx=bx-ax,vy=by-ay,len2=vx*vx+vy*vy;
            float t=len2>1e-9f?Clamp01(((px-ax)*vx+(py-ay)*vy)/len2):0;
            float dx=ax+t*vx-px,dy=ay+t*vy-py;
            return (float)Math.Sqrt(dx*dx+dy*dy);
        }

        /// <summary>
        /// Returns the distance in strip-height units from (u,v) to the nearest rune stroke, or 9
        /// when none is found. For RunesGold, aspect 8 over 8 runes gives cells of width 1, so
        /// u=0.3 lands at x=2.4 in cell 2, centred at 2.5. Only that cell and its two neighbours
        /// are tested, because a normalised glyph can overhang its own cell.
        /// </summary>
        private static float RuneDist(float u,float v,int[] ids,float aspect,float glyphH)
        {
            int n=ids.Length;
            float cw=aspect/n;                       // szerokosc komorki glifu
            float x=u*aspect,y=v-0.5f;               // srodek paska
            int i0=(int)Math.Floor(x/cw); if(i0<0)i0=0; if(i0>=n)i0=n-1;
            float best=9f;
            for(int i=i0-1;i<=i0+1;i++)
            {
                if(i<0||i>=n)continue;
                var strokes=Glyph(ids[i]); if(strokes==null)continue;
                float ox=(i+0.5f)*cw;
                // Dividing by glyphH maps the unit-height normalised glyph onto glyphH of the
                // strip height; the segment distance is scaled back by glyphH below.
                float lx=(x-ox)/glyphH;
                float ly=y/glyphH;
                foreach(var path in strokes)
                    for(int j=0;j+3<path.Length;j+=2)
                    {
                        // Each path is a polyline, so consecutive point pairs form the segments.
                        float d=SegDist(lx,ly,path[j],path[j+1],path[j+2],path[j+3])*glyphH;
                        if(d<best)best=d;
                    }
            }
            return best;
        }

        /// <summary>
        /// Lazy cache of normalised strokes, one slot per table entry 0..23.
        /// </summary>
        private static readonly float[][][] s_glyph=new float[24][][];
        private static float[][] Glyph(int id)
        {
            if(id<0||id>=24)return null;
            if(s_glyph[id]!=null)return s_glyph[id];
            // A lookup that throws yields null and leaves the slot empty, so the table is
            // consulted again on the next call.
            try{float w;s_glyph[id]=Norm(MagiaRuneGlyphTable.Strokes[id],out w);}catch(System.Exception){return null;}
            return s_glyph[id];
        }

        // --------- tafle bazowe 0..11 --------------
        private static Px TilePx(int tile,float u,float v,int px,int py)
        {
            // d1 is coarse four-octave noise and d2 finer three-octave noise, both on the per-tile
            // seed and reused by several cases.
            int s=tile*101;
            float d1=Fbm(u*6f,v*6f,s+3,4),d2=Fbm(u*22,v*22,s+9,3);

            // Each case returns colour, H (which feeds only the normal map through neighbour
            // differences), metal and gloss; only cases 8 and 10 set emission.
            switch(tile)
            {
            case 0: // zelazo
            { float c=Cells(u*9f,v*9f,11,out var cid);
                float crater=Clamp01(1f-c*1.6f); crater=crater*crater;
                // Thin seams appear where the stretched noise lies within 1/60 of 0.5, lifting
                // brightness and gloss.
                float seam=Clamp01(1f-Math.Abs(Fbm(u*3f,v*40f,5,2)-0.5f)*60f)*0.5f;
                float y=0.17f+d1*0.08f+d2*0.05f-crater*0.03f+seam*0.1f+cid*0.02f;
                var res=Col(y*1.02f,y*0.97f,y*0.92f,
                    0.5f-crater*0.35f+d2*0.15f,
                    0.82f,
                    0.38f+seam*0.3f+d2*0.1f);
                // Rust starts where noise exceeds 0.62 and reaches its 0.5 cap at 0.745. For
                // example, noise 0.6825 gives 0.125, pulling colour toward brown and cutting metal
                // by 0.7 times that amount.
                float rust=Clamp01((Fbm(u*4f,v*4f,77,4)-0.62f)*4f)*0.5f;
                res.R=Lerp(res.R,0.28f,rust);res.G=Lerp(res.G,0.14f,rust);res.B=Lerp(res.B,0.07f,rust);
                res.Metal*=1f-rust*0.7f;res.Gloss*=1f-rust*0.6f;
                return res;
            }
            case 1:
            {   float v1=Fbm(u*2f,v*90f,21,2);
                float y=0.12f+d1*0.05f+v1*0.06f;
                // edge is 0.08 on the top and bottom rows and fades to 0 once v is 1/30 from
                // either side.
                float edge=Clamp01(1f-Math.Min(v,1f-v)*30f)*0.08f; // jasna krawedz
                return Col(y+edge,y*1.04f+edge,y*1.16f+edge,0.5f+(v1-0.5f)*0.3f,0.92f,0.58f+v1*0.12f); }
            case 2: case 3:
            {   bool leather=tile==3;
                // Ridges come from a sine across u warped by low-frequency folds. wear is 1 at
                // stretched-cell feature points and 0 beyond distance 1/4.5, and a higher lit
                // picks the darker end of each Lerp.
                float fold=Fbm(u*3f,v*1.2f,31,4)*2.2f;
                float bull=(float)Math.Sin((u*26f+fold*3.2f)*Math.PI);
                float dull=0.5f+0.5f*bull;
                float nit=Fbm(u*60f,v*4f,33,2);
                float wear=Clamp01(1f-Cells(u*2.2f,v*1.4f,35,out _)*4.5f);
                float lit=Clamp01(dull*0.55f+nit*0.35f+wear*0.4f);
                var c=leather
                    ? Col(Lerp(0.66f,0.50f,lit),Lerp(0.58f,0.43f,lit),Lerp(0.47f,0.35f,lit),0.5f-dull*0.25f-wear*0.2f+nit*0.1f,0f,0.28f)
                    : Col(Lerp(0.30f,0.17f,lit),Lerp(0.17f,0.09f,lit),Lerp(0.09f,0.05f,lit),0.5f-dull*0.25f-wear*0.2f+nit*0.1f,0f,0.32f);
                // Moisture blends toward pale blue where d2 exceeds 0.55 and is capped at 0.35
                // from d2 of about 0.667 upward.
                if(leather){ float moist=Clamp01((d2-0.55f)*3f)*0.35f; c.R=Lerp(c.R,0.8f,moist);c.G=Lerp(c.G,0.88f,moist);c.B=Lerp(c.B,0.95f,moist); }
                return c; }
            case 4: case 5:
            {   bool mura=tile==5;
                // m is the fractional part of 3u+7v, giving diagonal bands; qv marks grooves
                // within 1/22 of each band edge.
                float m=(u*3f+v*7f)%1f;if(m<0)m+=1;
                float qv=Clamp01(1f-Math.Min(m,1f-m)*22f);
                float ck=Clamp01(1f-Cells(u*34f,v*34f,41,out _)*1.4f);
                float mut=0f;
                // Marks sit where m is within 0.025 of 0.12 or 0.88, on alternate segments chosen
                // by the parity of the truncated (3u-7v)*9; they replace the colour with a fixed
                // light tone.
                if(Math.Abs(Math.Abs(m-0.5f)-0.38f)<0.025f&&((int)((u*3f-v*7f)*9f)&1)==0) mut=1f;
                float x2=0.85f+d1*0.25f-qv*0.35f+ck*0.05f;
                var c=mura? Col(0.15f*x2,0.19f*x2,0.27f*x2,0.6f-qv*0.5f+ck*0.08f-mut*0.1f,0f,0.22f+ck*0.08f)
                                   : Col(0.36f*x2,0.21f*x2,0.12f*x2,0.6f-qv*0.5f+ck*0.08f-mut*0.1f,0f,0.24f+ck*0.08f);
                if(mut>0) { c.R=mura?0.62f:0.7f;c.G=mura?0.66f:0.6f;c.B=mura?0.72f:0.42f; }
                return c; }
            case 6: // mosiadz
            {   float hx=u*10f,hy=v*10f*1.1547f;
                float edge=HexEdge(hx,hy);
                float rim=Clamp01(1f-edge*14f);
                float x=0.85f+d1*0.2f-rim*0.45f;
                return Col(0.74f*x,0.55f*x,0.25f*x,0.6f-rim*0.5f,1f,0.66f-rim*0.3f+d2*0.08f); }
            case 7:
            {   float base_=Clamp01((Fbm(u*5f,v*5f,51,4)-0.55f)*3.5f);
                return Col(Lerp(0.66f,0.32f,base_),Lerp(0.36f,0.52f,base_),Lerp(0.20f,0.44f,base_),
                    0.5f+d2*0.2f,Lerp(0.95f,0.10f,base_),Lerp(0.62f,0.20f,base_)); }
            case 8:
            {   float band=(float)Math.Abs(Math.Sin((u*18f+Fbm(u*2f,v*3f,61,4)*4f)*Math.PI));
                float glow=Clamp01(1f-band*3f);
                float fade=v;   // ciemniejszy w koncu
                var c=Col(Lerp(0.22f,0.10f,fade)+glow*0.18f,Lerp(0.09f,0.05f,fade)+glow*0.07f,0.05f+glow*0.02f,
                    0.5f+glow*0.3f+d2*0.1f,0.12f,0.78f);
                c.Er=glow*0.10f; c.Eg=glow*0.04f;
                return c; }
            case 9:
            {   float w=Fbm(u*30f,v*2f,71,3);
                // wear is 0 for v below 0.6 and reaches 1 at v=1, darkening toward that end; w
                // adds streaks stretched along v.
                float wear=Clamp01((v-0.6f)*2.5f);
                return Col(Lerp(0.82f,0.48f,wear)*(0.9f+w*0.15f),Lerp(0.74f,0.32f,wear)*(0.9f+w*0.15f),Lerp(0.54f,0.16f,wear)*(0.9f+w*0.15f),0.5f+w*0.2f,0.05f,0.55f); }
            case 10: // lod
            {   float ic=Cells(u*7f,v*7f,81,out var icId);
                // Brightens pixels where the cell distance here and at a point shifted by
                // (0.37,0.21) differ by less than 1/9, peaking at 0.6 when they match.
                float samples=Clamp01(1f-Math.Abs(ic-Cells(u*7f+0.37f,v*7f+0.21f,81,out _))*9f)*0.6f;
                float depth=0.5f+0.5f*Fbm(u*3f,v*3f,83,4);
                var c=Col(Lerp(0.38f,0.70f,depth)+samples*0.25f,Lerp(0.66f,0.88f,depth)+samples*0.12f,0.95f,
                    0.5f+samples*0.4f-icId*0.1f,0.15f,0.92f);
                // Because depth is at least 0.5, vein is at least about 0.41, so every ice pixel
                // emits blue-cyan light; SelfTest measures this on tile 10.
                float vein=(0.3f+0.45f*depth*depth+samples*0.35f);
                c.Er=0.16f*vein;c.Eg=0.52f*vein;c.Eb=0.85f*vein;
                return c; }
            case 11:
            {   float r=Cells(u*6f,v*6f,91,out var rid);
                float rust=Clamp01(1f-r*1.5f);rust*=rust;
                float d=Fbm(u*2f,v*2f,93,4);
                float deep=0.075f+d1*0.05f+rid*0.015f;
                return Col(deep,deep*1.02f,deep*1.12f+d*0.02f,
                    0.5f-rust*0.35f+d2*0.12f,
                    0.8f,0.46f+d*0.15f); }
            // Tiles outside 0..11 get a plain grey.
            default: return Col(0.5f,0.5f,0.5f,0.5f,0,0.3f);
            }
        }

        private static float HexEdge(float x,float y)
        {
            float a=Tri(x), b=Tri(x*0.5f+y*0.8660254f), c=Tri(x*0.5f-y*0.8660254f);
            return Math.Min(a,Math.Min(b,c));
        }
        private static float Tri(float t){ return Math.Abs(t-(float)Math.Floor(t)-0.5f); }

        // -------- paski z runami 12..15 --------
        private static Px StripPx(int strip,float u,float v)
        {
            // n only varies the background glint, between 0.9 and 1.15.
            float n=Fbm(u*40,v*3,strip*7+101,4);
            int[] runes; float aspect,gr,gg,gb,gemR,gemG,gemB,metal;
            // Strip 15 has no runes: a domain-warped flow whose emission pulses from 0.75 to 1.25
            // times an orange-red; SelfTest expects its mean emission to be above 0.4.
            if(strip==15)
            {
                float f=Fbm(u*18+Fbm(u*6f,v*2f,5,4)*3,v*2.5f,9,4);
                float pulse2=0.75f+0.5f*f;
                var fire=Col(1f,0.62f+f*0.2f,0.2f+f*0.1f,0.5f+f*0.1f,0f,0.9f);
                fire.Er=1f*pulse2; fire.Eg=0.52f*pulse2; fire.Eb=0.12f*pulse2;
                return fire;
            }
            else if(strip==13){ runes=RunesIce;aspect=8f;gr=0.35f;gg=0.8f;gb=1.15f;gemR=0.11f;gemG=0.12f;gemB=0.15f;metal=0.9f;}
            else if(strip==14){ runes=RunesEmber;aspect=15f;gr=1.2f;gg=0.32f;gb=0.08f;gemR=0.07f;gemG=0.07f;gemB=0.08f;metal=0.8f;}
            else { runes=RunesGold;aspect=8f;gr=1.05f;gg=0.55f;gb=0.14f;gemR=0.12f;gemG=0.12f;gemB=0.14f;metal=0.9f;}

            // Any strip other than 13, 14 or 15, strip 12 included, gets the gold set. Runes fill
            // 0.66 of the strip height, and with d in strip-height units, a pixel is a raised
            // stroke below 0.055 and a groove up to 0.105.
            float d=RuneDist(u,v,runes,aspect,0.66f);
            float emboss=0.055f;
            float groove=0.105f;

            float glint=0.9f+n*0.25f;
            var c=Col(gemR*glint,gemG*glint,gemB*glint,0.55f,metal,0.5f);
            // obramowanie paska
            if(Math.Min(v,1f-v)<0.07f) { c.R=0.62f;c.G=0.46f;c.B=0.2f;c.Metal=1f;c.Gloss=0.62f;c.H=0.7f; }
            // The border band within 0.07 of either long edge is painted first, so strokes and
            // grooves that reach it override it.
            if(d<groove) {
                if(d<emboss) {
                    // t is 1 on the stroke centreline and 0 at its outer edge, and k runs from
                    // 0.55 to 1. For gold at d=0.0275, t=0.5 and k=0.775, giving red emission of
                    // about 0.81; glow values above 1 stay raw here and are clipped only when
                    // packed.
                    float t=Clamp01(1f-d/emboss);
                    c.R=Lerp(0.7f,1f,t);c.G=Lerp(0.48f,0.78f,t);c.B=Lerp(0.18f,0.36f,t);
                    if(strip==13){c.R=Lerp(0.55f,0.80f,t);c.G=Lerp(0.78f,0.95f,t);c.B=1f;}
                    if(strip==14){c.R=1f;c.G=Lerp(0.30f,0.55f,t);c.B=Lerp(0.08f,0.20f,t);}
                    c.Metal=1f;c.Gloss=0.70f;c.H=0.35f;
                    float k=0.55f+0.45f*t;
                    c.Er=gr*k;c.Eg=gg*k;c.Eb=gb*k;
                } else {
                    // In the groove ring, t is 1 next to the stroke and 0 at distance 0.105,
                    // darkening colour by up to 60 percent and lowering height from 0.55 to 0.15.
                    float t=Clamp01(1f-(d-emboss)/(groove-emboss));
                    c.R*=1f-0.6f*t;c.G*=1f-0.6f*t;c.B*=1f-0.6f*t;c.H=0.55f-0.4f*t;
                }
            }
            return c;
        }

        /// <summary>
        /// Clamps to [0,1] and rounds to a byte; 0.5 packs as 128 because Math.Round sends 127.5 to
        /// the even neighbour.
        /// </summary>
        private static byte B(float v)=> (byte)Math.Round(Clamp01(v)*255f);

        internal static Atlas Build()
        {
            // Stage one fills float buffers per region; pixels no region covers stay zero with
            // owner 0, and where regions overlap, a later one overwrites an earlier one.
            int n=N;
            var alb=new float[n*n*3];
            var height=new float[n*n];
            var metal=new float[n*n*2];
            var em=new float[n*n*3];
            var owner=new int[n*n];

            for(int t=0;t<16;t++)
            {
                MagiaEngineer956Geom.TilePixels(t,out int x0,out int y0,out int w,out int h);
                for(int j=0;j<h;j++)
                    for(int i=0;i<w;i++)
                    {
                        // Sampling at pixel centres keeps u and v strictly inside (0,1).
                        float u=(i+0.5f)/w,v=(j+0.5f)/h;
                        var c=t>=12?StripPx(t,u,v):TilePx(t,u,v,i,j);
                        int og=(y0+j)*n+(x0+i);
                        // owner lets the normal pass keep its height differences inside one
                        // region.
                        owner[og]=t;
                        alb[og*3]=c.R;alb[og*3+1]=c.G;alb[og*3+2]=c.B;
                        height[og]=c.H;metal[og*2]=c.Metal;metal[og*2+1]=c.Gloss;
                        em[og*3]=c.Er;em[og*3+1]=c.Eg;em[og*3+2]=c.Eb;
                    }
            }

            // Stage two packs albedo with opaque alpha, metal in RGB with gloss in alpha, and
            // emission scaled by 0.8 so raw values up to 1.25 fit before clipping. EmissionMax
            // records the largest raw channel before that scaling.
            var o=new Atlas { Size=n,Albedo=new byte[n*n*4],Normal=new byte[n*n*4],Metal=new byte[n*n*4],Emission=new byte[n*n*4] };
            float emMax=0;
            for(int y=0;y<n;y++)
                for(int x=0;x<n;x++)
                {
                    int p=y*n+x,op=p*4;
                    o.Albedo[op]=B(alb[p*3]);o.Albedo[op+1]=B(alb[p*3+1]);o.Albedo[op+2]=B(alb[p*3+2]);o.Albedo[op+3]=255;
                    o.Metal[op]=B(metal[p*2]);o.Metal[op+1]=B(metal[p*2]);o.Metal[op+2]=B(metal[p*2]);o.Metal[op+3]=B(metal[p*2+1]);
                    float er=em[p*3],eg=em[p*3+1],eb=em[p*3+2];
                    emMax=Math.Max(emMax,Math.Max(er,Math.Max(eg,eb)));
                    o.Emission[op]=B(er*0.8f);o.Emission[op+1]=B(eg*0.8f);o.Emission[op+2]=B(eb*0.8f);o.Emission[op+3]=255;

                    // normalne z wysokosci, tylko w obrebie tej samej tafli
                    int pw=owner[p];
                    // These are central differences of height; Hgt substitutes the pixel's own
                    // height for a neighbour outside the atlas or in another region, halving the
                    // slope at borders instead of mixing materials.
                    float l=Hgt(height,owner,n,x-1,y,pw,height[p]),r=Hgt(height,owner,n,x+1,y,pw,height[p]);
                    float dn=Hgt(height,owner,n,x,y-1,pw,height[p]),u2=Hgt(height,owner,n,x,y+1,pw,height[p]);
                    // Strips use a gentler slope factor than tiles.
                    float k=pw>=12?2.2f:3.0f;
                    float nx=(l-r)*k,ny=(dn-u2)*k,nz=1f;
                    float il=(float)Math.Sqrt(nx*nx+ny*ny+nz*nz); nx/=il;ny/=il;
                    // Channel layout is 255, Y, Z, X, so a flat pixel packs as 255,128,255,128.
                    // With l-r=0.1 on a tile, nx=0.3 and the length is about 1.044, so X becomes
                    // about 0.287 and packs as 164.
                    o.Normal[op]=255;o.Normal[op+1]=B(ny*0.5f+0.5f);o.Normal[op+2]=B(nz/il*0.5f+0.5f);o.Normal[op+3]=B(nx*0.5f+0.5f);
                }
            o.EmissionMax=emMax;
            return o;
        }
        private static float Hgt(float[] h,int[] owner,int n,int x,int y,int tile,float self)
        {
            if(x<0||y<0||x>=n||y>=n)return self;
            int p=y*n+x; if(owner[p]!=tile)return self; return h[p];
        }

        // --------------- srednie tafli ---------------
        internal static void TileMean(Atlas a,int tile,out float r,out float g,out float b,out float em)
        {
            // Averages the region's albedo bytes and, for em, the brightest emission channel of
            // each pixel, scaled back to [0,1]; em therefore includes Build's 0.8 factor, and a
            // region of zero pixels yields NaN.
            MagiaEngineer956Geom.TilePixels(tile,out int x0,out int y0,out int w,out int h);
            double sr=0,sg=0,sb=0,swm=0;int cnt=0;
            for(int j=y0;j<y0+h;j++)
                for(int i=x0;i<x0+w;i++)
                {
                    int p=(j*a.Size+i)*4;
                    sr+=a.Albedo[p];sg+=a.Albedo[p+1];sb+=a.Albedo[p+2];
                    swm+=Math.Max(a.Emission[p],Math.Max(a.Emission[p+1],a.Emission[p+2]));cnt++;
                }
            r=(float)(sr/cnt/255.0);g=(float)(sg/cnt/255.0);b=(float)(sb/cnt/255.0);em=(float)(swm/cnt/255.0);
        }

        internal static bool SelfTest(out string detail)
        {
            int n=0; string bad=null;
            // T counts every check and keeps only the label of the first failure; detail becomes
            // that label, or OK followed by the count of 9.
            void T(bool ok,string what){n++;if(!ok&&bad==null)bad=what;}
            var a=Build();
            // 1048576 is 512*512*4 bytes.
            T(a.Albedo.Length==1048576&&a.Normal.Length==1048576&&a.Metal.Length==1048576&&a.Emission.Length==1048576,"rozmiary map");
            // A second build is compared against the first on every 997th byte of albedo and
            // normals.
            var b=Build();bool same=true;
            for(int k=0;k<a.Albedo.Length;k+=997){if(a.Albedo[k]!=b.Albedo[k]||a.Normal[k]!=b.Normal[k]){same=false;break;}}
            T(same,"deterministyczny");
            TileMean(a,0,out var ir,out var ig,out _,out var ie);
            TileMean(a,6,out var br,out _,out var bb,out _);
            TileMean(a,10,out var ir2,out _,out var ib2,out var ie2);
            TileMean(a,2,out var wr,out _,out var wb,out _);
            TileMean(a,12,out _,out _,out _,out var sgo);
            TileMean(a,13,out _,out _,out _,out var se);
            TileMean(a,14,out _,out _,out _,out var sem);
            TileMean(a,15,out _,out _,out _,out var ce);
            T(ir<0.35f&&ig<0.35f&&ie<0.02f,"żelazo ciemne, bez emisji");
            T(br>bb+0.15f&&br>0.35f,"mosiądz złocisty");
            T(ib2>ir2&&ie2>0.08f,"lód niebieski i świeci");
            T(wr>wb&&wr<0.4f,"orzech brązowy");
            // Strips 12 to 14 must glow a little on average, while strip 12 must stay below 0.5
            // because only its runes emit.
            T(sgo>0.01f&&se>0.01f&&sem>0.01f&&sgo<0.5f,"runy na paskach świecą, tło nie");
            T(ce>0.4f,"rdzeń jadu świeci");
            // normalne: nie wszystkie plaskie, kanal 0 zawsze 255
            int flat=0,tot=0,off=0;
            // Step 52 is a multiple of 4, so each sample hits channel 0 of every 13th pixel; a
            // sample counts as flat when its X and Y bytes are both 128.
            for(int k=0;k<a.Normal.Length;k+=52)
            {
                tot++;
                if(a.Normal[k+1]==128&&a.Normal[k+3]==128)flat++;
                if(a.Normal[k]!=255)off++;
            }
            T(flat<tot*0.9f&&off==0,"mapa normalnych z rzeźbą");
            detail=bad==null?("OK "+n):bad;
            return bad==null;
        }

        /// <summary>
        /// Packed output: four RGBA byte maps of Size*Size pixels and the peak raw emission.
        /// </summary>
        internal sealed class Atlas { public byte[] Albedo,Normal,Metal,Emission; public int Size; public float EmissionMax; }

        /// <summary>
        /// Per-pixel sample returned by TilePx and StripPx; emission fields default to 0, so
        /// non-glowing materials never set them.
        /// </summary>
        private struct Px { public float R,G,B,H,Metal,Gloss,Er,Eg,Eb; }
    }
}
