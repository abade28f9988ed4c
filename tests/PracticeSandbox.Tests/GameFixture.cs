using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PracticeSandbox.Tests
{
    /// <summary>
    /// The engine, the loader and the Harmony patches are global, so the plug-in is loaded once
    /// and the tests of the collection run one at a time in this one process.
    /// </summary>
    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<PluginFixture> { }

    public class PluginFixture
    {
        internal static readonly StringWriter Log = new StringWriter();

        public PluginFixture()
        {
            Console.SetOut(Log);
            StandInGame.LoadPlugin(typeof(Plugin));
            StandInGame.RunFrames(1);
        }
    }

    /// <summary>
    /// Each test hosts a fresh practice game (arena built) and leaves it at the end. The plug-in's
    /// switches (god, rescue, crit, hideout, ...) outlive a game, so a test that turns one sets it back.
    /// </summary>
    [Collection("game")]
    public abstract class GameTest : IDisposable
    {
        protected GameTest()
        {
            if (!PracticeController.PracticeQueued) PressF6();
            StandInGame.Host();
            StandInGame.RunFrames(5);
            StandInGame.Land();
            StandInGame.RunFrames(5);
            PluginFixture.Log.GetStringBuilder().Clear();
        }

        public void Dispose()
        {
            StandInGame.Leave();
            StandInGame.RunFrames(2);
        }

        protected static string LogText => PluginFixture.Log.ToString();

        protected static PlayerControllerB Player => StandInGame.LocalPlayer;

        /// <summary>Types the spawn command into the terminal and returns the newest enemy of the kind.</summary>
        protected static T Spawn<T>(string command) where T : EnemyAI
        {
            StandInGame.TypeInTerminal(command);
            return UnityEngine.Object.FindObjectsOfType<T>().Last();
        }

        protected static void PressF6()
        {
            StandInGame.PressKey(Key.F6);
            StandInGame.RunFrames(1);
        }

        protected static void Wait(float seconds) => StandInGame.RunFrames(Mathf.CeilToInt(seconds * 60f));

        protected static GameObject[] Objects(string name) => UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.name == name).ToArray();
    }
}
