/*
 * Component whose Awake hands its GameObject to MagiaGuiGate under the name "RuneDraw", together
 * with MagiaRuneDraw's WantsGui check and its OnGUI handler.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SoftReferenceableAssets;
using Jotunn.Managers;
using Jotunn.Utils;
using Debug = UnityEngine.Debug;
namespace MagiaRuniczna
{
    /// <summary>
    ///     Runtime GUI host for <see cref="MagiaRuneDraw"/>.
    /// </summary>
    public class MagiaRuneDrawGui : MonoBehaviour
    {
        private void Awake()
        {
            // WantsGui is wrapped in a lambda, so each call reads its current value rather than
            // the value it had when Awake ran.
            MagiaGuiGate.Attach(gameObject, "RuneDraw", () => MagiaRuneDraw.WantsGui, MagiaRuneDraw.OnGUI);
        }
    }
}
