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
        /// <summary>
        /// These are fixed numbers in this stub; TextMesh Pro fills these ids from
        /// Shader.PropertyToID with the shader property names.
        /// </summary>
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

        public float lineSpacing { get; set; }
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        // A plain estimate: 0.5 * fontSize per character, a line 1.2 * fontSize high (plus lineSpacing, in
        // hundredths of the font size); within a width, a wrapping text breaks its lines at width / (0.5 * fontSize)
        // characters. Rich-text tags take no room.
        private float LineHeight => 1.2f * fontSize + 0.01f * lineSpacing * fontSize;
        private List<string> Lines(string t, float width)
        {
            var res = new List<string>();
            int per = enableWordWrapping && width > 0f ? Math.Max(1, (int)(width / (0.5f * fontSize))) : int.MaxValue;
            foreach (var l in (richText ? Regex.Replace(t ?? "", "<[^<>]+>", "") : t ?? "").Split('\n'))
            {
                if (l.Length == 0) { res.Add(l); continue; }
                // Each chunk is cut at a fixed character count, even inside a word; TextMesh Pro
                // wraps at spaces where it can.
                for (int i = 0; i < l.Length; i += per) res.Add(l.Substring(i, Math.Min(per, l.Length - i)));
            }
            return res;
        }
        private float Width => rectTransform != null ? rectTransform.rect.width : 0f;
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var lines = Lines(text, width);
            float w = 0f;
            foreach (var l in lines) w = Math.Max(w, l.Length * 0.5f * fontSize);
            return new Vector2(w, lines.Count * LineHeight);
        }
        public float preferredHeight => GetPreferredValues(text, Width, 0f).y;
        // Lays the text out in the rect: line i of n spans LineHeight, from the top, middle or bottom by alignment.
        public void ForceMeshUpdate()
        {
            var r = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
            var lines = Lines(text, r.width);
            float total = lines.Count * LineHeight, h = LineHeight;
            int v = (int)alignment & ~0xFF;
            // Only top (256) and bottom (1024) are told apart here, and any other vertical part is
            // centred; TextMesh Pro also places baseline, geometry and capline alignments in their
            // own ways.
            float top = v == 256 ? r.yMax : v == 1024 ? r.yMin + total : r.yMin + r.height / 2f + total / 2f;
            textInfo.lineCount = lines.Count;
            textInfo.lineInfo = new TMP_LineInfo[lines.Count];
            for (int i = 0; i < lines.Count; i++)
                textInfo.lineInfo[i] = new TMP_LineInfo { ascender = top - i * h, descender = top - (i + 1) * h };
            Rebuild();
        }
    }

    public class TMP_TextInfo
    {
        public int lineCount;
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];
    }

    public struct TMP_LineInfo
    {
        public float ascender;
        public float descender;
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public bool isFocused { get; internal set; }
    }
}
