// Stand-in for the engine's visual and audio components (Renderer, Light, ParticleSystem,
// AudioSource) as the plugin switches them off.
namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public class Light : Behaviour
    {
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public class ParticleSystem : Component
    {
        private bool emissionEnabled = true;

        public bool isPlaying { get; private set; } = true;

        // Like the engine's module, the struct is a view: setting it changes the system.
        public struct EmissionModule
        {
            private readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled
            {
                get => system.emissionEnabled;
                set => system.emissionEnabled = value;
            }
        }

        public EmissionModule emission => new EmissionModule(this);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem system in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
                system.isPlaying = false;
        }
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
    }
}
