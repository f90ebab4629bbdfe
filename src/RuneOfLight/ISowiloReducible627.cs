/*
 * Lets an object expose a world position and accept a light-reduction request naming the acting
 * Player.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using UnityEngine;
using static UnityEngine.Object;

namespace RuneOfLight;

public interface ISowiloReducible627 {

    Vector3 ReductionPoint { get; }

    void RequestLightReduction(Player actor);

}
