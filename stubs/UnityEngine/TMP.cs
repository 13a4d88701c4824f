// Stand-in for TextMeshPro: text components hold their settings; preferred sizes are measured
// plainly (characters times half the font size wide, lines times the font size high).
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 8193, Midline = 8194 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public partial class TMP_FontAsset : UnityEngine.Object
    {
        public Material material { get; set; }
        static TMP_FontAsset standard;
        /// <summary>The game's default text font (with TextMeshPro's distance-field material).</summary>
        public static TMP_FontAsset Default
        {
            get
            {
                if (standard == null)
                    standard = new TMP_FontAsset { name = "Norse SDF", material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "Norse SDF Material" } };
                return standard;
            }
        }
    }

    public abstract partial class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        string content = "";
        public virtual string text { get => content; set => content = value ?? ""; }
        public TMP_FontAsset font { get; set; } = TMP_FontAsset.Default;
        Material shared;
        public Material fontSharedMaterial { get => shared ?? font?.material; set => shared = value; }
        /// <summary>
        /// TextMeshPro's fontMaterial getter returns a per-object copy of the material. This stub
        /// returns the shared material itself, so edits made through it are not limited to this
        /// text.
        /// </summary>
        public Material fontMaterial { get => fontSharedMaterial; set => shared = value; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode != TextWrappingModes.NoWrap; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public FontStyles fontStyle { get; set; }
        public float preferredHeight => GetPreferredValues(text, rectTransform.rect.width, float.PositiveInfinity).y;
        public float preferredWidth => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity).x;
        /// <summary>
        /// Both overloads do nothing here. In TextMeshPro they rebuild the text's mesh and text
        /// info at once.
        /// </summary>
        public void ForceMeshUpdate() { }
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing) { }

        /// <summary>The rich-text tags removed: what a player reads.</summary>
        public string GetParsedText() => richText ? Regex.Replace(text ?? "", "<[^<>\n]+>", "") : text ?? "";

        public Vector2 GetPreferredValues(string value, float width, float height)
        {
            string plain = richText ? Regex.Replace(value ?? "", "<[^<>\n]+>", "") : value ?? "";
            float charWidth = Math.Max(1f, fontSize * 0.5f);
            int perLine = float.IsInfinity(width) || textWrappingMode == TextWrappingModes.NoWrap ? int.MaxValue : Math.Max(1, (int)(width / charWidth));
            int lines = 0, widest = 0;
            foreach (string line in plain.Replace("\r", "").Split('\n'))
            {
                widest = Math.Max(widest, Math.Min(line.Length, perLine));
                lines += line.Length == 0 ? 1 : (line.Length + perLine - 1) / perLine;
            }
            return new Vector2(widest * charWidth, lines * fontSize);
        }
    }

    public partial class TextMeshProUGUI : TMP_Text { }
    public partial class TextMeshPro : TMP_Text { }
}
