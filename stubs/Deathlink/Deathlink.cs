// Stand-in for the Deathlink mod (MidnightsFX): the plug-in and its death-choice window, built with plain uGUI.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Deathlink
{
    [BepInPlugin("MidnightsFX.Deathlink", "Deathlink", "1.0.0")]
    public class DeathlinkPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            Logger.LogInfo("Deathlink: " + Death.DeathChoices.Choices.Count + " death choices available.");
        }
    }
}

namespace Deathlink.Death
{
    public static class DeathChoices
    {
        internal sealed class Choice
        {
            internal string Name, Penalty, Combat, Xp, Loot, Harvest;
        }

        // A blank text means the choice changes nothing in that section.
        internal static readonly List<Choice> Choices = new List<Choice>
        {
            new Choice { Name = "Vanilla", Penalty = "Skills drop 5% on death; your items wait in your tombstone.", Combat = "", Xp = "", Loot = "", Harvest = "" },
            new Choice { Name = "Hardcore", Penalty = "Skills drop 20% on death; the tombstone keeps only half of your items.",
                Combat = "<color=#FF6666>+25%</color> damage taken", Xp = "+50% skill gain", Loot = "+30% creature drops", Harvest = "+20% from mining and chopping" },
            new Choice { Name = "Casual", Penalty = "No skill loss; equipped items stay on you.",
                Combat = "-20% damage taken", Xp = "-25% skill gain", Loot = "-10% creature drops", Harvest = "" },
        };

        internal static string Selected = "Vanilla";

        public static class DeathChoiceUI
        {
            public static GameObject DeathChoicePanel;
            public static GameObject ChoicesContent;
            public static TextMeshProUGUI DeathPenaltyDescription;
            public static Text CombatModifiersDescription;
            public static Text XPModifiersDescription;
            public static Text LootModifersDescription;
            public static Text HarvestModifiersDescription;
            static ToggleGroup group;
            static Choice picked;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void CreateStaticUIObjects()
            {
                if (DeathChoicePanel != null) return;
                var canvasGo = new GameObject("DeathlinkCanvas", typeof(RectTransform));
                Object.DontDestroyOnLoad(canvasGo);
                var canvas = canvasGo.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 100;
                ((RectTransform)canvasGo.transform).sizeDelta = new Vector2(Screen.width, Screen.height);

                var panel = Rect("DeathChoicePanel", canvasGo.transform, 0f, 0f, 900f, 640f);
                panel.gameObject.AddComponent<Image>().color = new Color(0.1f, 0.1f, 0.1f, 0.95f);
                DeathChoicePanel = panel.gameObject;
                panel.gameObject.SetActive(false);

                Label("DLHeader", panel, "Deathlink", 0f, 285f, 800f, 50f, 30);
                Label("DLSubheader", panel, "Pick how death treats you; you can change it later.", 0f, 245f, 800f, 30f, 16);

                var column = Rect("ChoicesList", panel, -300f, 0f, 220f, 380f);
                column.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.4f);
                var content = Rect("ChoicesContent", column, 0f, 0f, 200f, 360f);
                var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
                layout.spacing = 4f; layout.childControlHeight = false; layout.childForceExpandHeight = false;
                group = content.gameObject.AddComponent<ToggleGroup>();
                ChoicesContent = content.gameObject;

                string[] headings = { "DeathPenaltyTitle", "combatModifiersTitle", "xpModifiersTitle", "lootModifiersTitle", "harvestModifiersTitle" };
                string[] captions = { "Death Penalty", "Combat Modifiers", "XP Modifiers", "Loot Modifiers", "Harvest Modifiers" };
                for (int i = 0; i < headings.Length; i++)
                {
                    float y = 190f - i * 90f;
                    Label(headings[i], panel, captions[i], 120f, y, 560f, 28f, 20);
                    if (i == 0)
                    {
                        var tmp = Rect("DeathPenaltyDescription", panel, 120f, y - 40f, 560f, 50f).gameObject.AddComponent<TextMeshProUGUI>();
                        tmp.fontSize = 16f;
                        DeathPenaltyDescription = tmp;
                    }
                    else
                    {
                        var text = Label(headings[i].Replace("Title", "Description"), panel, "", 120f, y - 40f, 560f, 50f, 16);
                        if (i == 1) CombatModifiersDescription = text;
                        else if (i == 2) XPModifiersDescription = text;
                        else if (i == 3) LootModifersDescription = text;
                        else HarvestModifiersDescription = text;
                    }
                }

