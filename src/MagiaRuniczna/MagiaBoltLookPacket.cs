/*
 * Adds an optional 16-byte trailer to a package: the marker 499, a kind and two floats. When
 * nothing follows, Read returns kind 0.
 */
namespace MagiaRuniczna
{
    internal static class MagiaBoltLookPacket
    {
        internal static void Write(ZPackage pkg, int kind, float over, float charge)
        {
            // Kind 0 writes nothing, which Read takes as the default.
            if (kind == 0) return;
            pkg.Write(499);
            pkg.Write(kind);
            pkg.Write(over);
            pkg.Write(charge);
        }

        internal static bool Read(ZPackage pkg, out int kind, out float over, out float charge)
        {
            kind = 0;
            over = 0f;
            charge = 0f;
            if (pkg.GetPos() == pkg.Size()) return true;
            // Four 4-byte values must remain exactly; any other length is rejected.
            if (pkg.Size() - pkg.GetPos() != 16) return false;
            if (pkg.ReadInt() != 499) return false;
            int k = pkg.ReadInt();
            float o = pkg.ReadSingle();
            float c = pkg.ReadSingle();
            // Only kinds 1 and 2 are accepted, with finite non-negative floats; over is capped at
            // 1000.
            if (k < 1 || k > 2 || !MagiaTx.Finite(o) || !MagiaTx.Finite(c) || o < 0f || c < 0f) return false;
            kind = k;
            over = o > 1000f ? 1000f : o;
            charge = c;
            return true;
        }
    }
}
