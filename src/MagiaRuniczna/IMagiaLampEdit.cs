/*
 * Describes a lamp whose settings an editor reads and writes through getter and setter pairs, plus
 * preset, color, edit-flag and title queries. The lowercase transform member matches Unity's
 * Component.transform, so a component can satisfy it with its inherited property.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    internal interface IMagiaLampEdit
    {
        Transform transform { get; }
        int Mode { get; }
        void SetMode(int m);
        float Gain { get; }
        void SetGain(float g);
        float Hue { get; }
        void SetHue(float h);
        float Sat { get; }
        void SetSat(float s);
        int Speed { get; }
        void SetSpeed(int s);
        float Size { get; }
        void SetSize(float s);
        float Height { get; }
        void SetHeight(float h);
        int Fx { get; }
        void SetFx(int f);
        void SetPreset(int i);
        int PresetNow();
        Color ColorNow();
        bool EditColor { get; }
        bool EditOrb { get; }
        string PanelTitle { get; }
    }
}
