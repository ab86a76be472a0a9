// Stand-in for the engine's player loop and UnityEngine.Time. Frame.Step is what a test or the
// example calls to run one frame: time advances, then Start, FixedUpdate, Update and LateUpdate
// run on every live, active and enabled behaviour, in the order they were added.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float fixedDeltaTime { get; internal set; } = 1f / 60f;
        public static int frameCount { get; internal set; }
    }

    public static class Frame
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        public static void Step(float deltaSeconds = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaSeconds;
            Time.fixedDeltaTime = deltaSeconds;
            Time.timeAsDouble += deltaSeconds;
            Behaviours.RemoveAll(behaviour => !behaviour);
            MonoBehaviour[] live = Behaviours.ToArray();
            foreach (MonoBehaviour behaviour in live)
            {
                if (Runs(behaviour) && !behaviour.Started)
                {
                    behaviour.Started = true;
                    behaviour.Send("Start");
                }
            }

            Send(live, "FixedUpdate");
            Send(live, "Update");
            Send(live, "LateUpdate");
        }

        internal static void Register(MonoBehaviour behaviour) => Behaviours.Add(behaviour);

        private static void Send(MonoBehaviour[] behaviours, string message)
        {
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (Runs(behaviour) && behaviour.Started)
                {
                    behaviour.Send(message);
                }
            }
        }

        private static bool Runs(MonoBehaviour behaviour) =>
            behaviour && behaviour.enabled && behaviour.Awoken && behaviour.gameObject.activeInHierarchy;
    }
}
