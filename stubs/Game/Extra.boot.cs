// Stands in for the game's GUI skins (its Resources assets): ep loads each from Resources by a hidden path the engine
// stand-in has no asset for, so each scene load fills ep's empty skin slots with a plain skin named after the slot,
// holding a plain style under every name the game's string tables and the parts give a style.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

static class GameSkins
{
    static readonly string[] Named = { "menuRow02", "menuRow02active", "menuRow03", "menuRow03active", "winMain", "partActive", "partActiveShadow", "room", "btn01" };

    [ModuleInitializer]
    internal static void Install()
    {
        List<string> names = new[] { typeof(扸), typeof(MenuStrings) }.SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            .Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(null)).Concat(Named).Distinct().ToList();
        StandIn.SceneLoad += delegate
        {
            foreach (FieldInfo f in typeof(ep).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
                if (f.FieldType == typeof(GUISkin) && (GUISkin)f.GetValue(null) == null)
                {
                    GUISkin skin = ScriptableObject.CreateInstance<GUISkin>();
                    skin.name = f.Name;
                    skin.customStyles = names.Select(n => new GUIStyle(skin.label) { name = n }).ToArray();
                    f.SetValue(null, skin);
                }
        };
    }
}
