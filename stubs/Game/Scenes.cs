// Stands in for the game's scenes: what each one holds when it loads. The game starts with its loading scene,
// FirstLoading (its loading window), which goes on to MainMenu; MainMenu (the battle left, its room off the comrades' list)
// holds the menu's background picture, the menu (013's MainMenu draws it), the options window and the lobby controller,
// puts the local room server (127.0.0.1 on -local-server-port, default 18555) in the server list, and loads the inventory and the clan emblems once; every other
// scene is a battle map and holds the battle's managers, the HUD, the chat, the free camera of the dead, the map's ground
// and objectives (Extra.scene.cs) and the local fighter.
// The game's expiry check (Res.Runtime.VersionGuard) runs from the first scene on, as in the game; so does its sound player (SoundManager).
// Installed when the game assembly is loaded (Install may also be called; it hooks once).
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public static partial class GameScenes
{
    static bool installed;

    [ModuleInitializer]
    public static void Install()
    {
        if (installed) return;
        installed = true;
        StandIn.SceneLoad += Loaded;
    }

    sealed class Loading : MonoBehaviour
    {
        void Update() { SceneManager.LoadScene("MainMenu"); Destroy(this); }

        // The first loading window: the background skin's loading picture (style firstLoading), in the look the runtime gives it.
        void OnGUI() { GUI.Box(new Rect(0, 0, Screen.width, Screen.height), "", CCNetcodeRuntime.LoadingLook.Style(ep.Backgound.GetStyle("firstLoading"))); }
    }

    // The game's expiry check: every frame it may quit the game, and its notice is drawn over every scene.
    sealed class Expiry : MonoBehaviour
    {
        void Update() { Res.Runtime.VersionGuard.CheckQuit(); }
        void OnGUI() { Res.Runtime.VersionGuard.DrawNotice(); }
    }

    static void Loaded(string scene)
    {
        if (Object.FindObjectOfType<Expiry>() == null) Object.DontDestroyOnLoad(new GameObject("Expiry").AddComponent<Expiry>().gameObject);
        BankPart.Watch();
        if (SoundManager.Instance == null) Object.DontDestroyOnLoad(new GameObject("SoundManager").AddComponent<SoundManager>().gameObject);
        if (scene == "FirstLoading") { new GameObject("Loading").AddComponent<Loading>(); return; }
        MainNetworkController.Ensure();
        if (scene == "MainMenu")
        {
            CCNetcodeRuntime.Presence.OnLeaveBattle();
            kx.EnsureServerInListFromAddress("127.0.0.1:" + RecoveryBootstrap.Argument("-local-server-port", "18555"));
            // The menu's background picture (a GUITexture showing bg_gamebg02), which the runtime's look may swap.
            new GameObject("Background").AddComponent<GUITexture>().texture = new Texture2D(4, 4) { name = "bg_gamebg02" };
            CCNetcodeRuntime.HqBackground.Install();
            GameObject menu = new GameObject("MainMenu");
            menu.AddComponent<OptionPopup>();
            menu.AddComponent<MainMenu>();
            if (!fi.Instance.bmg) { fi.Instance.Load(); by.Load(); }
            la.Instance.Load();
            return;
        }
        if (scene == "Main") return;
        GameObject battle = new GameObject("Battle");
        battle.AddComponent<TimeManager>();
        battle.AddComponent<PlayerManager>();
        battle.AddComponent<GameHUD>();
        battle.AddComponent<OptionPopup>();
        battle.AddComponent<CharacterCameraManager>();
        battle.AddComponent<bk>();
        battle.AddComponent<DeathFreeCamera>();
        Map(battle, scene);
        GameObject fighter = new GameObject("Fighter");
        fighter.AddComponent<CharacterController>();
        fighter.AddComponent<PlayerLocal>();
        CombatPlayer me = fighter.AddComponent<CombatPlayer>();
        me.CharacterMotor = fighter.AddComponent<CharacterMotor>();
        me.SoldierController = fighter.AddComponent<SoldierController>();
        me.ShotController = fighter.AddComponent<ShotController>();
        me.Audio = fighter.AddComponent<AudioSource>();
        fighter.AddComponent<ActorAnimator>();
        me.Name = ie.Name;
        me.AuthID = ie.UserID;
        GameObject eye = new GameObject("Camera");
        eye.tag = "MainCamera";
        eye.transform.SetParent(fighter.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        me.Camera = eye.AddComponent<Camera>();
        me.SoldierCamera = eye.AddComponent<SoldierCamera>();
        eye.AddComponent<AudioListener>();
        PlayerManager.Instance.LocalPlayer = me;
        PlayerManager.Instance.ActiveCamera = me.Camera;
        GameHUD.Instance.PlayerState = GameHUD.a.Waiting;
        NetworkManager.Instance.InitSpawn();
    }
}
