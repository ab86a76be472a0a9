// Stand-in for the remaining UnityEngine pieces the plug-in touches: Camera, Animator (named
// layers and the state each one plays), AnimationCurve (linear between keys), Sprite.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> All = new List<Camera>();

        private Camera()
        {
            All.Add(this);
        }

        // The first live, enabled camera.
        public static Camera main
        {
            get
            {
                // No tag is read here. Unity returns the first enabled camera tagged MainCamera.
                All.RemoveAll(camera => !camera);
                return All.FirstOrDefault(camera => camera.enabled);
            }
        }
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
    }

    public sealed class Animator : Behaviour
    {
        private readonly List<string> layers = new List<string>();
        private readonly List<int> playing = new List<int>();
        private readonly List<int> played = new List<int>();

        public float speed { get; set; } = 1f;

        // Stable per name, like the engine's hash.
        public static int StringToHash(string name)
        {
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char c in name)
                {
                    hash = (hash ^ c) * 16777619;
                }

                return hash;
            }
        }

        // Host side: the controller's layers, in order.
        public int AddLayer(string layerName)
        {
            layers.Add(layerName);
            playing.Add(0);
            return layers.Count - 1;
        }

        public int GetLayerIndex(string layerName) => layers.IndexOf(layerName);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { shortNameHash = playing[layerIndex] };

        public void Play(string stateName, int layer) => PlayInFixedTime(StringToHash(stateName), layer, 0f);

        public void PlayInFixedTime(int stateNameHash, int layer, float fixedTime)
        {
            // fixedTime is ignored, and the new state shows in GetCurrentAnimatorStateInfo at
            // once. Unity applies Play at the animator's next update.
            playing[layer] = stateNameHash;
            played.Add(stateNameHash);
        }

        // Host side: how many times a state has been started, on any layer.
        public int PlayCount(string stateName) => played.FindAll(hash => hash == StringToHash(stateName)).Count;

        /// <summary>
        /// This does nothing here. Unity would advance the animation by deltaTime.
        /// </summary>
        public void Update(float deltaTime)
        {
        }
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }

        public float time { get; set; }
        public float value { get; set; }
    }

    public sealed class AnimationCurve
    {
        private readonly Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys.OrderBy(key => key.time).ToArray();
        }

        // Linear between keys, held flat outside them.
        public float Evaluate(float time)
        {
            // Key tangents play no part here. Unity interpolates each segment along them.
            if (keys.Length == 0)
            {
                return 0f;
            }

            if (time <= keys[0].time)
            {
                return keys[0].value;
            }

            for (int i = 1; i < keys.Length; i++)
            {
                if (time <= keys[i].time)
                {
                    float span = keys[i].time - keys[i - 1].time;
                    float t = span > 0f ? (time - keys[i - 1].time) / span : 1f;
                    return keys[i - 1].value + ((keys[i].value - keys[i - 1].value) * t);
                }
            }

            return keys[keys.Length - 1].value;
        }
    }

    public sealed class Sprite : Object
    {
    }
}
