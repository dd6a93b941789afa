using System;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // The hidden object Bootstrap makes once: it runs every per-frame part of
    // the runtime and hosts its coroutines. A part that throws is said once and
    // does not stop the others.
    public sealed class Driver : MonoBehaviour
    {
        public static Driver Instance;

        private static readonly Action[] Frame =
        {
            AccountSync.Tick, Anim.Tick, Announcer.Tick, Audio.Tick, Summary.Tick, Domination.Tick, Inventory.Tick,
            Kick.Tick, LogCaps.Tick, MapTextures.Tick, CursorGuard.Tick, VoiceKey.Tick, VoiceLevel.Tick, OwnSound.Tick,
            Movement.UnstickTick, Interp.Prune, PoseDump.Tick, ProbeLight.Tick, Ragdoll.Tick, Reload.Tick, Resume.Tick,
            Sky.Tick, Slow.Tick, Sound.Tick, Spin.Tick, Stance.Prune, Tab.Tick, Teams.Tick, VoicePlate.Tick, WarmUp.Tick,
            FrameParts.Sample
        };
        private static readonly Action[] Late = { FrameParts.Late, KillFx.Late };
        private static readonly Action[] Gui = { Wheel.Gui, HitboxView.Draw, DistanceMarks.Draw, SpeedHud.Draw };
        private static readonly bool[] Told = new bool[Frame.Length + Late.Length + Gui.Length];

        private void Awake()
        {
            Instance = this;
            FrameParts.OnHost();
        }

        private void Update()
        {
            long begin = FrameParts.Begin();
            Run(Frame, 0);
            FrameParts.Ours(begin);
        }

        private void LateUpdate()
        {
            Run(Late, Frame.Length);
        }

        private void FixedUpdate()
        {
            FrameParts.Physics();
        }

        private void OnGUI()
        {
            Run(Gui, Frame.Length + Late.Length);
        }

        private void OnApplicationFocus(bool focused)
        {
            if (focused) AccountSync.Focus();
        }

        private static void Run(Action[] parts, int first)
        {
            for (int i = 0; i < parts.Length; i++)
            {
                try { parts[i](); }
                catch (ExitGUIException) { throw; }
                catch (Exception ex)
                {
                    if (Told[first + i]) continue;
                    Told[first + i] = true;
                    Debug.LogWarning("[CCNetcode] " + parts[i].Method.DeclaringType.Name + "." + parts[i].Method.Name + " failed: " + ex.Message);
                }
            }
        }
    }
}
