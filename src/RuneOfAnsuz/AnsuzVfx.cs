/*
 * Provides a Burst call taking a world position, whose body is empty.
 */
using UnityEngine;
namespace RuneOfAnsuz
{
    internal static class AnsuzVfx
    {
        public static void Burst(Vector3 pos)
        {
        }
    }
}
