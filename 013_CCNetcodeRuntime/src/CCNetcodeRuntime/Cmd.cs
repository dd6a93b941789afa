using System;
using System.Collections.Generic;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // The game console's front door for this runtime's words. Allow is asked
    // before the console runs a line: a word of ours is run here, and its
    // answer (false) keeps the game's own handling away. "server <word> ..."
    // (Srun) runs the same words with the leading "server" dropped.
    public static class Cmd
    {
        private static readonly Dictionary<string, Func<object[], bool>> Words = new Dictionary<string, Func<object[], bool>>
        {
            { "menusync", AccountSync.Command }, { "launchers", Blast.Command }, { "chat", Chat.Command },
            { "inventory", Inventory.Command }, { "voice", VoiceLevel.Command }, { "prof", Prof.Command },
            { "relay", Relay.Command }, { "reload", Reload.Command }, { "scorch", Scorch.Command }, { "smoke", Smoke.Command },
            { "settings", Settings.Command }, { "sounds", SoundPack.Command }, { "netspectate", Spectator.Command },
            { "spin", SpinMode.Command }, { "stance", Stance.Command }, { "voiceplate", VoicePlate.Command },
            { "warmup", WarmUp.Command }, { "zoom", Zoom.Command }, { "rig", Rig.Cycle },
            { "bodies", Say(Ragdoll.Report) }
        };

        public static bool Allow(object[] args)
        {
            Func<object[], bool> run;
            string word = args == null || args.Length < 1 || args[0] == null ? "" : args[0].ToString().Trim().ToLowerInvariant();
            if (!Words.TryGetValue(word, out run)) return true;
            // "rig" alone reports the guard, "rig cycle ..." walks the camera.
            if (word == "rig" && (args.Length < 2 || args[1] == null || args[1].ToString().Trim().ToLowerInvariant() != "cycle"))
                run = Say(Rig.Report);
            try { return run(args); }
            catch (Exception ex)
            {
                Debug.LogWarning("[CCNetcode] console " + args[0] + ": " + ex.Message);
                return false;
            }
        }

        public static void Srun(string[] args)
        {
            if (args == null || args.Length < 2) { Debug.Log("[CCNetcode] server: " + string.Join(", ", new List<string>(Words.Keys).ToArray())); return; }
            object[] rest = new object[args.Length - 1];
            Array.Copy(args, 1, rest, 0, rest.Length);
            if (Allow(rest)) Debug.Log("[CCNetcode] server: no such word " + args[1]);
        }

        private static Func<object[], bool> Say(Func<string> report)
        {
            return delegate { Debug.Log("[CCNetcode] " + report()); return false; };
        }
    }
}
