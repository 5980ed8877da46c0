using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using ReLoupKing.Compat;

namespace ReLoupKing
{
    /// <summary>
    /// The start: BepInEx loads this plug-in, which applies the Harmony patches and hooks
    /// LycansNewRoles when that mod is loaded too.
    /// </summary>
    [BepInPlugin(PluginInfo.Guid, PluginInfo.Name, PluginInfo.Version)]
    [BepInDependency(LycansNewRolesCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        internal static new ManualLogSource Logger;

        private void Awake()
        {
            Logger = base.Logger;
            var harmony = new Harmony(PluginInfo.Guid);
            harmony.PatchAll();
            LycansNewRolesCompat.TryHook(harmony);
            Logger.LogInfo($"{PluginInfo.Name} {PluginInfo.Version} loaded");
        }

        /// <summary>
        /// A change still waiting for its save is written before the game closes.
        /// </summary>
        private void OnApplicationQuit()
        {
            AppearanceService.SaveNow();
        }
    }
}
