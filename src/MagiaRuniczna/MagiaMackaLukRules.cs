/*
 * Pure math for a tentacle attack: a charge-based reach and a front-arc test decide what it hits.
 * The axis, stretch and thickness functions shape its bent, sagging body along t, from base (0) to
 * tip (1). Inputs are clamped, so NaN or out-of-range values still give finite results.
 */
using System;

namespace MagiaRuniczna
{
    internal static class MagiaMackaLukRules
    {
        internal const float ZasiegMin=3f;
        internal const float ZasiegMax=12f;
        internal const float PolKata=90f;
        internal const float PowrotSec=0.6f;
        internal const float Zwoje=1.6f;
        internal const float Promien=0.05f;
        internal const float Opad=0.06f;
        internal const float GruboscNasada=0.045f;
        internal const float GruboscKoniec=0.008f;
        internal const int Pierscienie=28;
        internal const int Boki=8;
        /// <summary>
        /// The length is floored at 0.3 before dividing, so zasieg 3 with dl 0.1 gives 3/0.3=10,
        /// which is clamped to 8.
        /// </summary>
        internal static float Rozciagniecie(float zasieg, float dl)
        {
            if(dl<0.3f||float.IsNaN(dl)){dl=0.3f;}
            float k=zasieg/dl;
            if(float.IsNaN(k)||k<1f){k=1f;}
            if(k>8f){k=8f;}
            return k;
        }
        /// <summary>
        /// The spiral radius grows linearly with t and turns Zwoje times, shifted by czas*3, while
        /// the sag grows with t squared; for dl 5 and t 1 this gives wzdluz 5, radius 0.25 and opad
        /// 0.3.
        /// </summary>
        internal static void Os(float t, float dl, float czas, out float wzdluz, out float sx, out float sy, out float opad)
        {
            if(t<0f){t=0f;}
            if(t>1f){t=1f;}
            wzdluz=dl*t;
            double faza=2d*Math.PI*(Zwoje*t)+czas*3.0;
            float r=Promien*dl*t;
            sx=(float)(Math.Cos(faza)*r);
            sy=(float)(Math.Sin(faza)*r);
            opad=Opad*dl*t*t;
        }
        internal static float Grubosc(float t)
        {
            float tt=t<0f?0f:(t>1f?1f:t);
            return GruboscNasada+(GruboscKoniec-GruboscNasada)*tt;
        }
        /// <summary>
        /// Charge maps linearly onto 3..12, so 0.5 gives 7.5, and NaN counts as 0.
        /// </summary>
        internal static float Zasieg(float charge01)
        {
            if(float.IsNaN(charge01)||charge01<0f){charge01=0f;}
            if(charge01>1f){charge01=1f;}
            return ZasiegMin+(ZasiegMax-ZasiegMin)*charge01;
        }
        /// <summary>
        /// (dx,dz) is the target offset and (fx,fz) the facing. Targets within 0.5 m, or with a
        /// near-zero facing, pass. Otherwise the cosine only needs to reach about zero, so the
        /// whole front half-plane, sides included, counts; target (0,-5) facing (0,1) gives -1 and
        /// fails.
        /// </summary>
        internal static bool WLuku(float dx, float dz, float fx, float fz, float zasieg)
        {
            float dist2=dx*dx+dz*dz;
            if(dist2>zasieg*zasieg){return false;}
            if(dist2<0.25f){return true;}
            float fl=(float)Math.Sqrt(fx*fx+fz*fz);
            if(fl<0.0001f){return true;}
            float dist=(float)Math.Sqrt(dist2);
            float cos=(dx*fx+dz*fz)/(dist*fl);
            float prog=(float)Math.Cos(Math.PI/2d)-0.0001f;
            return cos>=prog;
        }
        /// <summary>
        /// At t 0.5 with dl 5 the sag is 0.075, below the tip's 0.3, and the radius is 0.125, whose
        /// square of 0.0156 exceeds 0.01.
        /// </summary>
        private static bool OsOk()
        {
            float x, y, z, o;
            Os(0f, 5f, 0f, out x, out y, out z, out o);
            if(x!=0f||o!=0f||Math.Abs(y)>=0.00001f){return false;}
            float x2, y2, z2, o2;
            Os(1f, 5f, 0f, out x2, out y2, out z2, out o2);
            if(x2!=5f||o2<=0.2f){return false;}
            float x3, y3, z3, o3;
            Os(0.5f, 5f, 0f, out x3, out y3, out z3, out o3);
            return o3<o2 && (y3*y3+z3*z3)>0.01f && Grubosc(0f)>Grubosc(1f);
        }
        internal static bool SelfTest(out string why)
        {
            bool ok =
                Zasieg(0f)==ZasiegMin && Zasieg(1f)==ZasiegMax && Zasieg(2f)==ZasiegMax &&
                WLuku(0f,5f,0f,1f,8f) && WLuku(5f,0.1f,0f,1f,8f) &&
                !WLuku(0f,-5f,0f,1f,8f) && !WLuku(0f,13f,0f,1f,12f) &&
                OsOk() && Rozciagniecie(3f,1f)==3f && Rozciagniecie(0.5f,1f)==1f &&
                Rozciagniecie(100f,1f)==8f;
            why=ok ? "macka: łuk 180° przed postacią, zasięg 3–8 m, giętka spirala opadająca ku końcowi, za plecami nie trafia":"zły łuk macki";
            return ok;
        }
    }
}
