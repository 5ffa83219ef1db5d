// Stand-in for the engine's clock (UnityEngine.Time) and its player loop. Frames is not an engine
// type: it is the host's frame stepper, running the messages of live scene objects in the
// engine's order (FixedUpdate, Start and Update, coroutines, LateUpdate).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float timeScale = 1f;
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Frames
    {
        public const float FrameSeconds = 1f / 60f;

        public static void Step(int count = 1)
        {
            for (int i = 0; i < count; i++) StepOne();
        }

        // Steps whole frames until at least this many unscaled seconds have passed.
        public static void Run(float seconds)
        {
            float end = Time.unscaledTime + seconds;
            while (Time.unscaledTime < end) StepOne();
        }

        private static void StepOne()
        {
            Time.frameCount++;
            Time.unscaledTime += FrameSeconds;
            Time.deltaTime = FrameSeconds * Time.timeScale;
            // A stopped clock runs no physics step.
            if (Time.deltaTime > 0f)
            {
                Time.fixedDeltaTime = Time.deltaTime;
                Send("FixedUpdate");
            }
            foreach (MonoBehaviour behaviour in Live())
            {
                if (behaviour.started || !behaviour.isActiveAndEnabled) continue;
                behaviour.started = true;
                behaviour.SendMessage("Start");
            }
            Send("Update");
            foreach (MonoBehaviour behaviour in Live())
                if (behaviour.isActiveAndEnabled) behaviour.StepCoroutines();
            Send("LateUpdate");
        }

        private static void Send(string message)
        {
            foreach (MonoBehaviour behaviour in Live())
                if (behaviour.isActiveAndEnabled) behaviour.SendMessage(message);
        }

        private static List<MonoBehaviour> Live()
        {
            List<MonoBehaviour> live = new List<MonoBehaviour>();
            foreach (GameObject gameObject in GameObject.scene.ToArray())
                foreach (Component component in gameObject.components)
                    if (component is MonoBehaviour behaviour && behaviour.awake) live.Add(behaviour);
            return live;
        }
    }
}
