// Stand-in for SeneaL API: the native dialog service other mods call; SeneaL UI provides the windows.
using System;
using BepInEx;

namespace SeneaL.API
{
    [BepInPlugin("seneaL.valheim.api", "SeneaL API", "1.2.8")]
    public class SeneaLApiPlugin : BaseUnityPlugin
    {
    }

    public sealed class Dialog
    {
        internal readonly string Title, Text;
        internal readonly string[] Buttons;
        internal readonly Action[] Callbacks;
        // Set by the provider: removes the window.
        internal Action Teardown;

        internal Dialog(string title, string text, string[] buttons, Action[] callbacks)
        {
            Title = title ?? ""; Text = text ?? ""; Buttons = buttons; Callbacks = callbacks;
        }

        public bool IsOpen { get; private set; }

        internal void Open() { IsOpen = true; }

        internal void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            Teardown?.Invoke();
        }

        // A pressed button closes the dialog first, so its callback may open the next one.
        internal void Press(int index)
        {
            if (!IsOpen) return;
            Close();
            Callbacks[index]?.Invoke();
        }
    }

    public static class Dialogs
    {
        internal static Action<Dialog> Provider;

        public static bool HasProvider => Provider != null;

        public static Dialog Message(string title, string text, Action onClose = null, string button = "OK")
        {
            return Open(new Dialog(title, text, new[] { button ?? "OK" }, new[] { onClose }));
        }

        public static Dialog Confirm(string title, string text, Action onYes, Action onNo, string yes = "Yes", string no = "No")
        {
            return Open(new Dialog(title, text, new[] { yes ?? "Yes", no ?? "No" }, new[] { onYes, onNo }));
        }

        // Closing from code runs no callback.
        public static void Close(Dialog dialog)
        {
            dialog?.Close();
        }

        static Dialog Open(Dialog dialog)
        {
            if (Provider == null) throw new InvalidOperationException("SeneaL API: no dialog provider (SeneaL UI not loaded).");
            dialog.Open();
            Provider(dialog);
            return dialog;
        }
    }
}
