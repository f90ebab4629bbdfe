/*
 * Ring for Sowilo light that passes fixed settings to the shared base class and supplies a
 * transparent shader found through RuneLight, ignoring the reason string.
 */
using UnityEngine;

namespace RuneOfLight
{
    internal sealed class SurfaceRing : MagiaRuniczna.MagiaSurfaceRing
    {
        public SurfaceRing(string name) : base("RuneOfLight", RuneOfLightPlugin.Log, name, MagiaRuniczna.MagiaSurfaceRing.WarmGold,
            "światła Sowilo", 2.5f, 0.28f, false)
        {
        }

        protected override Shader FindShader()
        {
            string why;
            return RuneLight.FindTransparentShader(out why);
        }
    }
}
