using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Obracanie glifów przodem do kamery.
    /// </summary>
    public static class GlyphFacing
    {
        /// <summary>Obraca glif w poziomie przodem do kamery; glify na powierzchni ustawia
        /// MagiaSurfaceCircle.
        /// </summary>
        public static void Face(Transform t)
        {
            if (t == null) return;
            // A glyph placed on a surface is oriented by MagiaSurfaceCircle, and yaw facing is
            // skipped.
            if (MagiaSurfaceCircle.FaceOnSurface(t)) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 projected = cam.transform.position - t.position;
            // Flattening the vector keeps the glyph upright, so it turns only about the Y axis.
            projected.y = 0f;
            // When the camera is almost straight above, the flattened vector is near zero and
            // LookRotation would be undefined, so the rotation is left unchanged.
            if (projected.sqrMagnitude > 1e-4f)
                t.rotation = Quaternion.LookRotation(-projected.normalized, Vector3.up);
        }
    }
}
