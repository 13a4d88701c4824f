// Stand-in for SeneaL UI's theme: palette, box and text styles, painted sprites and the panel helper.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SeneaLUI.Core;
using SeneaLUI.Theme;

namespace SeneaLUI.Core
{
    public static class Palette
    {
        public static readonly Color Brass = new Color(0.82f, 0.68f, 0.38f);
        public static readonly Color Brass55 = new Color(0.82f, 0.68f, 0.38f, 0.55f);
        public static readonly Color Clear = new Color(0f, 0f, 0f, 0f);
        public static readonly Color Ink = new Color(0.07f, 0.06f, 0.05f, 0.96f);
        public static readonly Color Slate = new Color(0.14f, 0.12f, 0.10f, 0.94f);
        public static readonly Color Parchment = new Color(0.93f, 0.89f, 0.80f);
        public static readonly Color Gilt = new Color(0.91f, 0.79f, 0.48f);
    }
}

namespace SeneaLUI.Theme
{
    public sealed class BoxStyle
    {
        public string Name;
        public Color Fill;
        public Color Edge;
        public int EdgeWidth;

        public BoxStyle(string name, Color fill, Color edge, int edgeWidth)
        {
            Name = name; Fill = fill; Edge = edge; EdgeWidth = edgeWidth;
        }
    }

    public sealed class TextStyle
    {
        public TMP_FontAsset Font;
        public float Size;
        public Color Color;
        public float Spacing;
        public bool Upper;

        public TextStyle(TMP_FontAsset font, float size, Color color, float spacing = 0f, bool upper = false)
        {
            Font = font; Size = size; Color = color; Spacing = spacing; Upper = upper;
        }
    }

    public static class Styles
    {
        public static readonly BoxStyle Panel = new BoxStyle("Panel", Palette.Ink, Palette.Brass, 3);
        public static readonly BoxStyle PanelInner = new BoxStyle("PanelInner", Palette.Slate, Palette.Brass55, 1);
        public static readonly BoxStyle Card = new BoxStyle("Card", new Color(0.18f, 0.15f, 0.12f, 0.9f), Palette.Brass55, 1);
        public static readonly BoxStyle Pill = new BoxStyle("Pill", new Color(0.24f, 0.19f, 0.13f), Palette.Brass, 2);
        public static readonly BoxStyle BtnDark = new BoxStyle("BtnDark", new Color(0.12f, 0.10f, 0.08f), Palette.Brass, 2);
        public static readonly BoxStyle SlotEmpty = new BoxStyle("SlotEmpty", new Color(0f, 0f, 0f, 0.5f), Palette.Brass55, 2);
    }

    public static class TextStyles
    {
        static readonly TMP_FontAsset Serif = new TMP_FontAsset
        {
            name = "SeneaL Serif SDF",
            material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "SeneaL Serif SDF Material" }
        };

        public static readonly TextStyle CraftTitle = new TextStyle(Serif, 20f, Palette.Brass, 2f, true);
        public static readonly TextStyle Heading = new TextStyle(Serif, 15f, Palette.Gilt, 1f);
        public static readonly TextStyle CardTitle = new TextStyle(Serif, 14f, Color.white, 1f, true);
        public static readonly TextStyle CardLabel = new TextStyle(Serif, 11f, new Color(0.69f, 0.57f, 0.31f), 1.5f, true);
        public static readonly TextStyle PanelDesc = new TextStyle(Serif, 14f, Palette.Parchment);
    }

    public static class Skin
    {
        static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();

        // A size x size box: the style's fill inside an edge (edge -1 = the style's own width),
        // nine-sliced so the edge keeps its width at any size.
        public static Sprite Sliced(int size, BoxStyle style, int edge = -1)
        {
            if (style == null || size < 4) return null;
            int e = edge < 0 ? style.EdgeWidth : edge;
            string name = "SeneaL " + style.Name + " " + size;
            if (cache.TryGetValue(name + "/" + e, out var hit) && hit != null) return hit;
            var tex = new Texture2D(size, size) { name = name };
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    tex.SetPixel(x, y, x < e || y < e || x >= size - e || y >= size - e ? style.Edge : style.Fill);
            tex.Apply();
            float b = Math.Max(e, size / 4);
            return cache[name + "/" + e] = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, new Vector4(b, b, b, b));
        }

        // A width x 1 strip fading from one colour to the other, left to right.
        public static Sprite HGradient(int width, Color from, Color to)
        {
            if (width < 2) return null;
            var tex = new Texture2D(width, 1) { name = "SeneaL HGradient " + width };
            for (int x = 0; x < width; x++)
            {
                float t = x / (width - 1f);
                tex.SetPixel(x, 0, new Color(Mathf.Lerp(from.r, to.r, t), Mathf.Lerp(from.g, to.g, t), Mathf.Lerp(from.b, to.b, t), Mathf.Lerp(from.a, to.a, t)));
            }
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, width, 1), new Vector2(0.5f, 0.5f));
        }
    }
}

namespace SeneaLUI.Components
{
    public static class Ui
    {
        // A painted plate filling host, first in its stack; solid plates catch clicks (modal backing).
        public static Image Panel(RectTransform host, Sprite sprite, BoxStyle style, bool solid)
        {
            if (host == null) return null;
            var rt = Rect("Plate", host);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
            rt.SetAsFirstSibling();
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = sprite; img.type = Image.Type.Sliced;
            img.color = sprite != null ? Color.white : (style != null ? style.Fill : Palette.Clear);
            img.raycastTarget = solid;
            return img;
        }

        internal static RectTransform Rect(string name, Transform parent)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            return rt;
        }

        internal static RectTransform Place(RectTransform rt, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
            rt.anchoredPosition = pos; rt.sizeDelta = size;
            return rt;
        }

        internal static TextMeshProUGUI Label(Transform parent, string name, string text, TextStyle style, TextAlignmentOptions align)
        {
            var t = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            t.font = style.Font; t.fontSize = style.Size; t.color = style.Color; t.characterSpacing = style.Spacing;
            if (style.Upper) t.fontStyle |= FontStyles.UpperCase;
            t.alignment = align; t.raycastTarget = false;
            t.text = text ?? "";
            return t;
        }

        // A plate-backed button with its caption as the first text under it.
        internal static Button Button(Transform parent, string caption, Action onClick)
        {
            var rt = Rect("Button " + caption, parent);
            var img = Panel(rt, Skin.Sliced(48, Styles.BtnDark), Styles.BtnDark, true);
            var btn = rt.gameObject.AddComponent<Button>();
            btn.targetGraphic = img;
            btn.onClick.AddListener(() => onClick?.Invoke());
            var label = Label(rt, "Caption", caption, TextStyles.CardTitle, TextAlignmentOptions.Center);
            label.rectTransform.anchorMin = Vector2.zero; label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.offsetMin = label.rectTransform.offsetMax = Vector2.zero;
            return btn;
        }
    }
}
