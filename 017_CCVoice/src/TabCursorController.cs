/*
 * While Tab is held, a right-click frees the mouse cursor, and releasing Tab, or disabling or
 * destroying the component, puts back the cursor state saved at activation. The static Active flag
 * lets other code see whether this mode is on. LateUpdate reapplies the unlocked cursor every
 * frame, and activation clears any weapon zoom it finds by reflection. Behaviours recorded in
 * disabledInput are enabled again on deactivation.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CCVoice
{
    public sealed class TabCursorController : MonoBehaviour
    {
        private const int KeyTab = 9;
        private static bool active;
        /// <summary>
        /// Behaviours switched off by DisableInput, kept so Deactivate can turn each one back on.
        /// </summary>
        private readonly List<Behaviour> disabledInput = new List<Behaviour>();
        private bool previousCursorVisible;
        private bool previousLockCursor;

        public static bool Active
        {
            get { return active; }
        }

        private void Update()
        {
            var tabHeld = Input.GetKey((KeyCode)KeyTab);
            // Update calls Deactivate on every frame that Tab is up, and the guard inside
            // Deactivate keeps this from touching the cursor when the mode is already off.
            if (!tabHeld)
            {
                Deactivate();
                return;
            }

            // Activation needs a right-button press while Tab is already held, and it happens at
            // most once per hold.
            if (!active && Input.GetMouseButtonDown(1))
                Activate();
        }

        private void LateUpdate()
        {
            if (!active)
                return;

            // LateUpdate runs after all Update calls, so this wins over scripts that lock or hide
            // the cursor during Update.
            Cursor.visible = true;
            Screen.lockCursor = false;
        }

        private void OnDisable()
        {
            Deactivate();
        }

        private void OnDestroy()
        {
            Deactivate();
        }

        private void Activate()
        {
            // The state is saved before anything changes, so that Deactivate can restore exactly
            // what the game had.
            previousCursorVisible = Cursor.visible;
            previousLockCursor = Screen.lockCursor;
            active = true;
            CancelWeaponZoom("ShotController");
            CancelWeaponZoom("LocalShotController");
            Cursor.visible = true;
            Screen.lockCursor = false;
        }

        private void Deactivate()
        {
            // Without this guard, every frame with Tab released would overwrite the game's cursor
            // state with the saved values.
            if (!active)
                return;

            active = false;
            for (var i = 0; i < disabledInput.Count; i++)
            {
                var behaviour = disabledInput[i];
                if (behaviour != null)
                    behaviour.enabled = true;
            }
            disabledInput.Clear();
            Cursor.visible = previousCursorVisible;
            Screen.lockCursor = previousLockCursor;
        }

        /// <summary>
        /// Only behaviours that are currently enabled are switched off and recorded, so ones that
        /// were already disabled stay disabled after Deactivate.
        /// </summary>
        private void DisableInput(string typeName)
        {
            var type = VoiceClient.FindType(typeName);
            if (type == null)
                return;

            var objects = FindObjectsOfType(type);
            for (var i = 0; i < objects.Length; i++)
            {
                var behaviour = objects[i] as Behaviour;
                if (behaviour == null || !behaviour.enabled)
                    continue;
                behaviour.enabled = false;
                disabledInput.Add(behaviour);
            }
        }

        private void CancelWeaponZoom(string typeName)
        {
            var type = VoiceClient.FindType(typeName);
            if (type == null)
                return;

            // Looks for a Zoom property setter, including non-public ones, and falls back to a
            // set_Zoom method if the property has no setter.
            var property = type.GetProperty(
                "Zoom",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
            );
            var setter = property == null ? null : property.GetSetMethod(true);
            if (setter == null)
                setter = type.GetMethod(
                    "set_Zoom",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                );
            if (setter == null)
                return;

            var objects = FindObjectsOfType(type);
            for (var i = 0; i < objects.Length; i++)
            {
                // Each object gets false. An exception from one object is swallowed, so the rest
                // are still processed.
                try { setter.Invoke(objects[i], new object[] { false }); }
                catch { }
            }
        }
    }
}
