// Stands in for the game's GUI skins (its Resources assets): ep loads each from Resources by a hidden path the engine
// stand-in has no asset for, so each scene load fills ep's empty skin slots with a plain skin named after the slot.
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

static class GameSkins
{
    [ModuleInitializer]
    internal static void Install()
    {
        StandIn.SceneLoad += delegate
        {
            foreach (FieldInfo f in typeof(ep).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
                if (f.FieldType == typeof(GUISkin) && (GUISkin)f.GetValue(null) == null)
                {
                    GUISkin skin = ScriptableObject.CreateInstance<GUISkin>();
                    skin.name = f.Name;
                    f.SetValue(null, skin);
                }
        };
    }
}
