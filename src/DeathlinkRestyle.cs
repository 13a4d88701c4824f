/*
 * Restyles Deathlink's death-choice window in place through reflection, using SeneaL UI theme
 * helpers that are also found by reflection. TryCreate resolves the window's static fields once.
 * Apply is then called repeatedly: it undoes and rebuilds when the window object changes, builds
 * the layout once the theme resolves, and styles any new choice rows. Each change goes onto an
 * undo list and each added object onto a created list, so Restore can replay the changes in
 * reverse and destroy only the added objects. Tick keeps mirrored section text, row name colours
 * and the list height in step with the window, and restores everything once the plugin no longer
 * wants the window styled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValhallaMenuCompanion
{
    /// <summary>
    /// Restyles Deathlink's own death-choice window into a SeneaL UI window: a 64 px device frame
    /// with its own solid backing, a title bar, rule and diamonds over a tonal inner frame, the
    /// close and select buttons as painted plates, the choice list as painted check boxes and the
    /// modifier texts as cards in a RectMask2D scroll viewport.
    /// <para>
    /// The window is reused rather than cloned. Every changed property is recorded and every game
    /// object this adds is remembered; <see cref="Restore"/> puts back each changed property and
    /// deletes only the objects this added.
    /// </para>
    /// </summary>
    internal sealed class DeathlinkRestyle
    {
        // The restyled window, in design pixels at the companion's 1180-wide size. The size is
        // taken from the screen by Build, clamped below.
        const float Margin = 40f;
        /// <summary>
        /// RowH is each choice row's height, Box the check box's side, BoxGap the space between box
        /// and name, NameW the nominal name width (used only to centre box and name), LeftW the
        /// list column width and Gap the space between the list and details columns.
        /// </summary>
        const float RowH = 46f;
        const float Box = 30f;
        const float BoxGap = 14f;
        const float LeftW = 240f;
        const float NameW = 120f;
        const float Gap = 30f;
        /// <summary>
        /// These are defaults only; Build replaces both from the root canvas before any placement
        /// uses them.
        /// </summary>
        float W = 1180f;
        float H = 900f;

        readonly ManualLogSource log;

        // Resolved by TryCreate.
        internal Type UiType;
        /// <summary>
        /// Static fields on the UI type, read with GetValue(null) whenever they are needed rather
        /// than kept as object references.
        /// </summary>
        FieldInfo fPanel, fContent;
        FieldInfo fPenalty, fCombat, fXp, fLoot, fHarvest;

        // Resolved from SeneaL-API when the panel is first restyled: painted boxes, the gilt
        // metal, the baseline text style (font, size, colour) at game scale, and the palette.
        MethodInfo panelMethod, slicedMethod, gradientMethod;
        Type stylesType, textStylesType;
        /// <summary>
        /// tsSpacing and tsUpper are optional; tsFont, tsSize and tsColor must resolve for the
        /// theme to count as found.
        /// </summary>
        FieldInfo tsFont, tsSize, tsColor, tsSpacing, tsUpper;
        /// <summary>
        /// Fallback palette colours, replaced from SeneaL's Palette when it exposes a Color field
        /// of the same name.
        /// </summary>
        Color brass = new Color(0.82f, 0.68f, 0.38f), brass55 = new Color(0.82f, 0.68f, 0.38f, 0.55f);
        Color clear = new Color(0f, 0f, 0f, 0f);
        /// <summary>
        /// Together these cache the theme lookup: once either is set, ResolveTheme answers without
        /// looking again.
        /// </summary>
        bool themeResolved, themeFailed;
        /// <summary>
        /// Multiplier from design pixels to game text size; replaced by Apply's textScale each time
        /// a panel is built.
        /// </summary>
        float scale = 1.4f;

        /// <summary>
        /// The Deathlink panel currently restyled, or null when nothing is applied; Apply compares
        /// it with the live panel object to notice a rebuilt window.
        /// </summary>
        GameObject panel;
        // Undo list, replayed last-added-first by Restore.
        readonly List<Action> undo = new List<Action>();
        // Objects this added (frame, bars, plates, captions), destroyed by Restore.
        readonly List<GameObject> created = new List<GameObject>();
        /// <summary>
        /// One entry per modifier section, tying a source label to its card so Tick can copy text
        /// across.
        /// </summary>
        readonly List<Mirror> mirrors = new List<Mirror>();

        // The painted choice list.
        Transform rowsParent;
        RectTransform listRoot;
        /// <summary>
        /// The kept buttons, remembered so FitList can move the select button and ButtonsOnTop can
        /// raise both.
        /// </summary>
        RectTransform selectRt, closeRt;
        readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// -1 means no fit has happened yet, so the first FitList with any rows showing always
        /// places the list.
        /// </summary>
        int fittedRows = -1;
        /// <summary>
        /// The list's centre x, top edge y and tallest allowed height, fixed by Build and used by
        /// FitList.
        /// </summary>
        float listX, listTopY, listMaxH;
        /// <summary>
        /// Name colours for unchosen and chosen rows, replaced from the PanelDesc and Heading text
        /// styles in Build.
        /// </summary>
        Color rowColor = Color.white, rowColorOn = new Color(0.91f, 0.79f, 0.48f);
        /// <summary>
        /// The penalty label's font, used by Style when a SeneaL text style has no font.
        /// </summary>
        TMP_FontAsset fallbackFont;
        /// <summary>
        /// Stays set across Restore, so the applied message is logged once per restyler.
        /// </summary>
        bool loggedApplied;

        DeathlinkRestyle(ManualLogSource log) { this.log = log; }

        /// <summary>
        /// Builds the restyler when this Deathlink build still exposes everything it uses: the
        /// private <c>DeathChoiceUI</c> fields named below. When one is missing the restyle logs
        /// and does nothing, leaving the window as Deathlink built it.
        /// </summary>
        internal static DeathlinkRestyle TryCreate(ManualLogSource log)
        {
            // The '+' names DeathChoiceUI as nested in DeathChoices; a null result means Deathlink
            // is absent, and the caller gets null.
            var uiType = AccessTools.TypeByName("Deathlink.Death.DeathChoices+DeathChoiceUI");
            if (uiType == null) { log.LogInfo("Deathlink window: Deathlink is not installed; nothing to restyle."); return null; }
            var d = new DeathlinkRestyle(log) { UiType = uiType };
            d.fPanel = AccessTools.Field(uiType, "DeathChoicePanel");
            d.fContent = AccessTools.Field(uiType, "ChoicesContent");
            d.fPenalty = AccessTools.Field(uiType, "DeathPenaltyDescription");
            d.fCombat = AccessTools.Field(uiType, "CombatModifiersDescription");
            d.fXp = AccessTools.Field(uiType, "XPModifiersDescription");
            d.fLoot = AccessTools.Field(uiType, "LootModifersDescription");
            d.fHarvest = AccessTools.Field(uiType, "HarvestModifiersDescription");
            // All seven fields are required; a null return leaves the caller with no restyler and
            // the window untouched.
            if (d.fPanel == null || d.fContent == null || d.fPenalty == null || d.fCombat == null
                || d.fXp == null || d.fLoot == null || d.fHarvest == null)
            {
                log.LogWarning("Deathlink window: DeathChoiceUI fields changed in this Deathlink version; its window is left as it is.");
                return null;
            }
            return d;
        }

        // ----- SeneaL theme resolution -------------------------------------------------------

        bool ResolveTheme()
        {
            if (themeResolved) return true;
            if (themeFailed) return false;
            // Each lookup can fail on its own. The optional ones (HGradient, Palette, Spacing,
            // Upper) simply leave their defaults in place.
            var uiT = AccessTools.TypeByName("SeneaLUI.Components.Ui");
            var boxT = AccessTools.TypeByName("SeneaLUI.Theme.BoxStyle");
            var txtT = AccessTools.TypeByName("SeneaLUI.Theme.TextStyle");
            stylesType = AccessTools.TypeByName("SeneaLUI.Theme.Styles");
            textStylesType = AccessTools.TypeByName("SeneaLUI.Theme.TextStyles");
            var skinT = AccessTools.TypeByName("SeneaLUI.Theme.Skin");
            if (uiT != null && boxT != null)
                panelMethod = AccessTools.Method(uiT, "Panel", new[] { typeof(RectTransform), typeof(Sprite), boxT, typeof(bool) });
            if (skinT != null && boxT != null)
                slicedMethod = AccessTools.Method(skinT, "Sliced", new[] { typeof(int), boxT, typeof(int) });
            if (skinT != null)
                gradientMethod = AccessTools.Method(skinT, "HGradient", new[] { typeof(int), typeof(Color), typeof(Color) });
            var paletteT = AccessTools.TypeByName("SeneaLUI.Core.Palette");
            if (paletteT != null)
            {
                brass = PaletteColor(paletteT, "Brass", brass);
                brass55 = PaletteColor(paletteT, "Brass55", brass55);
                clear = PaletteColor(paletteT, "Clear", clear);
            }

            if (txtT != null)
            {
                tsFont = AccessTools.Field(txtT, "Font");
                tsSize = AccessTools.Field(txtT, "Size");
                tsColor = AccessTools.Field(txtT, "Color");
                tsSpacing = AccessTools.Field(txtT, "Spacing");
                tsUpper = AccessTools.Field(txtT, "Upper");
            }
            // The theme needs Panel, Sliced, both style holders, a font field of type
            // TMP_FontAsset, and Size and Color. Failure is logged once, because themeFailed
            // short-circuits every later call.
            if (panelMethod == null || slicedMethod == null || stylesType == null || textStylesType == null
                || tsFont == null || tsFont.FieldType != typeof(TMP_FontAsset) || tsSize == null || tsColor == null)
            {
                themeFailed = true;
                log.LogWarning("Deathlink window: SeneaL UI theme helpers not found in this SeneaL version (Ui.Panel=" + (panelMethod != null) +
                    ", Skin.Sliced=" + (slicedMethod != null) + ", Styles=" + (stylesType != null) + ", TextStyles=" + (textStylesType != null) +
                    ", TextStyle.Font=" + (tsFont != null) + "); Deathlink's window is left as it is.");
                return false;
            }
            themeResolved = true;
            return true;
        }

        static Color PaletteColor(Type palette, string name, Color fallback)
        {
            var f = AccessTools.Field(palette, name);
            // Falls back when the field is missing or is not a Color.
            return f != null && f.FieldType == typeof(Color) ? (Color)f.GetValue(null) : fallback;
        }

        /// <summary>
        /// Both read a static field by name and return null when it is missing, so each caller can
        /// fall back per style.
        /// </summary>
        object BoxStyle(string name) { var f = AccessTools.Field(stylesType, name); return f == null ? null : f.GetValue(null); }
        object TextStyle(string name) { var f = AccessTools.Field(textStylesType, name); return f == null ? null : f.GetValue(null); }
        /// <summary>
        /// Invokes Skin.Sliced with the slice size, the box style and -1; returns null when the
        /// style or the sprite is missing.
        /// </summary>
        Sprite Sliced(string style, int slice) { var bs = BoxStyle(style); return bs == null ? null : slicedMethod.Invoke(null, new[] { slice, bs, (object)-1 }) as Sprite; }

        // ----- device frame, plates and small parts ------------------------------------------

        /// <summary>
        /// A second tonal plate five pixels inside the device frame, placed just above the
        /// bottom of the window's stack. Nothing is added when the sprite is missing.
        /// </summary>
        void InnerFrame(RectTransform host)
        {
            var sprite = Sliced("PanelInner", 48);
            if (sprite == null) return;
            var inner = NewChild("VMC_DL_Inner", host);
            inner.anchorMin = Vector2.zero; inner.anchorMax = Vector2.one;
            inner.offsetMin = new Vector2(5, 5); inner.offsetMax = new Vector2(-5, -5);
            // When Plate added the frame as a child at index 0, this lands just above it; Backing
            // is then inserted at index 0 beneath both.
            inner.SetSiblingIndex(1);
            var img = inner.gameObject.AddComponent<Image>();
            img.sprite = sprite; img.type = Image.Type.Sliced; img.color = Color.white; img.raycastTarget = false;
        }

        /// <summary>
        /// An opaque dark fill 6 px inside the window edge, drawn beneath everything else; as a
        /// raycast target it catches clicks on the window's empty areas.
        /// </summary>
        void Backing(RectTransform host)
        {
            var rt = NewChild("VMC_DL_Backing", host);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(6, 6); rt.offsetMax = new Vector2(-6, -6);
            rt.SetAsFirstSibling();
            // Ignoring layout stops any layout group on the panel from moving the fill.
            rt.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            var img = rt.gameObject.AddComponent<Image>();
            img.color = new Color(0.07f, 0.06f, 0.05f, 1f);
            img.raycastTarget = true;
        }

        /// <summary>
        /// Moves both kept buttons to the end of the panel's children, so they draw over the plates
        /// and details and are hit first; select ends last, above close.
        /// </summary>
        void ButtonsOnTop()
        {
            if (closeRt != null) closeRt.SetAsLastSibling();
            if (selectRt != null) selectRt.SetAsLastSibling();
        }

        /// <summary>
        /// Fades a button's image to zero alpha but keeps it a raycast target, so Deathlink's
        /// button still takes clicks beneath the painted plate, whose raycast is off. The old
        /// colour, sprite and raycast go on the undo list.
        /// </summary>
        void Invisible(Image img)
        {
            if (img == null) return;
            var c = img.color; var sp = img.sprite; bool ray = img.raycastTarget;
            undo.Add(() => { if (img != null) { img.color = c; img.sprite = sp; img.raycastTarget = ray; } });
            img.color = new Color(c.r, c.g, c.b, 0f);
            img.raycastTarget = true;
        }

        /// <summary>
        /// Turns off the tint or sprite swap a Selectable applies to its target graphic, which
        /// would otherwise change the styled look on hover or press.
        /// </summary>
        void NoTransition(Selectable s)
        {
            var t = s.transition;
            undo.Add(() => { if (s != null) s.transition = t; });
            s.transition = Selectable.Transition.None;
        }

        /// <summary>A tonal plate filling <paramref name="host"/>, bottom of its stack.</summary>
        GameObject Plate(RectTransform host, string style, int slice = 48, bool solid = false)
        {
            var box = BoxStyle(style);
            if (box == null) return null;
            var sprite = slicedMethod.Invoke(null, new[] { slice, box, (object)-1 }) as Sprite;
            if (sprite == null) return null;
            // Ui.Panel gets the host, the sliced sprite, the box style and the solid flag, and
            // hands back the Image it painted.
            var plate = panelMethod.Invoke(null, new object[] { host, sprite, box, solid }) as Image;
            if (plate == null) return null;
            var go = plate.gameObject;
            // Ui.Panel may paint a new child or the host itself. A child goes to the bottom of the
            // stack, out of layout and into created; an image on the host is removed by an undo
            // step instead.
            if (go != host.gameObject)
            {
                go.transform.SetAsFirstSibling();
                (go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>()).ignoreLayout = true;
                created.Add(go);
            }
            else undo.Add(() => { if (plate != null) UnityEngine.Object.Destroy(plate); });
            // Raycast is off so clicks fall through to the button or list beneath the plate.
            plate.raycastTarget = false;
            return go;
        }

        /// <summary>
        /// Paints a TMP label from a SeneaL TextStyle (font, size in design pixels, colour,
        /// tracking, upper-case) at game scale, with a design-pixel fallback when the font or
        /// style is missing.
        /// </summary>
        void Style(TMP_Text t, string style, float fallbackSize, Color fallbackColor)
        {
            var ts = TextStyle(style);
            TMP_FontAsset font = ts != null ? tsFont.GetValue(ts) as TMP_FontAsset : null;
            // Without a style font, the penalty label's font is used; if that is also null, the
            // label keeps its own font.
            if (font == null) font = fallbackFont;
            if (font != null) t.font = font;
            float size = ts != null ? (float)tsSize.GetValue(ts) : fallbackSize;
            // Style sizes are in design pixels: a 20 px style at scale 1.4 gives 28, and 13 gives
            // 18.2, rounded to 18.
            t.fontSize = Mathf.Round(size * scale);
            t.color = ts != null ? (Color)tsColor.GetValue(ts) : fallbackColor;
            if (ts != null && tsSpacing != null && tsSpacing.FieldType == typeof(float)) t.characterSpacing = (float)tsSpacing.GetValue(ts);
            // OR-ing adds upper case while keeping any bold or italic the label already has.
            if (ts != null && tsUpper != null && tsUpper.FieldType == typeof(bool) && (bool)tsUpper.GetValue(ts)) t.fontStyle |= FontStyles.UpperCase;
        }

        Color StyleColor(string style, Color fallback)
        {
            var ts = TextStyle(style);
            return ts != null ? (Color)tsColor.GetValue(ts) : fallback;
        }

        // ----- tree helpers -------------------------------------------------------------------

        static RectTransform NewRect(string name, Transform parent)
        {
            // The new object takes the parent's layer, and SetParent with false keeps its local
            // values as created.
            var rt = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer }.transform as RectTransform;
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>
        /// NewChild records the object for Restore to destroy; NewRect alone is used for parts
        /// under an object that is already recorded, which go with it.
        /// </summary>
        RectTransform NewChild(string name, Transform parent) { var rt = NewRect(name, parent); created.Add(rt.gameObject); return rt; }

        /// <summary>Anchors and pivots a panel-child rect at its centre and sets its place and size.</summary>
        static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            // Everything placed this way is measured from the window centre: with H 900, y 406
            // puts a centre 44 px below the top edge.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>Registers a restore of a rect's anchors, pivot, size and place (and parent).</summary>
        void RememberRect(RectTransform rt)
        {
            // Values are captured now; the undo step puts them back later, whatever changed in
            // between.
            var aMin = rt.anchorMin; var aMax = rt.anchorMax; var pivot = rt.pivot;
            var pos = rt.anchoredPosition; var size = rt.sizeDelta; var local = rt.localPosition;
            Transform parent = rt.parent; int sibling = rt.GetSiblingIndex();
            undo.Add(() =>
            {
                if (rt == null) return;
                // A reparented rect is moved back to its old parent and index before its values
                // are restored; a rect whose parent was null stays where it is.
                if (rt.parent != parent && parent != null) { rt.SetParent(parent, false); rt.SetSiblingIndex(sibling); }
                rt.anchorMin = aMin; rt.anchorMax = aMax; rt.pivot = pivot; rt.sizeDelta = size;
                // localPosition is set after anchoredPosition so the saved z offset also comes
                // back.
                rt.anchoredPosition = pos; rt.localPosition = local;
            });
        }

        /// <summary>Registers a restore of a graphic's rect, rotation, colour and, on an Image, sprite and type.</summary>
        void RememberGraphic(Graphic g)
        {
            // The rect is recorded first, then the rotation, colour and Image state in a second
            // undo step.
            RememberRect(g.rectTransform);
            var rot = g.rectTransform.localRotation; var c = g.color; var img = g as Image;
            var sp = img != null ? img.sprite : null; var type = img != null ? img.type : Image.Type.Simple;
            undo.Add(() =>
            {
                if (g == null) return;
                g.rectTransform.localRotation = rot; g.color = c;
                if (img != null) { img.sprite = sp; img.type = type; }
            });
        }

        void Hide(Behaviour b)
        {
            // Already disabled behaviours are skipped and get no undo step, so Restore never turns
            // on something Deathlink had off.
            if (b == null || !b.enabled) return;
            b.enabled = false;
            undo.Add(() => { if (b != null) b.enabled = true; });
        }

        /// <summary>Gilt two-rule header bar with diamonds around a 20 px title.</summary>
        void TitleBar(Transform parent, string text, float y)
        {
            var bar = NewChild("VMC_DL_TitleBar", parent);
            // The bar spans W - 200, e.g. 980 px on a 1180-wide window, centred on the panel.
            Place(bar, 0f, y, W - 200f, 32f);
            var hl = bar.gameObject.AddComponent<HorizontalLayoutGroup>();
            hl.childAlignment = TextAnchor.MiddleCenter; hl.spacing = 16f;
            hl.childControlWidth = hl.childControlHeight = true; hl.childForceExpandWidth = hl.childForceExpandHeight = false;
            // The flexible-width rules fill the space on either side, fading from clear at the
            // outer ends to brass55 next to the diamonds.
            GradientRule(bar, "RuleL", clear, brass55);
            Diamond(bar, "DiaL");
            var title = Label(bar, "Title", text, "CraftTitle", 20f, brass, TextAlignmentOptions.Center);
            title.textWrappingMode = TextWrappingModes.NoWrap;
            Diamond(bar, "DiaR");
            GradientRule(bar, "RuleR", brass55, clear);
        }

        void GradientRule(Transform parent, string name, Color from, Color to)
        {
            var rt = NewRect(name, parent);
            var le = rt.gameObject.AddComponent<LayoutElement>();
            le.flexibleWidth = 1f; le.minHeight = le.preferredHeight = 1f;
            var img = rt.gameObject.AddComponent<Image>();
            img.raycastTarget = false;
            // Without HGradient the rule falls back to a flat brass55 fill.
            var sp = gradientMethod != null ? gradientMethod.Invoke(null, new object[] { 64, from, to }) as Sprite : null;
            if (sp != null) { img.sprite = sp; img.color = Color.white; }
            else img.color = brass55;
        }

        void Diamond(Transform parent, string name)
        {
            var rt = NewRect(name, parent);
            var le = rt.gameObject.AddComponent<LayoutElement>();
            le.minWidth = le.preferredWidth = le.minHeight = le.preferredHeight = 10f;
            // The 6 px square sits in a 10 px layout slot; as a grandchild it is outside the bar's
            // layout, and its 45 degree turn makes the diamond.
            var quad = NewRect("d", rt);
            Place(quad, 0f, 0f, 6f, 6f);
            quad.localRotation = Quaternion.Euler(0f, 0f, 45f);
            var img = quad.gameObject.AddComponent<Image>();
            img.color = brass; img.raycastTarget = false;
        }

        void Rule(Transform parent, string name, float x, float y, float w, Color color)
        {
            var rt = NewChild(name, parent);
            // A 1.5 px high line centred at the given place.
            Place(rt, x, y, w, 1.5f);
            var img = rt.gameObject.AddComponent<Image>();
            img.color = color; img.raycastTarget = false;
        }

        /// <summary>A new TMP label styled from a SeneaL text style, wrapping and not raycast.</summary>
        TextMeshProUGUI Label(Transform parent, string name, string text, string style, float size, Color color, TextAlignmentOptions align)
        {
            // Added through NewChild, so Restore destroys it. Rich text is on so that tags in
            // copied text render.
            var t = NewChild(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            Style(t, style, size, color);
            t.alignment = align; t.richText = true; t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.Normal; t.overflowMode = TextOverflowModes.Overflow;
            t.text = text ?? "";
            return t;
        }

        // ----- application -------------------------------------------------------------------

        /// <summary>
        /// Restyles Deathlink's window: when its panel object changed, the old restyle is undone
        /// first; a panel not yet restyled is laid out once the SeneaL theme resolves, and any
        /// new choice rows are boxed up on every call.
        /// </summary>
        internal void Apply(float textScale)
        {
            // The panel field is read on every call, so a window Deathlink destroyed or replaced
            // is noticed here.
            var panelObject = fPanel.GetValue(null) as GameObject;
            if (panelObject == null) return;
            // A different panel object means the window was rebuilt; the old restyle is undone
            // before the new one is styled.
            if (panel != null && panel != panelObject) Restore();
            if (panel == null)
            {
                // When the theme is missing or Build bails out, panel stays null and the next call
                // tries again; ResolveTheme's cache makes the retry cheap.
                if (!ResolveTheme()) return;
                scale = textScale;
                Build(panelObject);
            }
            // Runs on every call so rows Deathlink adds later are styled too; it returns at once
            // while no panel is built.
            StyleRows();
        }

        void Build(GameObject target)
        {
            var penalty = fPenalty.GetValue(null) as TMP_Text;
            // The order penalty, combat, XP, loot, harvest matches headingNames and
            // headingFallbacks below.
            var modifierBars = new Component[] {
                penalty, fCombat.GetValue(null) as Component, fXp.GetValue(null) as Component,
                fLoot.GetValue(null) as Component, fHarvest.GetValue(null) as Component };
            var content = fContent.GetValue(null) as GameObject;
            // Array.Exists catches any of the five bars being null; panel is set only past this
            // check, so Apply tries again later.
            if (penalty == null || content == null || Array.Exists(modifierBars, c => c == null))
            {
                log.LogWarning("Deathlink window: its window is not fully built yet; leaving it as it is.");
                return;
            }
            panel = target; fallbackFont = penalty.font;
            var panelTransform = panel.transform; var rt = (RectTransform)panelTransform;
            var appCanvas = panel.GetComponentInParent<Canvas>();
            // The window is sized to the root canvas.
            var safe = appCanvas != null ? ((RectTransform)appCanvas.rootCanvas.transform).rect : new Rect(0, 0, 1920, 1080);
            // Example: a 1920x1080 root canvas gives H = clamp(1020, 760, 1120) = 1020 and W =
            // clamp(1800, 1000, 1180) = 1180. With no canvas, the 1920x1080 fallback gives the
            // same.
            H = Mathf.Clamp(safe.height - 60f, 760f, 1120f);
            W = Mathf.Clamp(safe.width - 120f, 1000f, 1180f);
            // The panel rect is recorded before it is resized, so Restore returns it to
            // Deathlink's size and place.
            RememberRect(rt);
            rt.anchoredPosition = Vector2.zero; rt.sizeDelta = new Vector2(W, H);
            // Deathlink's own backdrop is switched off, then the frame, inner frame and backing
            // are layered in its place.
            Hide(panel.GetComponent<Image>());
            Plate(rt, "Panel", 64, true);
            InnerFrame(rt);
            Backing(rt);

            // The list column is the ancestor of the choices content directly under the panel.
            var column = content.transform;
            while (column.parent != null && column.parent != panelTransform) column = column.parent;
            Text headerTitle = null, headerSubtitle = null;
            Button closeBtn = null, selectBtn = null;
            var labels = new Dictionary<string, Text>(StringComparer.OrdinalIgnoreCase);
            var modifierBarObjects = new HashSet<GameObject>();
            foreach (var c in modifierBars) modifierBarObjects.Add(c.gameObject);
            foreach (Transform child in panelTransform)
            {
                // The list column and the modifier bars are handled separately below, so they are
                // left out of the sort.
                if (child == column || modifierBarObjects.Contains(child.gameObject)) continue;
                var b = child.GetComponent<Button>();
                // Buttons are told apart by side: a button right of centre is taken as close, any
                // other as select; with more than two, the last one seen on each side wins.
                if (b != null) { if (((RectTransform)child).anchoredPosition.x > 0f) closeBtn = b; else selectBtn = b; continue; }
                var text = child.GetComponent<Text>();
                if (text == null) continue;
                // DLHeader is the title, children whose names end in Title are section headings
                // kept for the detail cards, and the first other Text becomes the subtitle.
                if (child.name == "DLHeader") headerTitle = text;
                else if (child.name.EndsWith("Title", StringComparison.OrdinalIgnoreCase)) labels[child.name] = text;
                else if (headerSubtitle == null) headerSubtitle = text;
            }

            // With H 900 and W 1180, top = 450 and leftX = -590 + 40 + 120 = -430, the list
            // column's centre.
            float top = H / 2f;
            float leftX = -W / 2f + Margin + LeftW / 2f;
            if (headerTitle != null) { Hide(headerTitle); TitleBar(panelTransform, headerTitle.text, top - 44f); }
            if (headerSubtitle != null)
            {
                Hide(headerSubtitle);
                Label(panelTransform, "VMC_DL_Subtitle", headerSubtitle.text, "PanelDesc", 14f,
                      new Color(1f, 1f, 1f, 0.8f), TextAlignmentOptions.Center)
                    .rectTransform.Let(r => Place(r, 0f, top - 86f, W - 200f, 30f));
            }
            var dim = StyleColor("CardLabel", new Color(0.69f, 0.57f, 0.31f));
            // With W 1180 the divider is 1100 wide at y 338, in the CardLabel colour at 25% alpha.
            Rule(panelTransform, "VMC_DL_Divider", 0f, top - 112f, W - 80f, new Color(dim.r, dim.g, dim.b, 0.25f));

            rowColor = StyleColor("PanelDesc", Color.white);
            rowColorOn = StyleColor("Heading", rowColorOn);

            // CLOSE: a pill plate at the right end of the title bar, Deathlink's button kept.
            if (closeBtn != null)
            {
                // On a 1180-wide window the close button centres at x = 590 - 40 - 10 = 540, level
                // with the title bar.
                var rect = (RectTransform)closeBtn.transform; closeRt = rect;
                RememberRect(rect);
                Place(rect, W / 2f - Margin - 10f, top - 44f, 40f, 40f);
                // Deathlink's button stays for its click handler; only its look is replaced by the
                // pill plate and an X caption.
                Invisible(closeBtn.GetComponent<Image>());
                NoTransition(closeBtn);
                Plate(rect, "Pill", 40, false);
                var caption = closeBtn.GetComponentInChildren<Text>(true);
                if (caption != null) Hide(caption);
                Label(rect, "VMC_DL_CloseCaption", "X", "CardTitle", 14f, Color.white, TextAlignmentOptions.Center)
                    .rectTransform.Let(r => { r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero; });
            }

            // Playstyle list: a heading over Deathlink's list column, painted as an inner plate.
            Label(panelTransform, "VMC_DL_ListHeading", "Playstyle", "CardLabel", 11f, dim, TextAlignmentOptions.Center)
                .rectTransform.Let(r => Place(r, leftX, top - 140f, LeftW, 24f));

            // With H 900, listTop = 292 and listBottom = -346, so the column starts 638 high,
            // centred at y -27; FitList later shrinks it to the rows shown.
            var lr = (RectTransform)column;
            listRoot = lr; listX = leftX;
            RememberRect(lr);
            float listTop = top - 158f, listBottom = -H / 2f + 104f;
            listTopY = listTop;
            listMaxH = listTop - listBottom;
            Place(lr, leftX, (listTop + listBottom) / 2f, LeftW, listTop - listBottom);
            Hide(column.GetComponent<Image>());
            Plate(lr, "PanelInner", 48, false);

            // StyleRows and FitList look for choice rows among this object's direct children.
            rowsParent = content.transform;
            var contentRt = (RectTransform)content.transform;
            RememberRect(contentRt);
            // The content is stretched across the column and pinned to its top with a top pivot,
            // so rows grow downward from the list top whatever size Deathlink gave it.
            contentRt.anchorMin = new Vector2(0f, contentRt.anchorMin.y); contentRt.anchorMax = new Vector2(1f, contentRt.anchorMax.y);
            contentRt.offsetMin = new Vector2(0f, contentRt.offsetMin.y); contentRt.offsetMax = new Vector2(0f, contentRt.offsetMax.y);
            contentRt.anchorMin = new Vector2(0f, 1f); contentRt.anchorMax = new Vector2(1f, 1f);
            contentRt.pivot = new Vector2(0.5f, 1f);
            contentRt.anchoredPosition = new Vector2(0f, 0f);
            contentRt.sizeDelta = new Vector2(0f, contentRt.sizeDelta.y);
            // The 8 px padding and 6 px spacing match FitList's sum: 8 above plus 8 below, and 6
            // between each pair of rows.
            var listLayout = content.GetComponent<VerticalLayoutGroup>();
            if (listLayout != null)
            {
                // 8 px padding around 6 px gaps, rows centred from the top.
                var pad = listLayout.padding; float spac = listLayout.spacing;
                bool cw = listLayout.childControlWidth, fw = listLayout.childForceExpandWidth; TextAnchor align = listLayout.childAlignment;
                undo.Add(() =>
                {
                    if (listLayout == null) return;
                    listLayout.padding = pad; listLayout.spacing = spac;
                    listLayout.childControlWidth = cw; listLayout.childForceExpandWidth = fw; listLayout.childAlignment = align;
                });
                listLayout.padding = new RectOffset(8, 8, 8, 8);
                listLayout.spacing = 6f; listLayout.childControlWidth = listLayout.childForceExpandWidth = true;
                listLayout.childAlignment = TextAnchor.UpperCenter;
            }

            // SELECT: a painted plate below the list.
            if (selectBtn != null)
            {
                var rect = (RectTransform)selectBtn.transform; selectRt = rect;
                RememberRect(rect);
                // With H 900 this centres the button at y -386, until FitList moves it up under
                // the shortened list.
                Place(rect, leftX, -H / 2f + 64f, LeftW, 56f);
                Invisible(selectBtn.GetComponent<Image>());
                NoTransition(selectBtn);
                Plate(rect, "BtnDark", 48, false);
                var caption = selectBtn.GetComponentInChildren<Text>(true);
                if (caption != null)
                {
                    Hide(caption);
                    // The caption's text is copied once at build time into a new TMP label over
                    // the plate.
                    Label(rect, "VMC_DL_SelectCaption", caption.text, "CardTitle", 19f, Color.white, TextAlignmentOptions.Center)
                        .rectTransform.Let(r => { r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero; });
                }
            }

            // Details column beside the list: a new card with a scroll viewport of section cards,
            // one per modifier bar, each a gilt heading over that bar's text.
            float detailsX = -W / 2f + Margin + LeftW + Gap, detailsRight = W / 2f - Margin;
            // For W 1180, detailsX = -590 + 40 + 240 + 30 = -280 and detailsRight = 550, a card
            // 830 wide centred at x 135; for H 900 it runs from y 320 down to -414.
            float detTop = top - 130f, detBottom = -H / 2f + 36f;
            var details = NewChild("VMC_DL_Details", panelTransform);
            Place(details, (detailsX + detailsRight) / 2f, (detTop + detBottom) / 2f,
                detailsRight - detailsX, detTop - detBottom);
            // The fully transparent Image gives the viewport a raycast surface so the ScrollRect
            // receives drags and wheel scrolls.
            details.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            // RectMask2D clips the section cards to the viewport.
            details.gameObject.AddComponent<RectMask2D>();
            var sr = details.gameObject.AddComponent<ScrollRect>();
            sr.horizontal = false; sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 40f;
            var stack = NewRect("Content", details);
            stack.anchorMin = new Vector2(0f, 1f); stack.anchorMax = new Vector2(1f, 1f);
            stack.pivot = new Vector2(0.5f, 1f); stack.anchoredPosition = Vector2.zero; stack.sizeDelta = Vector2.zero;
            var dl = stack.gameObject.AddComponent<VerticalLayoutGroup>();
            dl.spacing = 10f; dl.padding = new RectOffset(0, 0, 0, 8);
            dl.childControlWidth = dl.childControlHeight = true; dl.childForceExpandWidth = true; dl.childForceExpandHeight = false;
            // The fitter sizes the stack to its cards' preferred height, so it scrolls only when
            // the cards are taller than the viewport, clamped at both ends.
            stack.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            sr.viewport = details; sr.content = stack;

            var headingNames = new[] { "DeathPenaltyTitle", "combatModifiersTitle", "xpModifiersTitle", "lootModifiersTitle", "harvestModifiersTitle" };
            var headingFallbacks = new[] { "Death Penalty", "Combat Modifiers", "XP Modifiers", "Loot Modifiers", "Harvest Modifiers" };
            for (int i = 0; i < modifierBars.Length; i++)
            {
                // The lookup ignores case; a heading that is not found falls back to the fixed
                // English title.
                labels.TryGetValue(headingNames[i], out var contentHeading);
                if (contentHeading != null) Hide(contentHeading);
                AddSection(stack, contentHeading != null ? contentHeading.text : headingFallbacks[i], modifierBars[i]);
            }
            // Runs after the details card is added, so the card cannot sit over either button.
            ButtonsOnTop();
            // The attached component is destroyed again by Restore.
            panel.AddComponent<DeathlinkWindowSync>().Owner = this;
            if (!loggedApplied)
            {
                loggedApplied = true;
                log.LogInfo("Deathlink window: SeneaL layout applied (" + mirrors.Count + " sections, text scale " + scale.ToString("0.##") + ").");
            }
        }

        void AddSection(RectTransform content, string heading, Component source)
        {
            var section = NewRect("VMC_DL_Section", content);
            var vl = section.gameObject.AddComponent<VerticalLayoutGroup>();
            // Each card stacks its heading and body with 18 px side and 12 px top and bottom
            // padding.
            vl.padding = new RectOffset(18, 18, 12, 12); vl.spacing = 4f;
            vl.childControlWidth = vl.childControlHeight = true; vl.childForceExpandWidth = true; vl.childForceExpandHeight = false;
            // The card plate goes first in the section and ignores layout, so the layout group
            // stacks only the heading and body.
            Plate(section, "Card", 44, false);
            Label(section, "Heading", heading, "CardLabel", 11f, rowColorOn, TextAlignmentOptions.Left);

            var m = new Mirror { Section = section.gameObject };
            var src = source as TMP_Text;
            // A TMP bar is moved into the card itself; a UI Text bar is hidden and mirrored into a
            // new TMP body instead.
            if (src != null)
            {
                // Deathlink's own TMP label, reparented into the section card.
                RememberRect(src.rectTransform);
                float size = src.fontSize; var align = src.alignment; var wrap = src.textWrappingMode; var overflow = src.overflowMode;
                undo.Add(() =>
                {
                    if (src == null) return;
                    src.fontSize = size; src.alignment = align; src.textWrappingMode = wrap; src.overflowMode = overflow;
                });
                // SetParent with false keeps local values; the earlier RememberRect saved the old
                // parent and index, so the undo list moves the label back.
                src.rectTransform.SetParent(section, false);
                src.fontSize = Mathf.Round(13f * scale);
                src.alignment = TextAlignmentOptions.TopLeft;
                src.textWrappingMode = TextWrappingModes.Normal; src.overflowMode = TextOverflowModes.Overflow;
                m.SourceTmp = src;
            }
            else
            {
                // Any source that is not a TMP_Text is treated as a UI Text.
                var bar = (Text)source;
                Hide(bar);
                m.Source = bar;
                m.Body = Label(section, "Body", bar.text, "PanelDesc", 14f, Color.white, TextAlignmentOptions.TopLeft);
                m.Body.fontSize = Mathf.Round(13f * scale);
            }
            created.Add(section.gameObject);
            mirrors.Add(m);
            // An initial sync fills the body and hides the card at once when its source text is
            // blank.
            Sync(m);
        }

        /// <summary>Copies the mirrored bar's text and hides its whole section while the bar is blank.</summary>
        static void Sync(Mirror m)
        {
            // A mirror with neither source reads as an empty string.
            string text = m.Source != null ? m.Source.text : (m.SourceTmp != null ? m.SourceTmp.text : "");
            // Unchanged text returns early, so per-frame calls do no work. The first call compares
            // with a null Last, so a null source text then changes nothing and the section keeps
            // its current state.
            if (text == m.Last) return;
            m.Last = text;
            if (m.Body != null) m.Body.text = text ?? "";
            bool visible = !DeathlinkText.IsBlank(text);
            // SetActive is called only on a real change, so a blank bar's card disappears and
            // returns when text arrives.
            if (m.Section != null && m.Section.activeSelf != visible) m.Section.SetActive(visible);
        }

        /// <summary>
        /// Boxes up whatever choice rows are in the list and not yet styled: a 30 px slot box
        /// with a 7 px-inset Brass check, the name beside it, and a full-row Button that turns
        /// the toggle on so a click anywhere on the row registers.
        /// </summary>
        void StyleRows()
        {
            if (panel == null || rowsParent == null) return;
            // Toggles Unity has destroyed compare equal to null, so rows of deleted choices are
            // dropped here.
            rows.RemoveAll(r => r.Toggle == null);
            float rowW = LeftW - 16f;
            // With the constants, rowW = 224 and (224 - 164) / 2 = 30, which centres box, gap and
            // name in the row. It never goes below 8 px, the list padding.
            float boxLeft = Mathf.Max(8f, (rowW - (Box + BoxGap + NameW)) / 2f);
            foreach (Transform t in rowsParent)
            {
                // A row that already holds a VMC_DL_RowHit child was styled earlier, so each row
                // is styled once however often this runs.
                if (t.Find("VMC_DL_RowHit") != null) continue;
                var toggle = t.GetComponentInChildren<Toggle>(true);
                if (toggle == null) continue;
                RememberRect((RectTransform)t);
                ((RectTransform)t).sizeDelta = new Vector2(rowW, RowH);
                var rowLayout = t.GetComponent<LayoutElement>();
                if (rowLayout != null)
                {
                    float minH = rowLayout.minHeight, prefH = rowLayout.preferredHeight;
                    undo.Add(() => { if (rowLayout != null) { rowLayout.minHeight = minH; rowLayout.preferredHeight = prefH; } });
                    rowLayout.minHeight = RowH; rowLayout.preferredHeight = RowH;
                }
                var box = (RectTransform)toggle.transform;
                RememberRect(box);
                // The box is anchored at the row's left middle, 30 px in and 30 px square with
                // these constants.
                box.anchorMin = box.anchorMax = box.pivot = new Vector2(0f, 0.5f);
                box.anchoredPosition = new Vector2(boxLeft, 0f); box.sizeDelta = new Vector2(Box, Box);
                if (toggle.targetGraphic != null)
                {
                    RememberGraphic(toggle.targetGraphic);
                    // The background graphic is stretched over the box and loses any rotation,
                    // then painted as an empty slot when SlotEmpty resolves.
                    Fit(toggle.targetGraphic.rectTransform, toggle.transform, 0f);
                    var img = toggle.targetGraphic as Image;
                    var sp = img != null ? Sliced("SlotEmpty", 32) : null;
                    if (sp != null) { img.sprite = sp; img.type = Image.Type.Sliced; img.color = Color.white; }
                }
                NoTransition(toggle);
                if (toggle.graphic != null)
                {
                    RememberGraphic(toggle.graphic);
                    // A 7 px inset on a 30 px box leaves a 16 px check square.
                    Fit(toggle.graphic.rectTransform, toggle.targetGraphic != null ? toggle.targetGraphic.transform : toggle.transform, 7f);
                    toggle.graphic.color = brass;
                    var img = toggle.graphic as Image;
                    // Clearing the sprite makes the check a flat brass square.
                    if (img != null) { img.sprite = null; img.type = Image.Type.Simple; }
                }
                var row = new Row { Toggle = toggle };
                // The name label is found only by the exact child name ChoiceName; rows without it
                // keep their box but no name styling.
                var nameT = t.Find("ChoiceName");
                row.Name = nameT != null ? nameT.GetComponent<Text>() : null;
                if (row.Name != null)
                {
                    var nr = row.Name.rectTransform;
                    RememberRect(nr);
                    row.NameAlign = row.Name.alignment;
                    nr.anchorMin = nr.anchorMax = nr.pivot = new Vector2(0f, 0.5f);
                    // The name starts right of the box and gap (30 + 30 + 14 = 74) and fills the
                    // row to 4 px short of rowW (146 px wide).
                    nr.anchoredPosition = new Vector2(boxLeft + Box + BoxGap, 0f);
                    nr.sizeDelta = new Vector2(rowW - (boxLeft + Box + BoxGap) - 4f, RowH);
                    row.Name.alignment = TextAnchor.MiddleLeft;
                    // The original colour, size and raycast are kept on the Row for Restore;
                    // alignment was saved just above.
                    row.NameColor = row.Name.color; row.NameSize = row.Name.fontSize; row.NameRaycast = row.Name.raycastTarget;
                    // 15 px at scale 1.4 gives 21.
                    row.Name.fontSize = Mathf.RoundToInt(15f * scale);
                    // Row names restore their alignment, colour, size and raycast from these saved
                    // values in Restore.
                    row.Name.raycastTarget = false;
                }
                var hit = NewRect("VMC_DL_RowHit", t);
                hit.anchorMin = Vector2.zero; hit.anchorMax = Vector2.one;
                hit.offsetMin = hit.offsetMax = Vector2.zero;
                // As the first sibling the hit area lies behind the box and name, taking clicks
                // the toggle itself does not.
                hit.SetAsFirstSibling();
                // Ignoring layout keeps any row layout group from resizing the hit area.
                hit.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                hit.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
                var btn = hit.gameObject.AddComponent<Button>();
                btn.transition = Selectable.Transition.None;
                // This only turns the toggle on: a click never turns a chosen row off, and it does
                // nothing while the toggle is not interactable.
                btn.onClick.AddListener(() => { if (toggle != null && toggle.interactable) toggle.isOn = true; });
                row.Hit = hit.gameObject;
                created.Add(hit.gameObject);
                rows.Add(row);
            }
            // New rows get their name colour at once instead of waiting for the next Tick.
            TickRows();
        }

        /// <summary>Keeps the painted list box sized to the playstyle rows that are actually showing.</summary>
        void FitList()
        {
            if (listRoot == null || rowsParent == null) return;
            int shown = 0;
            // Counts active direct children only.
            foreach (Transform t in rowsParent) if (t.gameObject.activeSelf) shown++;
            // Nothing changes when the count matches the last fit, or when no rows are showing,
            // which leaves the last layout in place.
            if (shown == fittedRows || shown == 0) return;
            fittedRows = shown;
            // Example: 3 rows give 16 + 138 + 12 + 4 = 170, capped at listMaxH (638 for H 900).
            float height = Mathf.Min(listMaxH, 16f + shown * RowH + (shown - 1) * 6f + 4f);
            // The list keeps its top edge at listTopY; for 170 px its centre goes 85 px below.
            Place(listRoot, listX, listTopY - height / 2f, LeftW, height);
            // The select button's top sits 20 px under the list: its centre is 20 + 28 below, 28
            // being half its 56 px height.
            if (selectRt != null) Place(selectRt, listX, listTopY - height - 20f - 28f, LeftW, 56f);
            ButtonsOnTop();
        }

        /// <summary>Colours each row's name: chosen rows gilt, the others plain.</summary>
        void TickRows()
        {
            foreach (var r in rows)
            {
                if (r.Toggle == null) continue;
                bool on = r.Toggle.isOn;
                // Rows whose name label was not found keep only their check graphic.
                if (r.Name != null) r.Name.color = on ? rowColorOn : rowColor;
            }
        }

        /// <summary>Stretches a rect over its parent with an inset, clearing any rotation it was given.</summary>
        static void Fit(RectTransform rt, Transform parent, float inset)
        {
            // A rect is left alone unless it is a direct child of the given parent, so a graphic
            // nested deeper keeps its own layout.
            if (rt == null || rt.parent != parent) return;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(inset, inset); rt.offsetMax = new Vector2(-inset, -inset);
            rt.localRotation = Quaternion.identity;
        }

        // ----- per-frame sync -----------------------------------------------------------------

        /// <summary>
        /// Per frame: restores the window when it is no longer wanted; otherwise syncs section
        /// text, row colours and the list size.
        /// </summary>
        internal void Tick()
        {
            var p = Plugin.Instance;
            // A missing plugin instance is treated the same as the window no longer being wanted.
            if (p == null || !p.DeathlinkWindowStillWanted()) { Restore(); return; }
            foreach (var m in mirrors) Sync(m);
            TickRows();
            FitList();
        }

        /// <summary>
        /// Puts the window back the way Deathlink built it and deletes every game object this
        /// added: row names get their alignment, colour, size and raycast back, and every recorded
        /// change is replayed last-added-first.
        /// </summary>
        internal void Restore()
        {
            // Nothing is done when no panel is applied and both lists are empty, so repeated calls
            // cost nothing.
            if (panel == null && undo.Count == 0 && created.Count == 0) return;
            // Row names are put back from their saved values before the general undo steps run.
            foreach (var r in rows)
            {
                if (r.Name != null) { r.Name.alignment = r.NameAlign; r.Name.color = r.NameColor; r.Name.fontSize = r.NameSize; r.Name.raycastTarget = r.NameRaycast; }
            }
            rows.Clear();
            // Replaying in reverse means a property recorded twice ends at its earliest saved
            // value.
            for (int i = undo.Count - 1; i >= 0; i--)
            {
                // Each step is tried on its own, so one failure is logged and the remaining steps
                // still run.
                try { undo[i](); }
                catch (Exception e) { log.LogWarning("Deathlink window: restore step failed: " + e.Message); }
            }
            undo.Clear();
            // Object.Destroy acts at the end of the frame, so these objects are still present
            // until then.
            foreach (var go in created) if (go != null) UnityEngine.Object.Destroy(go);
            created.Clear();
            mirrors.Clear();
            if (panel != null)
            {
                // The component Build attached is removed, so only Deathlink's own components
                // remain on the panel.
                var sync = panel.GetComponent<DeathlinkWindowSync>();
                if (sync != null) UnityEngine.Object.Destroy(sync);
            }
            panel = null; rowsParent = null;
            // fittedRows goes back to -1 so the next build fits the list afresh.
            listRoot = selectRt = closeRt = null; fittedRows = -1;
        }

        /// <summary>
        /// Links one modifier section card to its source: Source is a UI Text mirrored into Body,
        /// SourceTmp a TMP label moved into the card, and Last the text seen most recently.
        /// </summary>
        sealed class Mirror
        {
            internal Text Source;
            internal TMP_Text SourceTmp;
            internal TextMeshProUGUI Body;
            internal GameObject Section;
            internal string Last;
        }

        /// <summary>
        /// One styled choice row: its toggle, its name label with that label's original alignment,
        /// colour, size and raycast for Restore, and the hit object added over the row.
        /// </summary>
        sealed class Row
        {
            internal Toggle Toggle;
            internal Text Name;
            internal GameObject Hit;
            internal TextAnchor NameAlign;
            internal Color NameColor;
            internal int NameSize;
            internal bool NameRaycast;
        }
    }
}
