using System;
using System.Collections.Generic;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Some battle scenes save a skybox material whose shader this player
    // cannot load, so no sky is drawn there. Each such material gets the
    // stock Skybox/Cubemap shader, and the scene cameras' own skyboxes
    // that held a broken material are pointed at the render settings'
    // skybox once it works.
    public static class Sky
    {
        const string StockShader = "Skybox/Cubemap";

        static readonly List<Skybox> Broken = new List<Skybox>();
        static bool _pending;

        // Fixes the scene's skybox materials now; the cameras' skyboxes
        // follow on the next Tick.
        public static void OnBattleSceneStart()
        {
            Broken.Clear();
            Fix(true);
            _pending = true;
        }

        // Points the scene cameras' broken skyboxes at the render
        // settings' material, once per scene start.
        public static void Tick()
        {
            if (!_pending)
            {
                return;
            }
            _pending = false;
            Fix(false);
        }

        static void Fix(bool sceneStart)
        {
            try
            {
                Shader stock = null;
                var fixedCount = 0;

                var render = RenderSettings.skybox;
                var renderFixed = Rebind(render, ref stock, ref fixedCount);

                if (sceneStart)
                {
                    var skyboxes = UnityEngine.Object.FindObjectsOfType(typeof(Skybox));
                    for (var i = 0; skyboxes != null && i < skyboxes.Length; i++)
                    {
                        var box = skyboxes[i] as Skybox;
                        if (box == null || box.material == null || Loads(box.material.shader))
                        {
                            continue;
                        }
                        Broken.Add(box);
                        Rebind(box.material, ref stock, ref fixedCount);
                    }
                }
                else
                {
                    for (var i = 0; renderFixed && i < Broken.Count; i++)
                    {
                        var box = Broken[i];
                        if (box == null || box.material == render)
                        {
                            continue;
                        }
                        box.material = render;
                        fixedCount++;
                    }
                    Broken.Clear();
                }

                if (fixedCount > 0)
                {
                    UnityEngine.Debug.Log("[CCNetcode] sky: " + fixedCount +
                        (sceneStart ? " material(s) rebound to " + StockShader :
                        " scene camera(s) pointed at the map's sky"));
                }
            }
            catch (Exception error)
            {
                Broken.Clear();
                UnityEngine.Debug.LogWarning("[CCNetcode] sky: " + error.Message);
            }
        }

        static bool Rebind(Material material, ref Shader stock, ref int fixedCount)
        {
            if (material == null)
            {
                return false;
            }
            if (Loads(material.shader))
            {
                return true;
            }
            if (stock == null)
            {
                stock = Shader.Find(StockShader);
            }
            if (stock == null || !stock.isSupported)
            {
                return false;
            }
            material.shader = stock;
            fixedCount++;
            return true;
        }

        // A usable shader exists, is supported on this GPU and carries
        // its name.
        static bool Loads(Shader shader)
        {
            return shader != null && shader.isSupported && shader.name.Length > 0;
        }
    }
}
