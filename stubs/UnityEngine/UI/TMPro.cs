// The engine's stand-in (TMPro): TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_FontAsset, TMP_InputField, TMP_Settings,
// ShaderUtilities and the text option enums. Texts hold their settings and draw nothing.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum HorizontalAlignmentOptions { Center = 2 }
    public enum VerticalAlignmentOptions { Top = 256 }
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Center = 514, BottomRight = 1028 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1 }

    public class TMP_FontAsset : UnityEngine.Object
    {
        public Material material { get; set; }
        public Font sourceFontFile { get; set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    // Material property ids and keywords of the text shaders.
    public static class ShaderUtilities
    {
        public static int ID_OutlineColor = 1001, ID_OutlineWidth = 1002, ID_UnderlayColor = 1003, ID_UnderlayOffsetX = 1004,
            ID_UnderlayOffsetY = 1005, ID_UnderlayDilate = 1006, ID_UnderlaySoftness = 1007;
        public static string Keyword_Underlay = "UNDERLAY_ON";
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string m_text = "";
        public virtual string text { get => m_text; set { m_text = value ?? ""; SetVerticesDirty(); } }
        public TMP_FontAsset font { get; set; }
        public virtual Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        // The alignment is the horizontal part (low byte) with the vertical part (the rest).
        public HorizontalAlignmentOptions horizontalAlignment { get => (HorizontalAlignmentOptions)((int)alignment & 0xFF); set => alignment = (TextAlignmentOptions)(((int)alignment & ~0xFF) | (int)value); }
        public VerticalAlignmentOptions verticalAlignment { get => (VerticalAlignmentOptions)((int)alignment & ~0xFF); set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF) | (int)value); }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode == TextWrappingModes.Normal; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public bool richText { get; set; } = true;
        public bool enableVertexGradient { get; set; }

        // A plain estimate: 0.5 * fontSize per character, 1.2 * fontSize per line; within a width, a wrapping
        // text breaks its lines at width / (0.5 * fontSize) characters.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var lines = (richText ? Regex.Replace(text ?? "", "<[^<>]+>", "") : text ?? "").Split('\n');
            float cw = 0.5f * fontSize, w = 0f; int n = 0;
            int per = enableWordWrapping && width > 0f ? Math.Max(1, (int)(width / cw)) : int.MaxValue;
            foreach (var l in lines) { n += Math.Max(1, (l.Length + per - 1) / per); w = Math.Max(w, Math.Min(l.Length, per) * cw); }
            return new Vector2(w, n * 1.2f * fontSize);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public bool isFocused { get; internal set; }
    }
}
