/*
 * Hides a battle HUD by setting two cameras' culling masks to zero and puts the saved masks back
 * when unhidden, disabled or destroyed. Runtime.SetHidden adds a Presentation to the owner on the
 * first hide and records it as the current one, which IsHidden reads. LateUpdate reapplies the
 * hide every frame while hidden. BeginGUI and EndGUI wrap immediate-mode GUI drawing in a
 * zero-size group while hidden.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CCHudVisual {
    public static class Runtime {
        private static Presentation current;

        public static bool IsHidden() {
            return current != null && current.enabled && current.Hidden;
        }

        public static void SetHidden(Component owner, Component battleGui, bool hidden) {
            if (owner == null) return;
            Presentation presentation = owner.GetComponent<Presentation>();
            if (presentation == null) {
                // Unhiding before any Presentation exists does nothing, so the component is added
                // only on the first hide.
                if (!hidden) return;
                presentation = owner.gameObject.AddComponent<Presentation>();
            }
            current = presentation;
            presentation.SetHidden(battleGui, hidden);
        }

        public static bool BeginGUI(bool hidden) {
            // A zero-size group clips everything drawn until the matching EndGUI. Callers pass
            // BeginGUI's return value to EndGUI so the calls stay paired.
            if (hidden) GUI.BeginGroup(new Rect(0f, 0f, 0f, 0f));
            return hidden;
        }

        public static void EndGUI(bool clipped) {
            if (clipped) GUI.EndGroup();
        }
    }

    public sealed class Presentation : MonoBehaviour {
        /// <summary>
        /// Holds each camera's culling mask from before it was hidden. A mask is saved only the
        /// first time, so later Apply calls never overwrite it with 0.
        /// </summary>
        private readonly Dictionary<Camera, int> masks = new Dictionary<Camera, int>();
        private Component battleGui;
        private Camera battleCamera;
        private Camera guiCamera;
        public bool Hidden { get; private set; }

        public void SetHidden(Component battle, bool hidden) {
            // When the battle GUI changes, the old one's cameras are restored and the battle
            // camera is searched for again.
            if (battleGui != battle) { Restore(); battleCamera = null; }
            battleGui = battle;
            Hidden = hidden;
            if (hidden) Apply(); else Restore();
        }

        private void LateUpdate() {
            if (Hidden) Apply();
        }

        private void Apply() {
            if (battleCamera == null && battleGui != null) {
                Camera[] cameras = battleGui.GetComponentsInChildren<Camera>(true);
                for (int i = 0; i < cameras.Length; i++) {
                    if (cameras[i].gameObject.name == "BattleGUICamera") {
                        battleCamera = cameras[i];
                        break;
                    }
                }
            }
            if (guiCamera == null) {
                GameObject found = GameObject.Find("GUICamera");
                if (found != null) guiCamera = found.GetComponent<Camera>();
            }
            HideCamera(battleCamera);
            HideCamera(guiCamera);
        }

        private void HideCamera(Camera camera) {
            // Camera.main is never hidden.
            if (camera == null || camera == Camera.main) return;
            if (!masks.ContainsKey(camera)) masks.Add(camera, camera.cullingMask);
            camera.cullingMask = 0;
        }

        private void Restore() {
            foreach (KeyValuePair<Camera, int> pair in masks) {
                // Only masks that are still 0 are restored, so a mask changed elsewhere while
                // hidden is left as it is.
                if (pair.Key != null && pair.Key.cullingMask == 0) pair.Key.cullingMask = pair.Value;
            }
            masks.Clear();
        }

        private void OnDisable() { Hidden = false; Restore(); }
        private void OnDestroy() { Hidden = false; Restore(); }
    }
}
