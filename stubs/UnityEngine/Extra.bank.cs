// Stands in for the Unity engine: the pieces 006 (bank overlay, ban notice, UI safety) uses that the engine stand-in
// does not have yet: a modal window with content and style, raw texture data from memory, and the immediate-mode
// drawing calls of a camera's post-render pass (nothing is rendered here).
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public partial class GUI
    {
        public static Rect ModalWindow(int id, Rect r, WindowFunction f, GUIContent c, GUIStyle s) { return Win(id, r, f, T(c)); }
    }

    public partial class Texture2D
    {
        public void LoadRawTextureData(IntPtr data, int size) { byte[] d = new byte[size]; Marshal.Copy(data, d, 0, size); LoadRawTextureData(d); }
    }

    public static partial class GL
    {
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
    }

    public static partial class Graphics
    {
        public static void DrawTexture(Rect screenRect, Texture texture) { }
    }
}
