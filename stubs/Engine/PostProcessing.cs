// Stand-in for the engine's post-processing stack: the profile's models hold their settings, nothing is rendered (no real engine here).
namespace UnityEngine.PostProcessing
{
    public partial class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
    }

    public partial class PostProcessingProfile : ScriptableObject
    {
        public ColorGradingModel colorGrading = new ColorGradingModel();
        public ChromaticAberrationModel chromaticAberration = new ChromaticAberrationModel();
        public VignetteModel vignette = new VignetteModel();
    }

    public abstract partial class PostProcessingModel
    {
        public bool enabled;
    }

    public partial class ColorGradingModel : PostProcessingModel
    {
        public struct BasicSettings { public float temperature, tint, hueShift, saturation, contrast; }
        public struct Settings { public BasicSettings basic; }
        public Settings settings = new Settings { basic = new BasicSettings { saturation = 1f, contrast = 1f } };
    }

    public partial class ChromaticAberrationModel : PostProcessingModel
    {
        public struct Settings { public float intensity; }
        public Settings settings = new Settings { intensity = 0.1f };
    }

    public partial class VignetteModel : PostProcessingModel
    {
        public enum Mode { Classic, Masked }
        public struct Settings { public Mode mode; public Color color; public float intensity, smoothness, roundness; }
        public Settings settings = new Settings { color = Color.black, intensity = 0.45f, smoothness = 0.2f, roundness = 1f };
    }
}

