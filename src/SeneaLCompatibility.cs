using System;
using System.Reflection;
using HarmonyLib;

namespace ValhallaMenuCompanion
{
/// <summary>
/// SeneaL UI members the plugin reaches by name only, so a missing or changed SeneaL UI turns the
/// features off instead of failing to load. Each returns null when the member is not there.
/// </summary>
internal static class SeneaLCompatibility
{
    internal static Type NativeDialogType()
    {
        return AccessTools.TypeByName("SeneaLUI.Components.DialogWindow");
    }

    internal static MethodBase MainMenuScan()
    {
        Type view = AccessTools.TypeByName("SeneaLUI.Components.MainMenuView");
        if (view == null) return null;
        MethodInfo scan = AccessTools.Method(view, "Scan", Type.EmptyTypes);
        // The postfix reads __instance, so a static Scan is not the method it was written for.
        return scan != null && !scan.IsStatic ? scan : null;
    }
}
}
