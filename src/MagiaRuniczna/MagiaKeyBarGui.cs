/*
 * Registers one GUI gate at Awake that draws the key bar, the Uruz HUD and the E-hold prompt
 * whenever any of the three wants showing.
 */
using UnityEngine;
namespace MagiaRuniczna
{
    // Pasek klawiszy w jednym stylu (0.35.97)
    public class MagiaKeyBarGui : MonoBehaviour
    {
        private void Awake()
        {
            MagiaGuiGate.Attach(gameObject, "PasekPodpowiedzi", () =>
                MagiaKeyBar.Wants || MagiaEHold.Wants || MagiaUruzHud.Wants,
                () => { MagiaKeyBar.OnGUI(); MagiaUruzHud.OnGUI(); MagiaEHold.OnGUI(); });
        }
    }
}
