// Stands in for the game's weapon models and the art they load, as 013's warm-up reaches them: the fighter's hands hold
// the weapon look (WeaponLook), one model for each weapon of his loadout (made as the loadout arrives, in
// NetworkManager.InRoom, and held by the weapon) named by its system name, hidden until held, with its reload clips (a
// plain reload; start, a round, end and the "Reset" pose of a reload by rounds: blank placeholders) and its muzzle (the
// Gadyuka's under the art's name); a model's texture loads at run time (RuntimeTextureLoader: Textures/<Folder><textureID>),
// a blank placeholder; the katana's (type 2) switches its texture.
using UnityEngine;

public partial class WeaponLook : MonoBehaviour
{
    const string Folder = "Weapons/", Gadyuka = "GL_Milkor_A";
    static readonly string[] ReloadClips = { "Reload", "ReloadStart", "ReloadAmmo", "ReloadEnd", "Reset" };

    internal static Transform Model(ShotController controller, string name, mm type)
    {
        if (controller == null || string.IsNullOrEmpty(name)) return null;
        WeaponLook look = controller.GetComponentInChildren<WeaponLook>(true);
        if (look == null)
        {
            GameObject hands = new GameObject("Hands");
            hands.transform.SetParent(controller.transform, false);
            look = new GameObject("Weapons").AddComponent<WeaponLook>();
            look.transform.SetParent(hands.transform, false);
            Clips(hands);
        }
        CCNetcodeRuntime.Rig.Ensure(controller);
        if (look.transform.Find(name) != null) return look.transform.Find(name);
        GameObject model = new GameObject(name);
        model.transform.SetParent(look.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { subMeshCount = 1, bounds = new Bounds(Vector3.zero, new Vector3(0.1f, 0.2f, 0.8f)) };
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Diffuse"));
        Animation clips = model.AddComponent<Animation>();
        foreach (string clip in ReloadClips) clips.AddClip(new AnimationClip { length = 0.5f }, clip);
        new GameObject(name == Gadyuka ? "MilkorMuzzle" : "Muzzle").transform.SetParent(model.transform, false);
        RuntimeTextureLoader loader = model.AddComponent<RuntimeTextureLoader>();
        loader.Folder = Folder;
        loader.textureID = name;
        StandIn.Assets["Textures/" + Folder + name] = () => new Texture2D(2, 2);
        if (type == (mm)2) RuntimeTextureSwitch.Katana(model, Folder, name);
        model.SetActive(false);
        return model.transform;
    }
}

public partial class RuntimeTextureLoader : MonoBehaviour
{
    public string textureID = "";
    public string Folder = "";
}
