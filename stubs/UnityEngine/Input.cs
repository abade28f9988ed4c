// Stand-in for the engine's input system: the host holds a key down for one frame and
// Keyboard.current reports it during that frame.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key { F6 = 99 }

    public class KeyControl
    {
        internal int downFrame = -1;
        public bool wasPressedThisFrame => downFrame == Time.frameCount;
    }

    public class Keyboard
    {
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl this[Key key] => keys.TryGetValue(key, out KeyControl control) ? control : keys[key] = new KeyControl();
        public KeyControl f6Key => this[Key.F6];

        /// <summary>The host's part: the key is down during the next frame only.</summary>
        public void Press(Key key) => this[key].downFrame = Time.frameCount + 1;
    }
}
