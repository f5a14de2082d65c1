// Stand-in for Unity's TextAsset and ParticleSystem written for this build: the text an asset holds, and
// whether a particle system is playing (no particle is simulated).
namespace UnityEngine
{
    public class TextAsset : Object
    {
        [SerializeField] string m_Text;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Text = text ?? ""; }
        public string text => m_Text;
        public override string ToString() => text;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; } = true;

        public void Play(bool withChildren = true) { foreach (var p in Family(withChildren)) p.isPlaying = true; }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var p in Family(withChildren)) p.isPlaying = false;
        }
        ParticleSystem[] Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    }
}
