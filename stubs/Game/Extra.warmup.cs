// Stands in for the game's weapon models and the art they load, as 013's warm-up reaches them: the fighter keeps the weapons
// of his loadout (WeaponInfo, slot -> the weapon's block, key 99 its system name) and his hands hold the weapon look
// (WeaponLook), one model a weapon named by its system name, hidden until held; a model's texture loads at run time
// (RuntimeTextureLoader: Textures/<Folder><textureID>). The Textures and Sounds folders' art (the weapons' textures, the
// footstep clips) are blank placeholders.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CombatPlayer
{
    // The loadout as it arrives: each weapon kept, and its model made.
    internal void Arm(IDictionary arms)
    {
        foreach (DictionaryEntry w in arms)
        {
            WeaponInfo[w.Key] = w.Value;
            WeaponLook.Model(ShotController, (string)((Hashtable)w.Value)[(byte)99]);
        }
    }
}

public partial class SoundManager
{
    [ModuleInitializer]
    internal static void Footsteps()
    {
        foreach (string name in CCNetcodeRuntime.WarmUp.SoundNames()) StandIn.Assets["Sounds/" + name] = () => AudioClip.Create(name, 0, 1, 44100, false);
    }
}

public partial class WeaponLook : MonoBehaviour
{
    const string Folder = "Weapons/";

    internal static void Model(ShotController controller, string name)
    {
        if (controller == null || string.IsNullOrEmpty(name)) return;
        WeaponLook look = controller.GetComponentInChildren<WeaponLook>(true);
        if (look == null)
        {
            GameObject hands = new GameObject("Hands");
            hands.transform.SetParent(controller.transform, false);
            look = new GameObject("Weapons").AddComponent<WeaponLook>();
            look.transform.SetParent(hands.transform, false);
        }
        if (look.transform.Find(name) != null) return;
        GameObject model = new GameObject(name);
        model.transform.SetParent(look.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { subMeshCount = 1, bounds = new Bounds(Vector3.zero, new Vector3(0.1f, 0.2f, 0.8f)) };
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Diffuse"));
        RuntimeTextureLoader loader = model.AddComponent<RuntimeTextureLoader>();
        loader.Folder = Folder;
        loader.textureID = name;
        StandIn.Assets["Textures/" + Folder + name] = () => new Texture2D(2, 2);
        model.SetActive(false);
    }
}

public partial class RuntimeTextureLoader : MonoBehaviour
{
    public string textureID = "";
    public string Folder = "";
}
