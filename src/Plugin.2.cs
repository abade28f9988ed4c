using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using GameNetcodeStuff;

namespace PracticeSandbox
{
    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    internal class Plugin : BaseUnityPlugin
    {
        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }

        /// <summary>
        /// Instance and Log are set before PatchAll, so patched code reaching Plugin.Log during or
        /// right after patching finds it assigned.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = base.Logger;
            Log.LogInfo("Project Practice Sandbox loaded. F6 = toggle practice instance; F7/F8 = cycle values+spawn drop; F9 = spawn selected.");
            Log.LogInfo("Practice instance flow: connect while this is enabled -> create isolated practice moon -> spawn selected enemy/item -> disconnect to restore normal saves.");
            Log.LogInfo("Enemy flow: F9 spawns in a ~112x112 walled enemy area. Mouse away so moving targets hit nearby objects and stop the enemy.");
            // Applies every Harmony patch class in this assembly under the plugin GUID.
            new Harmony(PluginInfo.PLUGIN_GUID).PatchAll();
        }
    }
}
