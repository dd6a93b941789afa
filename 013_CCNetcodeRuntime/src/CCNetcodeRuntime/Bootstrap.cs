/*
 * Starts the runtime on the first battle scene and refreshes it on each later one. The first call
 * loads configuration, installs logging, binds to the game, runs the per-battle resets and creates
 * a hidden persistent object carrying the Driver component; later calls run only the per-battle
 * resets. A failed first call clears _started, so the next call repeats the whole setup.
 */
using System;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Entry point. Init() runs every battle and restarts anything that died.
    // The driver GameObject is hide-flagged HideAndDontSave: hidden from the
    // Hierarchy and never written into the scene.
    public static class Bootstrap
    {
        /// <summary>
        /// Reported in the startup log line.
        /// </summary>
        public const int Revision = 35;

        /// <summary>
        /// True once setup has begun; it switches Init between the full setup and the per-battle
        /// resets.
        /// </summary>
        private static bool _started;

        public static void Init()
        {
            // Config, client log, sound pack, Game.Bind and the chat hooks are skipped here
            // because they ran during setup; the remaining resets run in nearly the same order as
            // below.
            if (_started)
            {
                Audio.OnBattleSceneStart();
                Announcer.Reset();
                MapTextures.OnBattleSceneStart();
                Sky.OnBattleSceneStart();
                TeamNotice.Reset();
                Objectives.OnBattleSceneStart();
                Summary.OnBattleScene();
                Clock.OnBattleScene();
                Perm.Reset();
                Sphere.Reset();
                Rocket.Reset();
                Pellets.Reset();
                Blast.Reset();
                Kick.Reset();
                Outdated.OnBattleScene();
                KickUi.Reset();
                Movement.ResetProbe();
                HitboxView.Reset();
                DistanceMarks.Reset();
                SpeedHud.Reset();
                Boxes.Reset();
                Ragdoll.Reset();
                Weapon.Reset();
                Ammo.Reset();
                Rig.Reset();
                Blood.Reset();
                Melee.Reset();
                Death.Reset();
                Grenade.Reset();
                Teams.Reset();
                Spin.Reset();
                Domination.Reset();
                ProbeLight.Reset();
                WarmUp.Reset();
                KillFont.Preload();
                KillFx.Reset();
                return;
            }
            // Set before the work starts and cleared in the catch, so a throw anywhere below sends
            // the next call back through full setup.
            _started = true;
            try
            {
                Config.Load();
                ClientLog.Install();
                SoundPack.Load();
                Audio.OnBattleSceneStart();
                Announcer.Reset();
                MapTextures.OnBattleSceneStart();
                Sky.OnBattleSceneStart();
                TeamNotice.Reset();
                Objectives.OnBattleSceneStart();
                // Game.Bind runs after the scene hooks above and before the resets below; its
                // result appears as bound in the log line.
                Game.Bind();
                ProbeLight.Reset();
                Chat.EnableOnce();
                Chat.FilterOnce();
                Summary.OnBattleScene();
                Clock.OnBattleScene();
                Perm.Reset();
                Sphere.Reset();
                Rocket.Reset();
                Pellets.Reset();
                Blast.Reset();
                Kick.Reset();
                Outdated.OnBattleScene();
                KickUi.Reset();
                Movement.ResetProbe();
                HitboxView.Reset();
                DistanceMarks.Reset();
                SpeedHud.Reset();
                Boxes.Reset();
                Ragdoll.Reset();
                Weapon.Reset();
                Ammo.Reset();
                Rig.Reset();
                Blood.Reset();
                Melee.Reset();
                Death.Reset();
                Grenade.Reset();
                Teams.Reset();
                Spin.Reset();
                Domination.Reset();
                WarmUp.Reset();
                KillFont.Preload();
                KillFx.Reset();
                // DontDestroyOnLoad keeps this object across scene loads, so later calls, which
                // return early, do not make another.
                var go = new GameObject("CCNetcode");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.hideFlags = HideFlags.HideAndDontSave; // invisible, never saved
                go.AddComponent<Driver>();
                Debug.Log("[CCNetcode] revision " + Revision + " bound=" + Game.Ready +
                          " fps=" + Config.TargetFps +
                          " buffer=" + Config.BufferMinMs + ".." + Config.BufferMaxMs +
                          " frame_ref=" + Config.FrameRef +
                          " opposite=" + Config.OppositeKeys);
            }
            catch (Exception ex)
            {
                // Only the message is logged; steps completed before the throw are not undone.
                Debug.LogError("[CCNetcode] init failed: " + ex.Message);
                _started = false;
            }
        }
    }
}
