// Stand-in for the mod loader: the plug-in attribute, the plug-in base class and its logger,
// which writes each line to standard output as the loader's console does.
using System;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string Name { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(info?.Name ?? GetType().Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>Each line as the loader prints it: [Level  : Source] text.</summary>
        void Write(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName.PadLeft(SourceName.Length + 1) + "] " + data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}

// The plug-in names these namespaces in its usings.
namespace BepInEx.Configuration { public class ConfigFile { } }
namespace BepInEx.Bootstrap { public class Chainloader { } }
