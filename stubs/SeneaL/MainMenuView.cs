// Stand-in for SeneaL UI's title menu: the game's menu buttons plus SeneaL's own rows, drawn as rows of its own.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SeneaLUI.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SeneaLUI.Components
{
    public class MainMenuView : MonoBehaviour
    {
        public class Row
        {
            public Button Source;
            public string Text;
            public string Tag;
            public Action Action;
            public bool Disabled;
        }

        public List<Row> Entries = new List<Row>();
        RectTransform list;
        bool started;

        void Start()
        {
            started = true;
            Scan();
        }

        // Showing the title menu again rescans it.
        void OnEnable()
        {
            if (started) Scan();
        }

        // Other mods hook Scan, so it is never inlined.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Scan()
        {
            Entries.Clear();
            Transform menuList = transform.Find("MenuList");
            if (menuList != null)
            {
                foreach (Transform child in menuList)
                {
                    var button = child.GetComponent<Button>();
                    if (button == null || !child.gameObject.activeSelf) continue;
                    var caption = child.GetComponentInChildren<TMP_Text>(true);
                    var source = button;
                    Entries.Add(new Row { Source = button, Text = caption != null ? caption.text : child.name, Tag = "", Action = () => source.onClick.Invoke() });
                }
                // The rows replace the game's list; the Logo group stays.
                menuList.gameObject.SetActive(false);
            }
            int quit = Entries.FindIndex(r => string.Equals(r.Text, "Quit", StringComparison.OrdinalIgnoreCase));
            if (quit < 0) quit = Entries.Count;
            Entries.InsertRange(quit, new[]
            {
                new Row { Text = "Menu Look", Tag = "SeneaL UI", Action = () => Debug.Log("SeneaL UI: Menu Look opened (layout, colours, row spacing).") },
                new Row { Text = "Discord", Tag = "SeneaL UI", Action = () => Application.OpenURL("https://discord.gg/seneal-example") },
            });
            Draw();
        }

        public void Draw()
        {
            if (list == null)
            {
                list = Ui.Place(Ui.Rect("SeneaL Menu Rows", transform), new Vector2(0.5f, 0.5f), new Vector2(0f, -60f), new Vector2(420f, 0f));
            }
            foreach (Transform old in list)
            {
                old.gameObject.SetActive(false);
                Destroy(old.gameObject);
            }
            list.sizeDelta = new Vector2(420f, Entries.Count * 56f);
            for (int i = 0; i < Entries.Count; i++)
            {
                Row entry = Entries[i];
                if (entry == null) continue;
                var button = Ui.Button(list, entry.Text ?? "", entry.Action);
                button.interactable = !entry.Disabled;
                var row = Ui.Place((RectTransform)button.transform, new Vector2(0.5f, 1f), new Vector2(0f, -i * 56f), new Vector2(400f, 52f));
                row.name = "Row " + entry.Text;
                if (!string.IsNullOrEmpty(entry.Tag))
                {
                    var tag = Ui.Label(row, "Tag", entry.Tag, TextStyles.CardLabel, TextAlignmentOptions.Right).rectTransform;
                    tag.anchorMin = Vector2.zero; tag.anchorMax = Vector2.one; tag.offsetMin = new Vector2(12f, 4f); tag.offsetMax = new Vector2(-12f, -4f);
                }
            }
        }
    }
}
