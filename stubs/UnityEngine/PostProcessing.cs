// Stand-in for the post-processing package's volume and profile (UnityEngine.Rendering.PostProcessing) written
// for this build: nothing is drawn; the volume keeps the profile it is given.
namespace UnityEngine.Rendering.PostProcessing
{
    public class PostProcessProfile : ScriptableObject { }

    public class PostProcessVolume : MonoBehaviour
    {
        public PostProcessProfile profile { get; set; }
    }
}
