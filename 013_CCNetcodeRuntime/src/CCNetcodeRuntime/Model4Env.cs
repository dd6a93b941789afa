/*
 * Sets an environment variable once per process, then forces the class constructor of a type from
 * another assembly to run, and logs that type's static Enabled field.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Sets the tester netcode's launch variable once per process, runs the
    // tester type's constructor and logs whether its Enabled flag came out on.
    public static class Model4Env
    {
        const string Variable = "CC_TEST_BATTLE_PREVIEW";
        static bool _done;

        public static void Ensure()
        {
            // _done is set before the work, so a failure is never retried.
            if (_done) return;
            _done = true;
            try
            {
                Environment.SetEnvironmentVariable(Variable, "1");
                Type t = Game.Foreign("CCStableTest.Runtime", "CCHitregV3");
                if (t == null) { Debug.LogWarning("[CCNetcode] model 4: CCHitregV3 is not in this build"); return; }
                // RunClassConstructor runs the static constructor only if it has not already run;
                // if it ran before the variable was set, Enabled keeps the earlier value, and the
                // OFF message reports that.
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(t.TypeHandle);
                FieldInfo f = t.GetField("Enabled", BindingFlags.Static | BindingFlags.Public);
                object on = f != null ? f.GetValue(null) : null;
                Debug.Log("[CCNetcode] model 4: tester netcode " + (true.Equals(on) ? "on" : "OFF, the flag was read before it was set"));
            }
            catch (Exception ex) { Debug.LogWarning("[CCNetcode] model 4: " + ex.GetType().Name); }
        }
    }
}
