/*
 * Projects host-sent boxes and live bone colliders onto the screen as wireframes. OnEvent and
 * OnZones parse event payloads into two flat float lists and stamp the time each arrived. Draw
 * acts only on Repaint and shows each list while its stamp is still fresh. Every box, whether
 * parsed or read from a BoxCollider, becomes a centre plus three half-extent axes for Box, which
 * projects eight corners and draws twelve edges through Line with one shared white pixel. Reset
 * empties both lists and makes both stamps stale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Draws what the host counts. Event 198 carries the part boxes, event 199 the
    // kill-zone boxes. Drawn as flat lines with a one-pixel texture under GUI.matrix.
    public static class HitboxView
    {
        private const int EventCode = 198;
        private const int ZoneEventCode = 199;
        // Hold the last frame a while so the view never flickers between updates.
        private const float Life = 0.6f;
        private const float ZoneLife = 2.0f;

        private const int ZoneHead = 32;
        private const int ZoneBody = 16;
        private const int ZoneLimbs = 1;

        /// <summary>
        /// Index 0 maps to ZoneHead, index 1 to ZoneBody and every later name to ZoneLimbs. A bone
        /// whose name is not listed is never drawn by DrawLiveColliders.
        /// </summary>
        private static readonly string[] BoneNames = new string[]
        {
            "Bip01 Head", "Bip01", "Bip01 Spine2",
            "Bip01 L Thigh", "Bip01 R Thigh", "Bip01 L Calf", "Bip01 R Calf",
            "Bip01 L UpperArm", "Bip01 R UpperArm", "Bip01 L Forearm", "Bip01 R Forearm",
        };
        private static readonly List<float> Boxes = new List<float>();
        private static readonly List<float> Zones = new List<float>();
        private static Texture2D _pixel;
        /// <summary>
        /// realtimeSinceStartup is never negative, so -10 puts a fresh start, and Reset, outside
        /// both lifetimes.
        /// </summary>
        private static float _received = -10f;
        /// <summary>
        /// -1 means the host sent no mode, and Draw then falls back to Config.HitboxServer.
        /// </summary>
        private static int _mode = -1;
        private static float _zonesReceived = -10f;

        public static void OnEvent(int code, Hashtable data)
        {
            if (code == ZoneEventCode) { OnZones(data); return; }
            if (code != EventCode) return;
            // [byte 1] = floats, per chain: one leading value, the chain length L,
            // then 13 floats per box. [byte 2] = the host's mode, -1 when absent.
            try
            {
                // Clearing first means a payload without a usable list leaves no boxes, and the
                // old ones are not redrawn.
                Boxes.Clear();
                // Both byte and int keys are accepted. A null table yields null and returns just
                // below, before data is read again.
                object o = data == null ? null
                    : (data.ContainsKey((byte)1) ? data[(byte)1] : (data.ContainsKey(1) ? data[1] : null));
                ICollection flat = o as ICollection;
                if (flat == null) return;
                object m = data.ContainsKey((byte)2) ? data[(byte)2] : (data.ContainsKey(2) ? data[2] : null);
                // A value that Convert.ToInt32 cannot convert throws into the catch, which empties
                // Boxes.
                _mode = m == null ? -1 : Convert.ToInt32(m);
                var all = new List<float>(flat.Count);
                foreach (object v in flat) all.Add(Convert.ToSingle(v));
                // Example: for [a, 2, 26 floats, b, 1, 13 floats], the first pass reads L=2 at
                // index 1, copies indices 2..27 and moves i to 28. The second pass reads L=1 at
                // 29, copies 30..42 and ends at 43. The leading value of each chain is skipped.
                int i = 0;
                while (i + 1 < all.Count)
                {
                    int chainLength = (int)all[i + 1];
                    i += 2;
                    // A negative length, or a chain running past the end, stops parsing but keeps
                    // the chains already copied, and those are still stamped fresh.
                    if (chainLength < 0 || i + chainLength * 13 > all.Count) break;
                    for (int k = 0; k < chainLength * 13; k++) Boxes.Add(all[i + k]);
                    i += chainLength * 13;
                }
                _received = Time.realtimeSinceStartup;
            }
            catch (Exception e) { Boxes.Clear(); Debug.LogWarning("[CCNetcode] hitbox view: " + e.Message); }
        }

        private static void OnZones(Hashtable data)
        {
            try
            {
                // Unlike part boxes, zone data has no chain headers: the whole list is read as
                // back-to-back 13-float boxes.
                Zones.Clear();
                object o = data == null ? null
                    : (data.ContainsKey((byte)1) ? data[(byte)1] : (data.ContainsKey(1) ? data[1] : null));
                ICollection flat = o as ICollection;
                if (flat == null) return;
                foreach (object v in flat) Zones.Add(Convert.ToSingle(v));
                _zonesReceived = Time.realtimeSinceStartup;
            }
            catch (Exception e) { Zones.Clear(); Debug.LogWarning("[CCNetcode] kill-zone view: " + e.Message); }
        }

        public static void Reset()
        {
            Boxes.Clear();
            Zones.Clear();
            _mode = -1;
            _received = -10f;
            _zonesReceived = -10f;
        }

        // One white pixel for every flat line drawn.
        internal static void EnsurePixel()
        {
            if (_pixel != null) return;
            _pixel = new Texture2D(1, 1);
            _pixel.SetPixel(0, 0, Color.white);
            _pixel.Apply();
            _pixel.hideFlags = HideFlags.HideAndDontSave;
        }

        public static void Draw()
        {
            // OnGUI-time code runs for several event types per frame, and drawing only on Repaint
            // issues each line once per frame.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            float now = Time.realtimeSinceStartup;
            // Boxes show for 0.6 s after receipt and zones for 2 s. For example, boxes received at
            // 10.0 still draw at 10.5 and stop at 10.7.
            bool haveBoxes = Boxes.Count > 0 && now - _received <= Life;
            bool haveZones = Zones.Count > 0 && now - _zonesReceived <= ZoneLife;
            if (!haveBoxes && !haveZones) return;
            Camera camera = HitboxView.WorldCamera();
            if (camera == null) return;
            EnsurePixel();
            // The drawing helpers change GUI.color and GUI.matrix, so both are saved here and put
            // back after the try, even when drawing throws.
            Color savedColor = GUI.color;
            Matrix4x4 savedMatrix = GUI.matrix;
            try
            {
                // Kill zones first, in pink.
                if (haveZones) DrawFlat(camera, Zones, savedMatrix, new Color(1f, 0.35f, 0.9f, 0.85f));
                if (haveBoxes)
                {
                    // Mode 0 draws only the live colliders, mode 1 only the host's boxes, and any
                    // other mode draws both. With no host mode, a nonzero Config.HitboxServer
                    // picks 2 and zero picks 0.
                    int mode = _mode >= 0 ? _mode : (Config.HitboxServer != 0 ? 2 : 0);
                    if (mode != 1) DrawLiveColliders(camera, savedMatrix);
                    if (mode != 0)
                        DrawFlat(camera, Boxes, savedMatrix,
                            (mode == 1
                                ? new Color(0.45f, 0.7f, 1.0f, 0.95f)
                                : new Color(0.45f, 0.7f, 1.0f, 0.50f)));
                }
            }
            catch (Exception) { }
            GUI.matrix = savedMatrix;
            GUI.color = savedColor;
        }

        // World OBBs shipped by the host: 13 floats each, centre at 1..3, then the
        // half-extent axes x, y, z.
        private static void DrawFlat(Camera camera, List<float> flat, Matrix4x4 matrix, Color colour)
        {
            // The bound needs all 13 floats of a box, so a trailing partial box is skipped. Index
            // 0 of each box is not drawn.
            for (int i = 0; i + 12 < flat.Count; i += 13)
            {
                GUI.color = colour;
                Vector3 c = new Vector3(flat[i + 1], flat[i + 2], flat[i + 3]);
                Vector3 x = new Vector3(flat[i + 4], flat[i + 5], flat[i + 6]);
                Vector3 y = new Vector3(flat[i + 7], flat[i + 8], flat[i + 9]);
                Vector3 z = new Vector3(flat[i + 10], flat[i + 11], flat[i + 12]);
                Box(camera, c, x, y, z, matrix);
            }
        }

        // Every CombatPlayer bone collider on screen: red head, amber body, green limbs.
        private static void DrawLiveColliders(Camera camera, Matrix4x4 matrix)
        {
            Type type = Game.Find("CombatPlayer");
            if (type == null) return;
            UnityEngine.Object[] all = UnityEngine.Object.FindObjectsOfType(type);
            if (all == null) return;
            for (int i = 0; i < all.Length; i++)
            {
                Component comp = all[i] as Component;
                if (comp == null) continue;
                Transform[] joints = comp.GetComponentsInChildren<Transform>(false);
                for (int j = 0; j < joints.Length; j++)
                {
                    int zone = ZoneOf(joints[j].name);
                    if (zone < 0) continue;
                    BoxCollider box = joints[j].GetComponent<BoxCollider>();
                    if (box == null || !box.enabled) continue;
                    Transform t = box.transform;
                    GUI.color = zone == ZoneHead ? new Color(1f, 0.25f, 0.2f, 0.95f)
                        : zone == ZoneBody ? new Color(1f, 0.85f, 0.2f, 0.95f)
                        : new Color(0.3f, 1f, 0.45f, 0.90f);
                    // BoxCollider.size is the full local width, so half of each axis, turned into
                    // world space by TransformVector with the bone's rotation and scale, gives the
                    // half-extent axes Box expects.
                    Box(camera, t.TransformPoint(box.center),
                        t.TransformVector(new Vector3(box.size.x * 0.5f, 0f, 0f)),
                        t.TransformVector(new Vector3(0f, box.size.y * 0.5f, 0f)),
                        t.TransformVector(new Vector3(0f, 0f, box.size.z * 0.5f)), matrix);
                }
            }
        }

        private static int ZoneOf(string bone)
        {
            for (int i = 0; i < BoneNames.Length; i++)
            {
                if (BoneNames[i] == bone)
                    return i == 0 ? ZoneHead : (i == 1 ? ZoneBody : ZoneLimbs);
            }
            return -1;
        }

        private static void Box(Camera camera, Vector3 c, Vector3 x, Vector3 y, Vector3 z, Matrix4x4 matrix)
        {
            Vector3[] screen = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign of x, y and z. For example, corner 5 (binary
                // 101) is c + x - y + z.
                Vector3 corner = c
                    + ((i & 1) == 0 ? -x : x)
                    + ((i & 2) == 0 ? -y : y)
                    + ((i & 4) == 0 ? -z : z);
                Vector3 s = camera.WorldToScreenPoint(corner);
                if (s.z <= 0.1f) return;   // behind us: drawn lines would lie
                // Screen points count y up from the bottom, while GUI coordinates count it down
                // from the top, hence the flip.
                screen[i] = new Vector3(s.x, Screen.height - s.y, 0f);
            }
            // Each edge joins two corners that differ in one bit and is drawn only from the corner
            // where that bit is clear, so each of the 12 edges is drawn once. For example, corner
            // 2 links to 3 and 6 but not to 0.
            for (int i = 0; i < 8; i++)
            {
                if ((i & 1) == 0) Line(screen[i], screen[i | 1]);
                if ((i & 2) == 0) Line(screen[i], screen[i | 2]);
                if ((i & 4) == 0) Line(screen[i], screen[i | 4]);
            }
            GUI.matrix = matrix;
        }

        // The camera that renders the world: among enabled cameras that draw layer 0
        // to the screen, the one with the lowest depth; else Camera.main.
        internal static Camera WorldCamera()
        {
            Camera best = null;
            foreach (Camera cam in Camera.allCameras)
            {
                if (cam == null || !cam.enabled) continue;
                if ((cam.cullingMask & 1) == 0) continue;
                if (cam.targetTexture != null) continue;
                if (best == null || cam.depth < best.depth) best = cam;
            }
            return best != null ? best : Camera.main;
        }

        internal static void Line(Vector3 a, Vector3 b)
        {
            float dx = b.x - a.x, dy = b.y - a.y;
            float length = Mathf.Sqrt(dx * dx + dy * dy);
            if (length < 0.5f || length > 4000f) return;
            Matrix4x4 saved = GUI.matrix;
            // The 1.5-pixel strip is laid horizontally from a and rotated about a by the edge
            // angle so that it ends at b. RotateAroundPivot builds on the caller's matrix, which
            // is restored afterwards.
            GUIUtility.RotateAroundPivot(Mathf.Atan2(dy, dx) * Mathf.Rad2Deg, new Vector2(a.x, a.y));
            GUI.DrawTexture(new Rect(a.x, a.y - 0.75f, length, 1.5f), _pixel);
            GUI.matrix = saved;
        }
    }
}
