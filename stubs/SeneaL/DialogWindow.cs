// Stand-in for SeneaL UI's native dialog window: one modal window per SeneaL API dialog, on a canvas of its own.
using System.Collections.Generic;
using SeneaL.API;
using SeneaLUI.Theme;
using TMPro;
using UnityEngine;

namespace SeneaLUI.Components
{
    public class DialogWindow : MonoBehaviour
    {
        static readonly List<DialogWindow> open = new List<DialogWindow>();

        public static DialogWindow Top
        {
            get
            {
                open.RemoveAll(w => w == null);
                return open.Count > 0 ? open[open.Count - 1] : null;
            }
        }

        public RectTransform Root;
        float _w = 640f, _h = 380f;
        Dialog dialog;

        internal static void Show(Dialog d)
        {
            var go = new GameObject("SeneaL Dialog", typeof(RectTransform));
            DontDestroyOnLoad(go);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 30000 + open.Count;
            ((RectTransform)go.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
            go.AddComponent<DialogWindow>().Build(d);
        }

        void Build(Dialog d)
        {
            dialog = d;
            d.Teardown = () =>
            {
                open.Remove(this);
                if (this != null) { gameObject.SetActive(false); Destroy(gameObject); }
            };
            Root = Ui.Rect("Window", transform);
            Ui.Panel(Root, Skin.Sliced(64, Styles.Panel), Styles.Panel, true);
            // Title along the top edge, body filling the space down to the button row.
            var title = Ui.Label(Root, "Title", d.Title, TextStyles.CraftTitle, TextAlignmentOptions.Center).rectTransform;
            title.anchorMin = new Vector2(0f, 1f); title.anchorMax = Vector2.one; title.pivot = new Vector2(0.5f, 1f);
            title.anchoredPosition = new Vector2(0f, -20f); title.sizeDelta = new Vector2(-48f, 36f);
            var body = Ui.Label(Root, "Body", d.Text, TextStyles.PanelDesc, TextAlignmentOptions.TopLeft).rectTransform;
            body.anchorMin = Vector2.zero; body.anchorMax = Vector2.one; body.pivot = new Vector2(0f, 1f);
            body.offsetMin = new Vector2(28f, 92f); body.offsetMax = new Vector2(-28f, -70f);
            for (int i = 0; i < d.Buttons.Length; i++)
            {
                int index = i;
                var button = Ui.Button(Root, d.Buttons[i], () => d.Press(index));
                float x = d.Buttons.Length == 1 ? 0f : (i == 0 ? -115f : 115f);
                Ui.Place((RectTransform)button.transform, new Vector2(0.5f, 0f), new Vector2(x, 24f), new Vector2(210f, 48f));
            }
            SetSize(_w, _h);
            open.Add(this);
        }

        public void SetSize(float w, float h)
        {
            _w = w; _h = h;
            Root.sizeDelta = new Vector2(w, h);
        }

        // A window destroyed from outside (e.g. the world torn down) closes its dialog too.
        void OnDestroy()
        {
            open.Remove(this);
            dialog?.Close();
        }
    }
}
