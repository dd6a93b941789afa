/*
 * Adjusts the projectors under a spawned explosion so that their splat uses one shared falloff
 * texture built from embedded alpha data. It also caps wide perspective angles and, for explosions
 * whose names mark them as launcher ones, moves the first projector onto the multiply projector
 * shader. Fix is called once per explosion and builds the texture on first use through Falloff.
 * Every material it changes is recorded with its previous texture in a static map, so Command can
 * give back the old textures through Restore when the switch goes off. Any exception disables Fix
 * for the rest of the session.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>Makes launcher explosions leave the same scorch as any other weapon.</summary>
    public static class Scorch
    {
        /// <summary>
        /// Console switch read by Fix; Command sets it, and restores the recorded materials first
        /// when it goes off.
        /// </summary>
        public static bool On = true;
        /// <summary>
        /// Set after the first exception in Fix and never cleared, so one failure stops all later
        /// work instead of throwing on every explosion.
        /// </summary>
        private static bool _broken;
        /// <summary>
        /// Limits the missing-property warning to a single log line for the whole session,
        /// whichever explosion hits it first.
        /// </summary>
        private static bool _toldNoProperty;
        private static Texture2D _falloff;
        /// <summary>
        /// Each changed material mapped to the falloff texture it had before its first change.
        /// Later calls never overwrite an entry, so Restore returns the bundle's own texture even
        /// after many explosions.
        /// </summary>
        private static readonly Dictionary<Material, Texture> _replaced = new Dictionary<Material, Texture>();
        private const string FalloffProperty = "_FalloffTex";
        private const string ProjectorShader = "Projector/Multiply";

        /// <summary>Widest projector angle a splat is allowed to keep.</summary>
        private const float FieldOfView = 132f;

        /// <summary>
        /// Base64 text that Falloff decodes into the raw texels of its 256 × 8 Alpha8 texture.
        /// </summary>
        private const string FalloffBase = "AP//////////9vPy8vHx8PDv7+7u7e3s6+vq6ejn5+bl5OTj4uLg39/e3Nzb29nY2NfV1NTT0dDQz83MzMvJyMjHxcTEw8HAwL+9vLu6uLe3trSzsrGvrq6tq6qpqKalpKOhoKCfnZybmpiXlpWTkpGQjo2Mi4mIiIeFhIOCgH9+fXt6eXh2dXRzcXBvbmxramlnZmZlY2JhYF5dXFtZWFhXVVRTUlBPTk1LSkpJR0ZFREJBQUA+PT08Ojk4NzU0NDMxMDAvLSwsKykoKCclJCQjISEgIB4dHRwaGhkYGBcWFhQTExIQEA8ODg0NDAwLCgoICAcGBgUFBAQDAwICAgD///////////j19PTz8/Ly8fHw7+/u7ezr6+rp6Ojn5uXl5OPj4eDg393d3Nza2dnY1tXV1NLR0dDOzc3MysnJyMbFxcTCwcC/vby8u7m4uLe1tLOysK+urauqqqmnpqWkoqGgn52cnJuZmJeWlJOSkY+OjYyKiYiHhYSDgoB/fn17enp5d3Z1dHJxcG9tbGtqaGdmZWNiYWBeXV1cWllYV1VUU1JQT09OTEtKSUdGRkVDQkFAPj09PDo5OTg2NTQzMTAwLy0sLCspKCgnJSUkJCIhISAeHh0dGxoaGRcXFhUVFBMSEhEQDw8ODQwLCwoJCQgIBwcGBQQEAwMCAgIA///////////69/b29fX08/Py8fDv7+7t7Ozr6unp6Ofm5uXk5OLh4eDe3d3c2trZ2dfW1tXT0tLRz87OzcvKysnHxsXEwsHBwL69vby6ubi3tbS0s7Gwr66sq6qpp6ampaOioaCenZybmZiXlpSTkpGPjo2MiomJiIaFhIOBgH9+fHt6eXd2dXRycXBvbWxramhnZmVjYmJhX15dXFpZWFdVVFRTUVBPTkxLSklHRkZFQ0JBQD49PTw6OTk4NjU1NDIxMTAuLS0sKikpKCYlJSQiISEgHh4dHRsaGhkXFxYVFRQTEhIREA8PDg0MCwsKCQkICAcHBgUEBAMDAgICAP//////////+/j39vX19PTz8/Lx8fDv7u3t7Ovq6uno6Obl5eTi4uHh397e3dva2tnX1tbV09LS0c/Ozs3LysrJx8bGxcPCwcC+vb28urm4t7W0tLOxsK+urKurqqinpqWjoqGgnp2cm5mYl5aUk5OSkI+OjYuKiYiGhYSDgYB/fnx7enl3dnV0cnFwb21sa2poZ2dmZGNiYV9eXVxaWVhXVVRUU1FQT05MS0pJR0ZGRUNCQkE/Pj08Ojk5ODY1NTQyMTEwLi0tLCopKSgmJSUkIiEhIB4eHR0bGhoZFxcWFRUUExISERAPDw4NDAsLCgkJCAgHBwYFBAQDAwICAgD///////////v49/f29vX09PPy8fDw7+7t7ezr6urp6Ojm5eXk4uLh4d/e3t3b2trZ19bW1dPS0tHPzs7Ny8rKycfGxsXDwsHAvr29vLq5ubi2tbSzsbCvrqyrq6qop6alo6KhoJ6dnJuZmJiXlZSTkpCPjo2LiomIhoWEg4GAf358e3p5d3Z1dHJxcG9tbGxraWhnZmRjYmFfXl1cWllYV1VUVFNRUE9OTEtLSkhHRkVDQkJBPz49PDo5OTg2NTU0MjExMC4tLSwqKSkoJiUlJCIhISAeHh0dGxoaGRcXFhUVFBMSEhEQDw8ODQwLCwoJCQgIBwcGBQQEAwMCAgIA///////////7+Pf29fX09PPz8vHx8O/u7e3s6+rq6ejo5uXl5OLi4eHf3t7d29ra2dfW1tXT0tLRz87OzcvKysnHxsbFw8LBwL69vby6ubi3tbS0s7Gwr66sq6uqqKempaOioaCenZybmZiXlpSTk5KQj46Ni4qJiIaFhIOBgH9+fHt6eXd2dXRycXBvbWxramhnZ2ZkY2JhX15dXFpZWFdVVFRTUVBPTkxLSklHRkZFQ0JCQT8+PTw6OTk4NjU1NDIxMTAuLS0sKikpKCYlJSQiISEgHh4dHRsaGhkXFxYVFRQTEhIREA8PDg0MCwsKCQkICAcHBgUEBAMDAgICAP//////////+vf29vX19PPz8vHw7+/u7ezs6+rp6ejn5ubl5OTi4eHg3t3d3Nra2dnX1tbV09LS0c/Ozs3LysrJx8bFxMLBwcC+vb28urm4t7W0tLOxsK+urKuqqaempqWjoqGgnp2cm5mYl5aUk5KRj46NjIqJiYiGhYSDgYB/fnx7enl3dnV0cnFwb21sa2poZ2ZlY2JiYV9eXVxaWVhXVVRUU1FQT05MS0pJR0ZGRUNCQUA+PT08Ojk5ODY1NTQyMTEwLi0tLCopKSgmJSUkIiEhIB4eHR0bGhoZFxcWFRUUExISERAPDw4NDAsLCgkJCAgHBwYFBAQDAwICAgD///////////j19PTz8/Ly8fHw7+/u7ezr6+rp6Ojn5uXl5OPj4eDg393d3Nza2dnY1tXV1NLR0dDOzc3MysnJyMbFxcTCwcC/vby8u7m4uLe1tLOysK+urauqqqmnpqWkoqGgn52cnJuZmJeWlJOSkY+OjYyKiYiHhYSDgoB/fn17enp5d3Z1dHJxcG9tbGtqaGdmZWNiYWBeXV1cWllYV1VUU1JQT09OTEtKSUdGRkVDQkFAPj09PDo5OTg2NTQzMTAwLy0sLCspKCgnJSUkJCIhISAeHh0dGxoaGRcXFhUVFBMSEhEQDw8ODQwLCwoJCQgIBwcGBQQEAwMCAgI=";

        public static void Fix(GameObject explosion)
        {
            if (!On || _broken || explosion == null) return;
            try
            {
                // The true argument includes inactive children, so projectors disabled at spawn
                // are adjusted too.
                Projector[] projectors = explosion.GetComponentsInChildren<Projector>(true);
                if (projectors.Length == 0) return;
                // Built before the loop, so a decode or upload failure lands in the catch and
                // turns the fix off before any material is touched.
                Texture2D falloff = Falloff();
                bool launcher = explosion.name.StartsWith("Explo(", StringComparison.Ordinal)
                    || explosion.name.StartsWith("ExploSnowPrefab", StringComparison.Ordinal);
                for (int i = 0; i < projectors.Length; i++)
                {
                    Projector projection = projectors[i];
                    // Orthographic projectors ignore fieldOfView, so only perspective ones are
                    // capped; for example 150 becomes 132 while 90 stays as it is.
                    if (!projection.orthographic && projection.fieldOfView > FieldOfView)
                        projection.fieldOfView = FieldOfView;
                    Material material = projection.material;
                    if (material == null) continue;
                    // Only the first projector of a launcher explosion gets the shader swap. When
                    // Shader.Find returns null, the current shader is kept.
                    if (launcher && i == 0)
                    {
                        Shader multiply = Shader.Find(ProjectorShader);
                        if (multiply != null && material.shader != multiply)
                            material.shader = multiply;
                    }
                    // A material without the property is skipped with a one-time warning rather
                    // than treated as a failure, so the other projectors are still processed.
                    if (!material.HasProperty(FalloffProperty))
                    {
                        if (!_toldNoProperty)
                        {
                            _toldNoProperty = true;
                            Debug.LogWarning("[CCNetcode] scorch: a projector of " + explosion.name
                                + " has no _FalloffTex (shader " + (material.shader != null ? material.shader.name : "none") + "), left as it is");
                        }
                        continue;
                    }
                    Texture current = material.GetTexture(FalloffProperty);
                    // Already carrying the shared texture, so there is nothing to record or set.
                    if (current == falloff) continue;
                    if (!_replaced.ContainsKey(material)) _replaced[material] = current;
                    material.SetTexture(FalloffProperty, falloff);
                }
            }
            catch (Exception ex)
            {
                _broken = true;
                Debug.LogWarning("[CCNetcode] scorch fix off, explosions keep their bundle's falloff: " + ex.Message);
            }
        }

        /// <summary>
        /// Creates the texture once and returns the cached one afterwards. Alpha8 uses one byte per
        /// texel, so the decoded data has to supply 256 × 8 = 2048 bytes for LoadRawTextureData.
        /// </summary>
        private static Texture2D Falloff()
        {
            if (_falloff != null) return _falloff;
            Texture2D texture = new Texture2D(256, 8, TextureFormat.Alpha8, false);
            texture.name = "cc.falloff";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.anisoLevel = 1;
            // Keeps the texture from being freed by Resources.UnloadUnusedAssets, since only this
            // static field references it.
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            byte[] bytes = Convert.FromBase64String(FalloffBase);
            texture.LoadRawTextureData(bytes);
            // Uploads without mipmaps and drops the CPU-side copy, so the pixels can no longer be
            // read or edited after this.
            texture.Apply(false, true);
            _falloff = texture;
            return texture;
        }

        /// <summary>
        /// Console handler: args[1] equal to on or off, trimmed and in any case, sets the switch;
        /// any other value only reports. It always logs the state and returns false.
        /// </summary>
        public static bool Command(object[] args)
        {
            if (args.Length > 1 && args[1] != null)
            {
                string value = args[1].ToString().Trim().ToLowerInvariant();
                // Restore runs before the switch flips, while the map still holds the originals;
                // after it, the reported count is 0.
                if (value == "off") Restore();
                if (value == "on" || value == "off") On = value == "on";
            }
            int carried = 0;
            // Unity's null comparison also skips materials destroyed since they were recorded.
            foreach (Material material in _replaced.Keys) if (material != null) carried++;
            Debug.Log("[CCNetcode] scorch " + (On ? "on" : "off") + (_broken ? " (broken)" : "")
                + ": launcher explosions get the healthy falloff texture and a " + FieldOfView
                + " degree splat, " + carried + " material(s) carry the texture");
            return false;
        }

        /// <summary>
        /// Puts each recorded texture back on materials that still exist and empties the map, so a
        /// later Fix records fresh originals.
        /// </summary>
        private static void Restore()
        {
            foreach (KeyValuePair<Material, Texture> row in _replaced)
                if (row.Key != null) row.Key.SetTexture(FalloffProperty, row.Value);
            _replaced.Clear();
        }
    }
}
