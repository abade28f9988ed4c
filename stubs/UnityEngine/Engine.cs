// Stand-in for the engine's clock, log and asset lookup. The clock is simulated: each frame adds
// 1/60 s and one frame, so runs repeat.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public const float FrameSeconds = 1f / 60f;
        public static float time { get; internal set; }
        public static float realtimeSinceStartup => time;
        public static float deltaTime => FrameSeconds;
        public static int frameCount { get; internal set; }

        /// <summary>The host's part: runs one frame of the engine loop.</summary>
        public static void RunFrame()
        {
            time += FrameSeconds;
            frameCount++;
            Messages.RunFrame();
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }

    public static class Resources
    {
        static readonly List<WeakReference<ScriptableObject>> Assets = new List<WeakReference<ScriptableObject>>();
        internal static void Register(ScriptableObject asset) => Assets.Add(new WeakReference<ScriptableObject>(asset));

        /// <summary>Every live object of the type: assets and prefabs as well as the scene's.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            IEnumerable<Object> all = Assets.Select(w => w.TryGetTarget(out ScriptableObject o) ? o : null).Where(o => o != null).Cast<Object>()
                .Concat(SceneRegistry.All.ToArray().Where(go => !go.destroyed))
                .Concat(SceneRegistry.All.ToArray().Where(go => !go.destroyed).SelectMany(go => go.components.Where(c => !c.destroyed)));
            return all.Where(type.IsInstanceOfType).ToArray();
        }
    }
}
