// Stand-in for Unity's render-pipeline namespaces: UnityEngine.Rendering (mesh index format) and
// UnityEngine.Rendering.HighDefinition (HDRP's extra camera and light data: plain settings; a camera
// with HDAdditionalCameraData clears as its clearColorMode and backgroundColorHDR say).
namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class HDAdditionalCameraData : MonoBehaviour
    {
        public enum ClearColorMode
        {
            Sky = 0,
            Color = 1,
        }

        public enum AntialiasingMode
        {
            None = 0,
        }

        public ClearColorMode clearColorMode = ClearColorMode.Sky;
        /// <summary>The colour the camera clears to under ClearColorMode.Color (HDRP's, not the Camera's).</summary>
        public Color backgroundColorHDR = new Color(0.025f, 0.07f, 0.19f, 0f);
        public LayerMask volumeLayerMask = -1;
        public AntialiasingMode antialiasing = AntialiasingMode.None;

        public HDAdditionalCameraData() { }
        public HDAdditionalCameraData(IntPtr pointer) : base(pointer) { }
    }

    public class HDAdditionalLightData : MonoBehaviour
    {
        private float _intensity;

        public HDAdditionalLightData() { }
        public HDAdditionalLightData(IntPtr pointer) : base(pointer) { }

        public float intensity { get => _intensity; set => _intensity = value; }
    }
}
