/*
 * Declares terrain operations at a point, normal and radius: Ball takes a remove flag, Smooth a
 * strength, and each returns a bool plus an out message.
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

namespace RuneOfIsaz;

internal interface IIsazTerrain
{
    string Name { get; }
    bool Simple { get; }
    bool Ball(Vector3 point, Vector3 normal, float radius, bool remove, out string message);
    bool Smooth(Vector3 point, Vector3 normal, float radius, float strength, out string message);
}
