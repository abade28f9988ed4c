/*
 * Starts the mod in BepInEx. On load it stores the shared logger, prepares the diagnostic file,
 * applies the Harmony patches and two more patches from the practice controller. After that it
 * passes each Unity frame to the practice controller's runtime tick.
 */
using System.Collections.Concurrent;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace PracticeSandbox
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.github.lorleren.PracticeSandbox";
        public const string ModName = "Practice Sandbox";
        public const string ModVersion = "0.1.79.8";
        internal static ManualLogSource Log;
        /// <summary>
        /// Keyed by ModGuid, so every patch applied through this instance shares one Harmony id.
        /// </summary>
        readonly Harmony harmony = new Harmony(ModGuid);

        void Awake()
        {
            // Assigned first so the static Log is set before the log lines below use it.
            Log = Logger;
            PracticeDiagnosticFile.Initialize();
            Log.LogInfo($"{ModName} {ModVersion} loaded (stable: persistent multi-Fox mold / BushWolf rescue recovery / terminal restore).");
            Log.LogInfo("F6 = toggle practice instance. Host a game while it is on to start practice; type help in the ship terminal or the chat for commands.");
            // PatchAll applies the attribute-declared patches in this assembly; the two controller
            // calls then add more patches on the same Harmony instance.
            harmony.PatchAll();
            PracticeController.PatchEnemyNoiseDetection(harmony);
            PracticeController.PatchBrackenKillAnimationGuard(harmony);
        }

        void Update()
        {
            // The string passed names the caller of this frame tick.
            PracticeController.RuntimeFrameTick("Plugin.Update");
        }
    }
}
