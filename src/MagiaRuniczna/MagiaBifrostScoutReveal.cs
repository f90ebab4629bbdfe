/*
 * Temporarily clears map fog in a world-space circle: Begin reads the minimap fog texture and
 * explored data through reflection, zeroes the red channel of unexplored pixels in the circle and
 * keeps their old colours in s_saved. Tick, called repeatedly while a reveal is live, ends it when
 * the player or map is gone or time is up, and every 15th call reapplies the cleared pixels. End
 * writes saved colours back and resets the shared state; Begin calls End first, so only one reveal
 * exists at a time.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Zwiad: chwilowe odsłonięcie mgły na mapie wokół wskazanego punktu.
    // Odsłonięte są tylko piksele jeszcze nieodkryte; ich stan jest zapisywany
    // i przywracany po upływie czasu, wylogowaniu lub zniknięciu mapy.
    internal static class MagiaBifrostScoutReveal
    {
        static float s_until;
        static bool s_live;
        /// <summary>
        /// Map the pixels were changed on; End falls back to it when Minimap.instance is already
        /// null.
        /// </summary>
        static Minimap s_map;
        /// <summary>
        /// Reflection handles filled by EnsureFields; when s_pix or s_tex is null, callers use 1
        /// and the fog texture width instead.
        /// </summary>
        static System.Reflection.FieldInfo s_fog, s_explored, s_pix, s_tex;
        static System.Reflection.MethodInfo s_worldToPixel, s_applyFlag;
        static int s_punchFrame;
        static bool s_hasCircle;
        /// <summary>
        /// Circle in world x/z with its end time, read by Covers; End does not reset these.
        /// </summary>
        static float s_cx, s_cz, s_cr, s_circleUntil;

        internal static bool Live { get { return s_live; } }

        internal static bool Covers(Vector3 world)
        {
            // The world height is ignored; only x and z are compared with the stored circle.
            return MagiaBifrost928Rules.ScoutCovers(s_hasCircle, Time.time, s_circleUntil, 20f,
                s_cx, s_cz, s_cr, world.x, world.z);
        }

        static System.Reflection.MethodInfo s_isExplored;
        // Rozróżnia miejsce odkryte od miejsca widocznego tylko spod zwiadu.
        internal static bool ExploredOrScouted(Vector3 world, out bool explored, out bool scouted)
        {
            // Explored defaults to true, so a missing map, a missing IsExplored method or an
            // exception all count the point as explored.
            explored = true;
            scouted = false;
            try
            {
                var map = Minimap.instance;
                if (map != null)
                {
                    // The lookup is cached once found and retried on later calls while it is null.
                    if (s_isExplored == null)
                        s_isExplored = AccessTools.Method(typeof(Minimap), "IsExplored", new Type[] { typeof(Vector3) });
                    if (s_isExplored != null) explored = (bool)s_isExplored.Invoke(map, new object[] { world });
                }
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.Zwiad.IsExplored", ex); explored = true; }
            scouted = Covers(world);
            return MagiaBifrost928Rules.FogAllows(explored, scouted);
        }

        // Zeruje kanał mgły w kole wokół punktu na podany czas; odkryte piksele zostają nietknięte.
        internal static void Begin(float worldX, float worldZ, float radius, float seconds)
        {
            // Any exception ends in End("ex"), which restores the pixels saved up to that point.
            try
            {
                End("reopen");
                var map = Minimap.instance;
                if (map == null || radius <= 0f) return;
                EnsureFields(map);
                if (s_fog == null || s_worldToPixel == null) return;
                var fog = s_fog.GetValue(map) as Texture2D;
                if (fog == null) return;
                int tex = s_tex != null ? (int)s_tex.GetValue(map) : fog.width;
                float pixel = s_pix != null ? (float)s_pix.GetValue(map) : 1f;
                // A zero or negative pixel size is treated as 1 so the division below stays valid.
                if (pixel <= 0f) pixel = 1f;
                object[] args = new object[] { new Vector3(worldX, 0f, worldZ), 0, 0 };
                // Reflection writes the two by-ref results back into args, which is why the centre
                // is read from args[1] and args[2] after the call.
                s_worldToPixel.Invoke(map, args);
                int cx = (int)args[1], cy = (int)args[2];
                // Radius in pixels, rounded up: 100 m at 12 m per pixel gives ceil(8.33) = 9, so
                // the loops scan a 19 by 19 square.
                int rad = (int)Mathf.Ceil(radius / pixel);
                object explored = s_explored != null ? s_explored.GetValue(map) : null;
                for (int y = cy - rad; y <= cy + rad; y++)
                {
                    // Rows and columns outside the texture are skipped, so circles near the edge
                    // are clipped.
                    if (y < 0 || y >= tex) continue;
                    for (int x = cx - rad; x <= cx + rad; x++)
                    {
                        if (x < 0 || x >= tex) continue;
                        float dx = x - cx, dy = y - cy;
                        if (dx * dx + dy * dy > rad * rad) continue;
                        // Row-major index into the explored data, the same y * tex + x used by
                        // Reapply and End.
                        int i = y * tex + x;
                        // Odkryte piksele nie są zmieniane.
                        if (MagiaBifrostAudit905Rules.ExploredAt(explored, i)) continue;
                        var old = fog.GetPixel(x, y);
                        s_saved.Add(new Pix { X = x, Y = y, Old = old });
                        var punched = old; punched.r = 0f; // mgła zdjęta
                        fog.SetPixel(x, y, punched);
                    }
                }
                // Apply uploads the SetPixel changes; without it the map would not show them.
                fog.Apply();
                s_map = map;
                // At least 0.1 s, so a zero or negative duration still gives a short reveal.
                s_until = Time.time + Math.Max(0.1f, seconds);
                s_live = true;
                // Koło zwiadu w świecie, używane przez Covers.
                s_hasCircle = true;
                s_cx = worldX; s_cz = worldZ; s_cr = radius;
                s_circleUntil = s_until;
                s_punchFrame = 0;
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag zwiad-tmp r=" + radius.ToString() + " s=" + seconds.ToString("0") + " px=" + s_saved.Count);
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.Zwiad.Begin", ex); End("ex"); }
        }

        internal static void Tick()
        {
            if (!s_live) return;
            try
            {
                if (MagiaBifrostAudit913Rules.ScoutEndsWhenPlayerGone(
                        s_live, Player.m_localPlayer != null && Minimap.instance != null))
                { End(Player.m_localPlayer == null ? "logout" : "no-map"); return; }
                if (MagiaBifrostAudit905Rules.ScoutExpired(s_until - 15f, Time.time, 15f) || Time.time >= s_until)
                { End("timeout"); return; }
                s_punchFrame++;
                if (s_punchFrame % 15 == 0) Reapply(); // co 15 klatek ponownie zdejmij mgłę, jeśli gra ją przywróciła
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.Zwiad.Tick", ex); }
        }

        static void Reapply()
        {
            var map = Minimap.instance;
            if (map == null || s_saved.Count == 0) return;
            EnsureFields(map);
            var fog = s_fog != null ? s_fog.GetValue(map) as Texture2D : null;
            if (fog == null) return;
            object explored = s_explored != null ? s_explored.GetValue(map) : null;
            int tex = s_tex != null ? (int)s_tex.GetValue(map) : fog.width;
            bool any = false;
            for (int i = 0; i < s_saved.Count; i++)
            {
                var p = s_saved[i];
                if (MagiaBifrostAudit905Rules.ExploredAt(explored, p.Y * tex + p.X)) continue;
                var c = fog.GetPixel(p.X, p.Y);
                // Only pixels whose red came back above 0.001 are rewritten, and Apply runs only
                // if one was, avoiding an upload every 15 frames.
                if (c.r > 0.001f) { c.r = 0f; fog.SetPixel(p.X, p.Y, c); any = true; }
            }
            if (any) fog.Apply();
        }

        internal static void End(string why)
        {
            // Returns at once when nothing is live or saved, so repeated End calls do nothing.
            if (!s_live && s_saved.Count == 0) return;
            try
            {
                var map = Minimap.instance ?? s_map;
                if (map != null && s_saved.Count > 0)
                {
                    EnsureFields(map);
                    var fog = s_fog != null ? s_fog.GetValue(map) as Texture2D : null;
                    object explored = s_explored != null ? s_explored.GetValue(map) : null;
                    // Without the fog texture, tex becomes 0 and no pixel is restored.
                    int tex = s_tex != null ? (int)s_tex.GetValue(map) : (fog != null ? fog.width : 0);
                    if (fog != null && tex > 0)
                    {
                        for (int i = 0; i < s_saved.Count; i++)
                        {
                            var p = s_saved[i];
                            int index = p.Y * tex + p.X;
                            // Whether a saved colour is written back depends on the explored state
                            // at that index, as decided by RestoreFogPixel.
                            if (MagiaBifrostAudit905Rules.RestoreFogPixel(MagiaBifrostAudit905Rules.ExploredAt(explored, index)))
                                fog.SetPixel(p.X, p.Y, p.Old); // przywróć zapisany piksel mgły
                        }
                        fog.Apply();
                    }
                }
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag zwiad-tmp END " + why + " px=" + s_saved.Count);
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.Zwiad.End", ex); }
            // State is reset after the try block, so it is cleared even when restoring throws.
            s_saved.Clear();
            s_live = false; s_until = 0f; s_map = null;
        }

        static void EnsureFields(Minimap map)
        {
            // Handles are cached only once both the fog field and WorldToPixel were found;
            // otherwise the lookup runs again on the next call.
            if (s_fog != null && s_worldToPixel != null) return;
            var t = typeof(Minimap);
            s_fog = AccessTools.Field(t, "m_fogTexture");
            s_explored = AccessTools.Field(t, "m_explored");
            s_pix = AccessTools.Field(t, "m_pixelSize");
            s_tex = AccessTools.Field(t, "m_textureSize");
            s_worldToPixel = AccessTools.Method(t, "WorldToPixel", new[] { typeof(Vector3), typeof(int).MakeByRefType(), typeof(int).MakeByRefType() });
        }

        struct Pix { public int X, Y; public Color Old; }
        static readonly List<Pix> s_saved = new List<Pix>(256);
    }
}
