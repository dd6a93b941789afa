using UnityEngine;

// Frozen-frame backdrop for legacy popups, drawn from a camera's
// post-render pass instead of an IMGUI overlay.
namespace CCGameSafetyRuntime
{
    public sealed class UiSnapshotOverlay : MonoBehaviour
    {
        private void Awake()
        {
            useGUILayout = false;
            var camera = gameObject.AddComponent<Camera>() as Camera;
            if (camera != null)
            {
                camera.clearFlags = CameraClearFlags.Depth;
                camera.cullingMask = 0;
                camera.depth = 100000f;
                camera.orthographic = true;
                camera.enabled = true;
            }
        }

        private void OnPostRender()
        {
            UiSafety.DrawPopupSnapshotOverlay();
        }
    }
}
