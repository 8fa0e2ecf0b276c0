// Stand-in for the Unity engine (UnityEngine.Camera, CameraType, CameraClearFlags): a camera that keeps its settings and renders nothing; Render only clears its target to the background colour.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraType
    {
        Game = 1,
        SceneView = 2,
        Preview = 4,
        VR = 8,
        Reflection = 16,
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> s_Cameras = new List<Camera>();

        public static Camera main
        {
            get
            {
                foreach (var camera in s_Cameras)
                {
                    if (camera.isActiveAndEnabled && camera.gameObject.tag == "MainCamera")
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        // The enabled cameras on active objects, in creation order.
        public static Camera[] allCameras => s_Cameras.FindAll(c => c.isActiveAndEnabled).ToArray();

        public CameraType cameraType { get; set; } = CameraType.Game;

        public float depth { get; set; }

        public bool orthographic { get; set; }

        public float orthographicSize { get; set; } = 5F;

        public float nearClipPlane { get; set; } = 0.3F;

        public float farClipPlane { get; set; } = 1000F;

        /// <summary>
        /// This stays at 16:9 until it is set; Unity's default follows the width over height of the
        /// target or the screen.
        /// </summary>
        public float aspect { get; set; } = 16F / 9F;

        public int cullingMask { get; set; } = -1;

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public Color backgroundColor { get; set; } = new Color(0.19F, 0.3F, 0.47F, 0F);

        public RenderTexture targetTexture { get; set; }

        /// <summary>
        /// No viewport rect is applied, so this is the full size of the target or the screen; Unity
        /// scales it by the camera's rect.
        /// </summary>
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;

        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public void Render()
        {
            ThrowIfDestroyed();
            if (targetTexture != null && clearFlags == CameraClearFlags.SolidColor)
            {
                targetTexture.clearColor = backgroundColor;
            }
        }

        internal override void OnAdded()
        {
            s_Cameras.Add(this);
        }

        internal override void OnDestroyObject()
        {
            s_Cameras.Remove(this);
            base.OnDestroyObject();
        }
    }
}
