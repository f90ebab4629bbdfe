/*
 * A MagiaSurfaceRing set up with this module's logger, warm gold color and label. It uses the
 * transparent shader that RuneLight finds and ignores the description that comes back with it.
 */
using UnityEngine;
using MagiaRuniczna;

namespace RuneOfLight
{
    internal sealed class SurfaceRing : MagiaRuniczna.MagiaSurfaceRing
    {
        public SurfaceRing(string name)
            : base("RuneOfLight", RuneOfLightPlugin.Log, name,
                MagiaRuniczna.MagiaSurfaceRing.WarmGold, "światła Sowilo", 2.5f, 0.28f, false)
        {
        }

        protected override Shader FindShader()
        {
            string how; return RuneLight.FindTransparentShader(out how);
        }
    }
}
