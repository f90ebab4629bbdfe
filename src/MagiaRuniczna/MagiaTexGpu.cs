using System;
using UnityEngine;

namespace MagiaRuniczna
{
    // Kompresja tekstur budowanych u nas: po wygenerowaniu mipów Texture2D.Compress
    // przerabia teksturę na format skompresowany, który zajmuje w GPU mniej pamięci.
    internal static class MagiaTexGpu
    {
        // Dokończenie tekstury: Apply z mipami (kopia CPU jeszcze zostaje), kompresja,
        // a na koniec wysyłka na kartę i zwolnienie kopii CPU.
        // Wymiary, które nie są wielokrotnością 4, nie podlegają kompresji — tylko Apply.
        internal static void Finish(Texture2D t)
        {
            if (t == null) return;
            // Block compression works on 4x4 blocks, so a 1022-pixel side cannot be compressed.
            if (!MagiaTexGpuRules.CanCompress(t.width, t.height))
            {
                // min. blok 4×4; wymiary nie pasują do kompresji
                t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                return;
            }
            try
            {
                // The texture must stay readable here, because Compress needs the CPU copy.
                t.Apply(updateMipmaps: true, makeNoLongerReadable: false);
                // A failed Compress is only logged; the final Apply below still uploads the
                // uncompressed texture and frees the CPU copy.
                t.Compress(highQuality: true);
            }
            catch (Exception ex) { MagiaLog.Site("TexGpu.Compress " + t.name, ex); }
            // The mips were already built before compression, so they are not rebuilt here; this
            // call only uploads and drops the CPU copy.
            try { t.Apply(updateMipmaps: false, makeNoLongerReadable: true); }
            catch (Exception ex) { MagiaLog.Site("TexGpu.Apply " + t.name, ex); }
        }
    }

    internal static class MagiaTexGpuRules
    {
        internal static bool CanCompress(int w, int h)
        {
            // The test (w & 3) == 0 means divisible by 4, e.g. 1024 passes and 1022 fails.
            return w >= 4 && h >= 4 && (w & 3) == 0 && (h & 3) == 0;
        }

        internal static bool SelfTest(out string why)
        {
            why = "kompresja tekstur";
            if (!MagiaTexGpuRules.CanCompress(1024, 1024) ||
                MagiaTexGpuRules.CanCompress(1022, 1024) ||
                MagiaTexGpuRules.CanCompress(2, 2))
                return false;
            why = "kompresja tekstur ok";
            return true;
        }
    }
}
