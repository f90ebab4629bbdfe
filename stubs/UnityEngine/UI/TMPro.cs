// The engine's stand-in (TMPro): TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_FontAsset, TMP_InputField, TMP_Settings,
// ShaderUtilities and the text option enums. Texts hold their settings and draw nothing; the preferred size is a
// plain estimate (0.5 * fontSize per character, 1.2 * fontSize per line).
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196,
    }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public class TMP_FontAsset : UnityEngine.Object
    {
        public Material material { get; set; }
        public Font sourceFontFile { get; set; }
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    // Material property ids and keywords of the text shaders.
    public static class ShaderUtilities
    {
        public static int ID_OutlineColor = 1001, ID_OutlineWidth = 1002, ID_UnderlayColor = 1003, ID_UnderlayOffsetX = 1004,
            ID_UnderlayOffsetY = 1005, ID_UnderlayDilate = 1006, ID_UnderlaySoftness = 1007, ID_FaceColor = 1008, ID_FaceDilate = 1009;
        public static string Keyword_Underlay = "UNDERLAY_ON", Keyword_Outline = "OUTLINE_ON";
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string m_text = "";
        public virtual string text { get => m_text; set { m_text = value ?? ""; SetVerticesDirty(); } }
        public TMP_FontAsset font { get; set; }
        public virtual Material fontSharedMaterial { get; set; }
        public virtual Material fontMaterial { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public HorizontalAlignmentOptions horizontalAlignment { get => (HorizontalAlignmentOptions)((int)alignment & 0xFF); set => alignment = (TextAlignmentOptions)(((int)alignment & ~0xFF) | (int)value); }
        public VerticalAlignmentOptions verticalAlignment { get => (VerticalAlignmentOptions)((int)alignment & ~0xFF); set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF) | (int)value); }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public bool richText { get; set; } = true;
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public Color32 faceColor { get; set; } = new Color32(255, 255, 255, 255);
        public Vector4 margin { get; set; }
        public bool isTextObjectScaleStatic { get; set; }
        public bool extraPadding { get; set; }
        public bool parseCtrlCharacters { get; set; } = true;
        public bool autoSizeTextContainer { get; set; }

        private string Plain => richText ? Regex.Replace(m_text, "<[^<>]+>", "") : m_text;
        public float preferredWidth { get { float w = 0f; foreach (var l in Plain.Split('\n')) w = Math.Max(w, l.Length * 0.5f * fontSize); return w; } }
        public float preferredHeight => Plain.Split('\n').Length * 1.2f * fontSize;
        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string text) { var keep = m_text; m_text = text ?? ""; var v = GetPreferredValues(); m_text = keep; return v; }
        public void SetText(string sourceText) => text = sourceText;
        public void ForceMeshUpdate() => Rebuild();
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing) => Rebuild();
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text
    {
        public int sortingOrder { get; set; }
    }

    public class TMP_InputField : Selectable
    {
        private string m_text = "";
        public string text { get => m_text; set { var v = value ?? ""; if (v == m_text) return; m_text = v; onValueChanged.Invoke(v); } }
        public bool isFocused { get; internal set; }
        public int characterLimit { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        [Serializable] public class SubmitEvent : UnityEngine.Events.UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField() => isFocused = false;
    }
}
