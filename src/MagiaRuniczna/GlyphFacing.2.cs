using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Wspólna orientacja world-space glifów ze stref magicznych i konduktorów run.
    /// Glify na powierzchni ustawia MagiaSurfaceCircle; pozostałe obracają się do kamery tylko
    /// wokół osi Y, według poziomego kierunku widz→symbol, więc zostają pionowe.
    /// </summary>
    public static class GlyphFacing
    {
        public static void Face(Transform t)
        {
            if (t == null) return;
            // Glyphs placed on a surface are oriented there and must not be turned to the camera
            // afterwards.
            if (MagiaSurfaceCircle.FaceOnSurface(t)) return;   // kręgi płaskie na ziemi – wzdłuż normalnej podłoża
            Camera c = Camera.main;
            if (c == null) return;
            Vector3 view = c.transform.position - t.position;
            view.y = 0f;                                       // bez przechylania – tylko obrót osi Y
            // When the camera is almost straight above or on the glyph the rotation is left as is,
            // since LookRotation needs a non-zero direction.
            if (view.sqrMagnitude > 0.0001f)
                t.rotation = Quaternion.LookRotation(-view.normalized, Vector3.up);
        }
    }
}
