/*
 * Contract for a terrain editor that adds or removes a ball of ground, or smooths ground, at a
 * point, reporting success and a message.
 */
using UnityEngine;

namespace RuneOfIsaz
{
    internal interface IIsazTerrain
    {
        string Name { get; }

        bool Simple { get; }

        bool Ball(Vector3 point, Vector3 normal, float radius, bool remove, out string message);

        bool Smooth(Vector3 point, Vector3 normal, float radius, float strength, out string message);
    }
}
