/*
 * At the start of a battle scene, finds the scene's PlayerManager component and repairs two kinds
 * of objective visuals, catching and logging any exception as a warning. Flags fills in a missing
 * red or blue flag material by copying the cloth material of the flag prefab. Letters makes the
 * tablet of control point k show letter A+k, borrowing a correct picture from another tablet in
 * the scene or, for A alone, decoding a built-in one. Picture reads a tablet's letter from its
 * texture name. Letters reports each map at most once per session, and only if it noted something.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    public static class Objectives
    {
        private const int MaxPoints = 5;

        public static void OnBattleSceneStart()
        {
            try
            {
                Type type = Game.Find("PlayerManager");
                Component manager = type == null ? null : UnityEngine.Object.FindObjectOfType(type) as Component;
                if (manager == null) return;
                Flags(manager, type);
                Letters(manager.transform, manager.gameObject.scene.name);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CCNetcode] objectives: " + ex.Message);
            }
        }

        private static void Flags(Component manager, Type type)
        {
            FieldInfo redField = type.GetField("flagRed");
            FieldInfo blueField = type.GetField("flagBlue");
            FieldInfo prefabField = type.GetField("flagPrefab");
            // If any of the three fields is absent, nothing is touched. If both materials are
            // already present, the method returns before reading the prefab.
            if (redField == null || blueField == null || prefabField == null) return;
            bool missingRed = (redField.GetValue(manager) as Material) == null;
            bool missingBlue = (blueField.GetValue(manager) as Material) == null;
            // Unity's == makes a destroyed material count as missing too, as does a value that is
            // not a Material.
            if (!missingRed && !missingBlue) return;

            GameObject prefab = prefabField.GetValue(manager) as GameObject;
            Transform flag = prefab == null ? null : prefab.transform.Find("Flag");
            Renderer renderer = flag == null ? null : flag.GetComponent<Renderer>();
            Material source = renderer == null ? null : renderer.sharedMaterial;
            if (source == null)
            {
                Debug.LogWarning("[CCNetcode] objectives: flag materials missing and the flag prefab has no cloth to rebuild them from");
                return;
            }
            if (missingRed)
            {
                // The red copy is made regardless; the name check only decides whether to warn
                // that the cloth may not be red.
                if (!Named(source.name, "red") && (source.mainTexture == null || !Named(source.mainTexture.name, "red")))
                    Debug.LogWarning("[CCNetcode] objectives: the flag cloth " + source.name + " is not named red, team 1 flies it as it is");
                redField.SetValue(manager, new Material(source));
            }
            Texture platform = null;
            if (missingBlue)
            {
                // Blue starts from the same cloth, is tinted with BlueTint, and takes the
                // FlagPoint2 platform texture only if that texture's name contains "blue".
                Material blue = new Material(source);
                blue.color = BlueTint;
                platform = PlatformTexture(manager.transform, 2);
                if (platform != null && Named(platform.name, "blue"))
                {
                    blue.mainTexture = platform;
                }
                else
                {
                    Debug.LogWarning("[CCNetcode] objectives: the FlagPoint2 platform texture " + (platform == null ? "is missing" : platform.name + " is not named blue") + ", team 2 flies the tinted cloth");
                    // Clearing platform makes the summary log say "cloth-only" rather than name a
                    // texture that was not used.
                    platform = null;
                }
                blueField.SetValue(manager, blue);
            }
            Debug.Log("[CCNetcode] objectives: flag materials rebuilt red=" + (missingRed ? source.name : "stock") + " blue=" + (!missingBlue ? "stock" : platform != null ? platform.name : "cloth-only"));
        }

        private static bool Named(string name, string color)
        {
            // A case-insensitive substring match: "Flag_RED" matches "red". A null name never
            // matches.
            return name != null && name.IndexOf(color, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static Texture PlatformTexture(Transform root, int team)
        {
            // The team number picks the child, e.g. team 2 gives "finish4/FlagPoint2".
            Transform plate = root.Find("finish4/FlagPoint" + team);
            Renderer renderer = plate == null ? null : plate.GetComponent<Renderer>();
            Material material = renderer == null ? null : renderer.sharedMaterial;
            return material != null ? material.mainTexture : null;
        }

        /// <summary>
        /// Holds the map names already reported, so a map reloaded in the same session is not
        /// logged again.
        /// </summary>
        private static readonly HashSet<string> LettersLogged = new HashSet<string>();

        private static void Letters(Transform root, string map)
        {
            Transform archive = root.Find("finish4");
            if (archive == null) return;
            List<Renderer> plates = new List<Renderer>();
            // Stops at the first missing ControlPoint, so points after a gap are ignored. A point
            // without a tablet or renderer still adds a null entry, which keeps index k matched to
            // ControlPoint(k+1).
            for (int i = 1; i <= MaxPoints; i++)
            {
                Transform point = archive.Find("ControlPoint" + i);
                if (point == null) break;
                Transform plate = point.Find("ControlPointTablet");
                plates.Add(plate == null ? null : plate.GetComponent<Renderer>());
            }
            // For each letter, keeps the first tablet texture found, inactive tablets included, as
            // the donor picture for that letter.
            Dictionary<char, Texture> demonstration = new Dictionary<char, Texture>();
            foreach (Renderer plate in plates)
            {
                char letter;
                Texture picture = Picture(plate, out letter);
                if (picture != null && !demonstration.ContainsKey(letter)) demonstration[letter] = picture;
            }
            string broken = "";
            bool warn = false;
            for (int k = 0; k < plates.Count; k++)
            {
                Renderer plate = plates[k];
                // Only active tablets are checked or changed. Inactive ones serve only as donors.
                if (plate == null || !plate.gameObject.activeInHierarchy) continue;
                // Index 0 wants 'A' and index 2 wants 'C', so ControlPoint3 should show C.
                char wanted = (char)('A' + k);
                char found;
                Texture picture = Picture(plate, out found);
                if (picture == null)
                {
                    Material material = plate.sharedMaterial;
                    broken += " " + (k + 1) + ":" + (material != null && material.mainTexture != null ? material.mainTexture.name : "no picture") + " left";
                    continue;
                }
                if (found == wanted) continue;
                string source = "scene";
                Texture right;
                if (!demonstration.TryGetValue(wanted, out right))
                {
                    // Only A has a built-in fallback. Any other missing letter stays wrong and
                    // turns the report into a warning.
                    right = wanted == 'A' ? StockA(picture) : null;
                    source = "stock";
                }
                if (right == null)
                {
                    broken += " " + (k + 1) + ":" + found + " has no " + wanted + " picture";
                    warn = true;
                    continue;
                }
                // The renderer gets its own copy of the material, so other renderers sharing the
                // original keep their texture.
                Material mine = new Material(plate.sharedMaterial);
                mine.mainTexture = right;
                plate.sharedMaterial = mine;
                broken += " " + (k + 1) + ":" + found + "->" + wanted + "(" + source + ")";
            }
            // Nothing is logged when every tablet was already right. The Add call both checks and
            // records the map.
            if (broken.Length == 0 || !LettersLogged.Add(map ?? "")) return;
            string report = "[CCNetcode] objectives: tablets on " + map + ":" + broken;
            if (warn) Debug.LogWarning(report);
            else Debug.Log(report);
        }

        // Картинка по имени текстуры: "cp_tablet_<X>_Color", X — одна буква.
        private static Texture Picture(Renderer renderer, out char letter)
        {
            // On every rejected name, letter stays '\0'.
            letter = '\0';
            Material material = renderer == null ? null : renderer.sharedMaterial;
            Texture texture = material == null ? null : material.mainTexture;
            string name = texture == null ? null : texture.name;
            // The name must be exactly prefix + one character + suffix, 10 + 1 + 6 = 17
            // characters. "cp_tablet_B_Color" yields 'B', while lowercase or longer middles are
            // rejected.
            if (name == null || name.Length != PicturePrefix.Length + 1 + PictureSuffix.Length
                || !name.StartsWith(PicturePrefix, StringComparison.Ordinal)
                || !name.EndsWith(PictureSuffix, StringComparison.Ordinal)) return null;
            letter = name[PicturePrefix.Length];
            if (letter < 'A' || letter > 'Z') return null;
            return texture;
        }

        private static Texture2D StockA(Texture shipped)
        {
            // The starting size and format do not matter, because LoadImage replaces the texture's
            // size and format with those of the decoded image. Passing true as the second argument
            // drops the CPU-side copy after upload.
            Texture2D texture = new Texture2D(4, 4, TextureFormat.DXT1, true);
            if (!texture.LoadImage(Convert.FromBase64String(LetterArt.TabletA), true))
            {
                UnityEngine.Object.Destroy(texture);
                Debug.LogWarning("[CCNetcode] objectives: the A picture did not decode");
                return null;
            }
            // The stock name lets Picture read it as 'A'. Wrap, filter and aniso are copied from
            // the tablet texture being replaced, so the new texture samples the same way.
            texture.name = "cp_tablet_A_Color";
            texture.wrapMode = shipped.wrapMode;
            texture.filterMode = shipped.filterMode;
            texture.anisoLevel = shipped.anisoLevel;
            return texture;
        }

        private static readonly Color BlueTint = new Color(0.588f, 0.588f, 0.588f, 1f);
        private const string PicturePrefix = "cp_tablet_";
        private const string PictureSuffix = "_Color";
    }
}