                NewButton("SelectButton", panel, "Select", -120f, () =>
                {
                    if (picked != null) { Selected = picked.Name; Debug.Log("Deathlink: death choice set to " + Selected + "."); }
                    DeathChoicePanel.SetActive(false);
                });
                NewButton("CloseButton", panel, "Close", 120f, () => DeathChoicePanel.SetActive(false));
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void SetChoiceList()
            {
                foreach (Transform old in ChoicesContent.transform)
                {
                    old.gameObject.SetActive(false);
                    Object.Destroy(old.gameObject);
                }
                Toggle current = null;
                foreach (var choice in Choices)
                {
                    var row = Rect("Choice " + choice.Name, ChoicesContent.transform, 0f, 0f, 200f, 36f);
                    row.gameObject.AddComponent<LayoutElement>().preferredHeight = 36f;
                    var box = Rect("Toggle", row, -80f, 0f, 24f, 24f);
                    var background = Rect("Background", box, 0f, 0f, 24f, 24f).gameObject.AddComponent<Image>();
                    var check = Rect("Checkmark", background.transform, 0f, 0f, 18f, 18f).gameObject.AddComponent<Image>();
                    check.color = new Color(0.3f, 0.9f, 0.3f);
                    var toggle = box.gameObject.AddComponent<Toggle>();
                    toggle.targetGraphic = background; toggle.graphic = check;
                    toggle.group = group; group.RegisterToggle(toggle);
                    toggle.SetIsOnWithoutNotify(false);
                    var c = choice;
                    toggle.onValueChanged.AddListener(on => { if (on) Pick(c); });
                    Label("ChoiceName", row, choice.Name, 20f, 0f, 150f, 36f, 18).alignment = TextAnchor.MiddleLeft;
                    if (choice.Name == Selected) current = toggle;
                }
                if (current != null) current.isOn = true;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Show()
            {
                CreateStaticUIObjects();
                SetChoiceList();
                DeathChoicePanel.SetActive(true);
            }

            // Opened again later to change the choice: the current one is ticked.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void ShowForChange()
            {
                Show();
            }

            static void Pick(Choice choice)
            {
                picked = choice;
                DeathPenaltyDescription.text = choice.Penalty;
                CombatModifiersDescription.text = choice.Combat;
                XPModifiersDescription.text = choice.Xp;
                LootModifersDescription.text = choice.Loot;
                HarvestModifiersDescription.text = choice.Harvest;
            }

            static RectTransform Rect(string name, Transform parent, float x, float y, float w, float h)
            {
                var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
                rt.SetParent(parent, false);
                rt.anchoredPosition = new Vector2(x, y);
                rt.sizeDelta = new Vector2(w, h);
                return rt;
            }

            static Text Label(string name, Transform parent, string text, float x, float y, float w, float h, int size)
            {
                var t = Rect(name, parent, x, y, w, h).gameObject.AddComponent<Text>();
                t.text = text; t.fontSize = size; t.alignment = TextAnchor.MiddleCenter;
                return t;
            }

            static void NewButton(string name, Transform parent, string caption, float x, System.Action onClick)
            {
                var rt = Rect(name, parent, x, -280f, 180f, 44f);
                var img = rt.gameObject.AddComponent<Image>();
                img.color = new Color(0.3f, 0.25f, 0.2f);
                var button = rt.gameObject.AddComponent<Button>();
                button.targetGraphic = img;
                button.onClick.AddListener(() => onClick());
                var label = Label("Text", rt, caption, 0f, 0f, 180f, 44f, 18);
                label.rectTransform.anchorMin = Vector2.zero; label.rectTransform.anchorMax = Vector2.one;
                label.rectTransform.sizeDelta = Vector2.zero;
            }
        }
    }
}
