using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CCRespawnLifecycleRuntime;
using CCVoiceOptionsRuntime;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SmallPartsTests : Run
    {
        // The game's effect manager and shot, as 016 reaches them by reflection.
        class Effects { public int Shown; void launcherEffect(object shot, object owner, object affected, bool local) { Shown++; } }
        class Shot { public long TimeStamp { get { return 4711; } } public int WeaponType { get { return 8; } } }

        [Fact] // 016: the own launcher shot shows at once, and the server's echo of it is dropped once
        public void OwnShotIsShownAtOnceAndItsEchoSuppressedOnce()
        {
            Effects effects = new Effects();
            Shot shot = new Shot();
            object me = new object();
            CCProjectilePredictionRuntime.Runtime.Predict(effects, shot, me, me);
            Assert.Equal(1, effects.Shown);
            Assert.True(CCProjectilePredictionRuntime.Runtime.ShouldSuppressEcho(shot, me));
            Assert.False(CCProjectilePredictionRuntime.Runtime.ShouldSuppressEcho(shot, me));
        }

        [Fact] // 012: hiding the HUD blanks the battle GUI cameras and clips IMGUI; showing restores the masks
        public void HidingTheHudBlanksItsCamerasAndShowingRestoresThem()
        {
            GameObject battleGui = new GameObject("BattleGUI");
            GameObject child = new GameObject("BattleGUICamera");
            child.transform.parent = battleGui.transform;
            Camera battle = child.AddComponent<Camera>();
            battle.cullingMask = 32;
            Camera gui = new GameObject("GUICamera").AddComponent<Camera>();
            gui.cullingMask = 64;
            battleGui.AddComponent<Gui>();
            Gui.Draw = delegate { bool clipped = CCHudVisual.Runtime.BeginGUI(CCHudVisual.Runtime.IsHidden()); GUI.Label(new Rect(10, 10, 100, 20), "HP 100"); CCHudVisual.Runtime.EndGUI(clipped); };

            CCHudVisual.Runtime.SetHidden(battleGui.transform, battleGui.transform, true);
            StandIn.Frame();
            Assert.Equal(0, battle.cullingMask);
            Assert.Equal(0, gui.cullingMask);
            Assert.DoesNotContain(StandIn.Screen, d => d.Text == "HP 100");

            CCHudVisual.Runtime.SetHidden(battleGui.transform, battleGui.transform, false);
            StandIn.Frame();
            Assert.Equal(32, battle.cullingMask);
            Assert.Equal(64, gui.cullingMask);
            Assert.Contains(StandIn.Screen, d => d.Text == "HP 100");
        }

        [Fact] // 008: the voice options block switches voice off and takes the next pressed key, kept in PlayerPrefs
        public void VoiceOptionsSwitchOffAndTakeTheNextPressedKey()
        {
            new GameObject("Options").AddComponent<Gui>();
            Gui.Draw = delegate { VoiceOptions.DrawAudioBlock(); VoiceOptions.DrawControlsBlock(); };
            Host.Program.Run("frames 1");
            Host.Program.Run("click OFF");
            Host.Program.Run("click " + VoiceOptions.Microphone);
            Assert.Contains("PRESS KEY", Host.Program.Run("screen"));
            Host.Program.Run("press B");
            Assert.False(VoiceOptions.Enabled);
            Assert.Equal(KeyCode.B, VoiceOptions.Microphone);
            Assert.Equal(0, PlayerPrefs.GetInt("cc.voice.enabled", 1));
            Assert.Equal((int)KeyCode.B, PlayerPrefs.GetInt("cc.voice.microphone"));
        }

        [Fact] // 008: the result panel counts down ten seconds from the time-over mark
        public void ResultPanelCountsDownFromTimeOver()
        {
            ResultPanelCountdown.MarkTimeOver();
            Assert.Equal(10, ResultPanelCountdown.GetSecondsLeft());
            Thread.Sleep(1100);
            Assert.Equal(9, ResultPanelCountdown.GetSecondsLeft());
        }

        [Fact] // 010: ccpickup_test.cfg beside the data folder overrides the battle endpoint
        public void PickupTestConfigOverridesTheBattleEndpoint()
        {
            File.WriteAllText(Path.Combine(Dir, "ccpickup_test.cfg"), "# local battle\n\n127.0.0.1:7777\n");
            Again("CCPickupRuntime.Runtime, CCPickupRuntime", "endpointOverrideResolved");
            try { Assert.Equal("127.0.0.1:7777", CCPickupRuntime.Runtime.OverrideBattleEndpoint("battle.example:5055")); }
            finally { File.Delete(Path.Combine(Dir, "ccpickup_test.cfg")); Again("CCPickupRuntime.Runtime, CCPickupRuntime", "endpointOverrideResolved"); }
        }

        [Fact] // 010: pickup anchors sort by x, z, y, then by their place in the hierarchy; missing ones last
        public void PickupAnchorsSortByPositionThenHierarchy()
        {
            Transform b = Anchor("b", 1, 0, 0), a = Anchor("a", 1, 0, 0), c = Anchor("c", 0, 5, 0);
            List<Transform> anchors = new List<Transform> { b, null, a, c };
            CCPickupRuntime.Runtime.SortAnchors(anchors);
            Assert.Equal(new[] { c, a, b, null }, anchors);
        }

        static Transform Anchor(string name, float x, float y, float z)
        {
            Transform t = new GameObject(name).transform;
            t.position = new Vector3(x, y, z);
            return t;
        }

        [Fact] // 009: a guest joining a battle publishes no social game status; a normal battle does
        public void GuestBattleHidesTheSocialStatus()
        {
            DaldaRix.Runtime.ObserveBattleJoinMode(true);
            Assert.False(DaldaRix.Runtime.ShouldPublishSocialGameStatus("Room", "Map", 3, 8));
            DaldaRix.Runtime.ObserveNormalBattleCreate();
            Assert.True(DaldaRix.Runtime.ShouldPublishSocialGameStatus("Room", "Map", 3, 8));
        }

        [Fact] // 009: a guest's fire key looks through the living players' cameras in turn, by actor id, the dead skipped; jump frees the camera
        public void GuestFireKeyLooksThroughTheLivingPlayersInTurn()
        {
            Host.Program.Open(Data);
            Host.Program.Run("battle enter");
            PlayerManager players = PlayerManager.Instance;
            players.LocalPlayer.IsGuest = players.LocalPlayer.IsDead = true;
            players.InitEnemysServer(new Hashtable { { 99, new Hashtable { { 5, new Hashtable() }, { 3, new Hashtable() }, { 4, new Hashtable() } } } });
            Host.Program.Run("frames 1");
            players.Players[3].IsDead = players.Players[5].IsDead = false;   // 3 and 5 spawned, 4 not yet
            foreach (int id in new[] { 3, 5, 3 })
            {
                Host.Program.Run("press Mouse0");
                Host.Program.Run("release Mouse0");
                Assert.Same(players.Players[id].PlayerRemote.TPSCamera, players.ActiveCamera);
            }
            Host.Program.Run("press Space");   // jump frees the camera
            Assert.True(DeathFreeCamera.get_Instance().GetComponentInChildren<Camera>().enabled);
        }

        [Fact] // 005: the local fighter's spawn carries the live weapon balance (109, int slots): the weapon of that slot and id
        // takes it, and so does the loadout's stored block of that id; the spawn fills it from that block, the clip it leaves
        // out from the join's
        public void SpawnGivesTheWeaponItsLiveBalance()
        {
            Host.Program.Open(Data);
            Host.Program.Run("battle enter");
            Host.Program.Run("event 84 96={94={1={80=12 98=(byte)2 99=Rifle 92=30 91=90 94=100 93=2000}}}");
            Host.Program.Run("event 100 237={1=0 2=0 3=0} 239=(short)0 100=100 109={(int)1={80=12 94=80 93=2500 97=300 91=50}}");
            cn rifle = PlayerManager.Instance.LocalPlayer.ShotController.ei[1];
            Assert.Equal(new object[] { 80, 2500, 300f, 30, 20 }, new object[] { rifle.ShotTime, rifle.ReloadTime, rifle.Velocity, rifle.LoadedAmmo, rifle.AmmoReserve });
            object stored = typeof(CombatPlayer).GetField("rl", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(PlayerManager.Instance.LocalPlayer);
            Assert.Equal(80, ((Dictionary<int, Hashtable>)stored)[1][(byte)94]);
        }

        [Fact] // 004: a lost spawn request is retried, and after three attempts the manual prompt reopens
        public void LostSpawnRequestIsRetriedThenTheManualPromptReopens()
        {
            RespawnFlow flow = new RespawnFlow();
            flow.ObserveRequest(0f, 1);
            Assert.Equal(RespawnFlowAction.None, flow.Tick(true, 0, 1f, 6f, false));
            Assert.Equal(RespawnFlowAction.RetryRequest, flow.Tick(true, 0, 1.6f, 6f, false));
            flow.ObserveRequest(1.6f, 1);
            flow.ObserveRequest(3.2f, 1);
            Assert.Equal(RespawnFlowAction.None, flow.Tick(true, 0, 5f, 6f, false));
            Assert.Equal(RespawnFlowAction.ReopenManualRespawn, flow.Tick(true, 0, 6.1f, 6f, false));
        }

        [Fact] // 002: after the reload's estimated time the Gadyuka drum blends back to the "Reset" pose in half a second
        public void GadyukaDrumClosesToTheResetPoseAfterTheReload()
        {
            GameObject weapon = new GameObject("Weapon");
            Transform drum = Gadyuka(weapon, 0.2f);
            CCGadyukaReloadRuntime.ReloadClose.QueueClose(weapon.GetComponent<Animation>(), weapon.transform, "ReloadStart", "ReloadAmmo", "ReloadEnd", 2, QueueMode.CompleteOthers);
            StandIn.Frames(30); // 0.5 s: the reload (0.2 + 2 x 0.2 s) still runs
            Assert.Equal(1f, drum.localPosition.y);
            StandIn.Frames(24); // 0.9 s: closing
            Assert.InRange(drum.localPosition.y, 0.01f, 0.99f);
            StandIn.Frames(30);
            Assert.Equal(0f, drum.localPosition.y);
        }

        [Fact] // 011: in the menu, MenuSync polls the player state at the server and credential ccserver.cfg names
        public void MenuPollsThePlayerStateAtTheServerNamedInCcserverCfg()
        {
            Server.WebServer web = Server.WebServer.Start(0);
            try
            {
                File.WriteAllText(Path.Combine(Dir, "ccserver.cfg"), "base_url = http://127.0.0.1:" + web.Port + "/\nccid = menu-sync-test\n");
                Host.Program.Open(Data);
                Host.Program.Run("battle leave");
                if (GameObject.Find("MainMenu") == null) new GameObject("MainMenu").AddComponent<MainMenu>();
                Assert.True(Until(() => { lock (web.State) return web.State.Accounts.ContainsKey("menu-sync-test"); }));
            }
            finally { web.Stop(); }
        }

        // The game's main menu, until the game's own is in the build: MenuSync polls while one is enabled.
        class MainMenu : MonoBehaviour { }

        [Fact] // host: entering a battle starts 004's respawn watchdog, 005's reload coordinator and 015's weapon observer
        public void EnteringABattleStartsTheBattleRuntimes()
        {
            foreach (string part in new[] { "CCRespawnLifecycleRuntime", "CCWeaponTransportRuntime", "CCWeaponStabilityRuntime" }) Again(part + ".Runtime, " + part);
            Host.Program.Open(Data);
            Host.Program.Run("battle enter");
            Assert.Contains("loaded version=4", Text(Path.Combine(Data, "cc_respawn_lifecycle.log")));
            Assert.Contains("runtime loaded", Text(Path.Combine(Data, "cc_weapon_transport.log")));
            Assert.True(Until(() => Text(Path.Combine(Data, "cc_weapon_stability.log")).Contains("observer loaded")));
        }
    }
}
