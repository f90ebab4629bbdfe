/*
 * Instantiates a prefab and runs the caller's initializer on it. If either step throws, it aborts
 * any AlgizFamiliar spawn on the half-built object, destroys the object and rethrows the original
 * exception.
 */
using System;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfAlgiz;

/// <summary>Creates a minion shell without exposing its AI before its initial state is applied.</summary>
internal static class AlgizSpawn
{
    internal static GameObject Create(GameObject prefab, Vector3 position, Quaternion rotation,
        Action<GameObject> initialize)
    {
        GameObject builder = null;
        try
        {
            builder = UnityEngine.Object.Instantiate(prefab, position, rotation);
            // A null instance skips initialize and is returned as null, without the cleanup path.
            if (builder != null) initialize(builder);
            return builder;
        }
        catch (Exception)
        {
            if (builder != null)
            {
                // Abort and destroy are guarded separately, so a failing abort still lets the
                // object be destroyed.
                try
                {
                    var familiar = builder.GetComponent<AlgizFamiliar>();
                    if (familiar != null) familiar.AbortSpawn();
                }
                catch (Exception e) { MagiaLog.Site("AlgizSpawn.Release", e); }
                try { MagiaOwn.Destroy(builder); }
                catch (Exception e) { MagiaLog.Site("AlgizSpawn.Destroy", e); }
            }
            // Rethrows the original exception unchanged after cleanup.
            throw;
        }
    }
}
