using System;
using System.IO;
using BepInEx;
using UnityEngine;

namespace MagiaRuniczna
{
    // Pamięć pikseli tekstur (ramki, runy).
    //
    //  - Piksele wygenerowanej tekstury zapisujemy w katalogu pamięci podręcznej BepInEx
    //    jako surowe bajty RGBA, a przy następnym starcie wczytujemy je zamiast generować
    //    od nowa. Ten plik niczego nie klasyfikuje, tylko odczytuje/zapisuje tablicę pikseli.
    //  - Nazwa pliku zawiera wersję pluginu, więc nowa wersja nie ładuje starych pikseli
    //    zapisanych pod tym samym kluczem.
    //  - Wczytanie przyjmuje tylko plik o dokładnie spodziewanej liczbie pikseli.
    internal static class MagiaPixelCache
    {
        private static bool s_sprzatniete;
        // Stare pliki: pierwszy zapis w sesji kasuje pliki po innych wersjach pluginu
        // (tylko raz na sesję).
        private static string Dir()
        {
            // Any exception from resolving the cache path returns null, and every caller then
            // treats the cache as unavailable instead of failing.
            try { return Path.Combine(Paths.CachePath, "MagiaRuniczna"); }
            catch (Exception ex) { MagiaLog.Site("PixelCache.Dir", ex); return null; }
        }

        private static string FileOf(string key)
        {
            var dir = Dir();
            return dir == null ? null : Path.Combine(dir, MagiaPixelCacheRules.FileName(key, MagiaRunicznaPlugin.PluginVersion));
        }

        // Wczytuje piksele zapisane wcześniej dla klucza i dokładnie tego rozmiaru.
        // Brak pliku albo zły rozmiar: nic nie wczytuje i zwraca false, generator maluje zwykle.
        internal static bool TryLoad(string key, int count, out Color32[] px)
        {
            px = null;
            try
            {
                var path = FileOf(key);
                if (path == null || !File.Exists(path)) return false;
                var raw = File.ReadAllBytes(path);
                // Each pixel takes 4 bytes (RGBA), so 768x384 needs exactly 1,179,648 bytes; a
                // truncated file or one of another size is rejected.
                if (raw.Length != count * 4) return false;
                px = new Color32[count];
                for (int i = 0, b = 0; i < count; i++, b += 4)
                    px[i] = new Color32(raw[b], raw[b + 1], raw[b + 2], raw[b + 3]);
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("PixelCache.Load " + key, ex); px = null; return false; }
        }

        private static void Sprzatnij(string dir)
        {
            // The flag is set before the deletion runs, so a failed cleanup is not retried in this
            // session.
            if (s_sprzatniete) return;
            s_sprzatniete = true;
            try
            {
                // Files from another version differ only in this suffix, e.g.
                // "kamien_768x384_0.42.30.px" survives a 0.42.30 session while any other version's
                // file is deleted.
                var sfx = "_" + MagiaRunicznaPlugin.PluginVersion + ".px";
                foreach (var f in Directory.GetFiles(dir, "*.px"))
                    if (!f.EndsWith(sfx, StringComparison.Ordinal)) File.Delete(f);
            }
            catch (Exception ex) { MagiaLog.Site("PixelCache.Sprzatnij", ex); }
        }

        // Zapisuje piksele tekstury pod kluczem. Plik jest lokalną pamięcią podręczną —
        // błędy zapisu i sprzątania tylko trafiają do logu.
        internal static void Save(string key, Color32[] px)
        {
            if (px == null) return;
            try
            {
                var path = FileOf(key);
                if (path == null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Cleanup runs only on the first save and is skipped entirely in a session that
                // never saves.
                Sprzatnij(Path.GetDirectoryName(path));
                var raw = new byte[px.Length * 4];
                for (int i = 0, b = 0; i < px.Length; i++, b += 4)
                {
                    // The byte order must match TryLoad exactly (r, g, b, a), or cached textures
                    // load with swapped channels.
                    raw[b] = px[i].r; raw[b + 1] = px[i].g; raw[b + 2] = px[i].b; raw[b + 3] = px[i].a;
                }
                File.WriteAllBytes(path, raw);
            }
            catch (Exception ex) { MagiaLog.Site("PixelCache.Save " + key, ex); }
        }
    }
}
