// Stand-in for the engine's animation, audio, particle and terrain components: plain holders.
// An Animator keeps the parameters its prefab declares and answers Get*/Set* from them.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Animator values are keyed by name: only names declared through AddParameter can be set, and
    /// the Get methods return the type's default for unknown names.
    /// </summary>
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public class RuntimeAnimatorController : Object { }
    public class AnimationClip : Object { }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; set; }
        public int shortNameHash { get; set; }
        public float normalizedTime { get; set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; set; }
        public float weight { get; set; }
    }

    public class Animator : Behaviour
    {
        List<AnimatorControllerParameter> declared = new List<AnimatorControllerParameter>();
        Dictionary<string, object> values = new Dictionary<string, object>();
        List<string> states = new List<string>();
        int currentState;
        float layerWeight = 1f;

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public Vector3 deltaPosition { get; set; }
        public Vector3 rootPosition => transform.position;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public int layerCount => 1;
        public AnimatorControllerParameter[] parameters => declared.ToArray();
        public int parameterCount => declared.Count;

        /// <summary>The host's part: the prefab declares a parameter or a state of layer 0.</summary>
        public void AddParameter(string name, AnimatorControllerParameterType type)
        {
            declared.Add(new AnimatorControllerParameter { name = name, type = type });
            values[name] = type == AnimatorControllerParameterType.Float ? 0f : type == AnimatorControllerParameterType.Int ? (object)0 : false;
        }
        public void AddState(string name) { states.Add(name); if (states.Count == 1) currentState = StringToHash(name); }

        public static int StringToHash(string name) { unchecked { int h = 17; foreach (char c in name) h = h * 31 + c; return h; } }

        T Get<T>(string name) => values.TryGetValue(name, out object v) && v is T t ? t : default;
        /// <summary>
        /// Setting an undeclared parameter is dropped silently here, where Unity logs a warning
        /// that the parameter does not exist.
        /// </summary>
        void Set(string name, object value) { if (values.ContainsKey(name)) values[name] = value; }
        public bool GetBool(string name) => Get<bool>(name);
        public float GetFloat(string name) => Get<float>(name);
        public int GetInteger(string name) => Get<int>(name);
        public void SetBool(string name, bool value) => Set(name, value);
        public void SetFloat(string name, float value) => Set(name, value);
        public void SetTrigger(string name) => Set(name, true);
        public void ResetTrigger(string name) => Set(name, false);

        public bool HasState(int layer, int stateHash) => layer == 0 && states.Any(s => StringToHash(s) == stateHash || StringToHash("Base Layer." + s) == stateHash);
        public void CrossFade(int stateHash, float normalizedTransitionDuration, int layer, float normalizedTimeOffset) { if (HasState(layer, stateHash)) currentState = stateHash; }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => new AnimatorStateInfo { shortNameHash = currentState, fullPathHash = currentState };
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => new AnimatorStateInfo();
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layer) => new AnimatorClipInfo[0];
        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layer) => new AnimatorClipInfo[0];
        public bool IsInTransition(int layer) => false;
        public float GetLayerWeight(int layer) => layerWeight;
        public void SetLayerWeight(int layer, float weight) => layerWeight = weight;
    }

    public class AudioSource : Behaviour
    {
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public class ParticleSystem : Component
    {
        /// <summary>
        /// Empty body: nothing is stopped or cleared here, where Unity stops emitting and clears
        /// live particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }
    }

    public class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Terrain : Behaviour { }
    public class LineRenderer : Renderer { }
}
