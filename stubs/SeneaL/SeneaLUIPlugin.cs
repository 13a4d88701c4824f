// Stand-in for the SeneaL UI mod's plug-in: provides SeneaL API's dialog windows and puts its view on the title menu.
using BepInEx;
using SeneaL.API;
using SeneaLUI.Components;

namespace SeneaLUI
{
    [BepInPlugin("seneaL.valheim.ui", "SeneaL UI", "1.2.8")]
    [BepInDependency("seneaL.valheim.api", BepInDependency.DependencyFlags.HardDependency)]
    public class SeneaLUIPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            Dialogs.Provider = DialogWindow.Show;
            Logger.LogInfo("SeneaL UI 1.2.8: native dialogs ready.");
        }

        void Update()
        {
            var startup = FejdStartup.instance;
            if (startup == null || startup.m_mainMenu == null || startup.m_mainMenu.GetComponent<MainMenuView>() != null) return;
            startup.m_mainMenu.AddComponent<MainMenuView>();
        }
    }
}
