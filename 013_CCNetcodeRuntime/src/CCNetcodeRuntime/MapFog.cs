/*
 * Answers whether the active scene keeps its fog: only when render fog is on and the scene's name
 * is listed in Keep. Any exception answers false.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CCNetcodeRuntime
{
    public static class MapFog
    {
        private static Scene _scene;
        private static bool _fog;

        public static bool Fog()
        {
            try
            {
                var s = SceneManager.GetActiveScene();
                // Recomputed only when the active scene changes, so the check and its log line run
                // once per scene; every other call returns the cached answer.
                if (s != _scene)
                {
                    _scene = s;
                    _fog = RenderSettings.fog && Array.IndexOf(Keep, s.name) >= 0;
                    if (_fog)
                        Debug.Log("[CCNetcode] map fog: " + s.name
                            + " keeps its fog (mode " + RenderSettings.fogMode
                            + ", density " + RenderSettings.fogDensity + ")");
                }
                return _fog;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static readonly string[] Keep = { "Halloween" };
    }
}
