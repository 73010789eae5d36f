// Stand-in for the Universal Render Pipeline package (not Unity's code): the bloom and vignette
// overrides and the camera's pipeline data, held as set; nothing is drawn.
namespace UnityEngine.Rendering.Universal
{
    public sealed class Bloom : VolumeComponent
    {
        internal Bloom()
        {
        }

        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
        public ColorParameter tint = new ColorParameter(Color.white);
        public BoolParameter highQualityFiltering = new BoolParameter(false);
    }

    public sealed class Vignette : VolumeComponent
    {
        internal Vignette()
        {
        }

        public ColorParameter color = new ColorParameter(Color.black);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        internal UniversalAdditionalCameraData()
        {
        }

        public bool renderPostProcessing { get; set; }
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's pipeline data, added on first use.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}
