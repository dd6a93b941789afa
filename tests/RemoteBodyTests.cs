using System.Collections;
using System.Reflection;
using CCStableWitness;
using UnityEngine;
using Xunit;

namespace Tests
{
    // Another player's body on the local screen, as a room server connected on 127.0.0.1 and the game's dispatch bring it: his
    // spawn and his moves, and 003's pose evidence in the local player's shot at him.
    public class RemoteBodyTests : Run
    {
        const int Bot = 7;

        static RemoteBodyTests()
        {
            Assembly.Load("CCHitregV3");
            CCNetcodeRuntime.Model4Env.Ensure();
        }

        static void Event(int code, int actor, Hashtable data)
        {
            new jf(MainNetworkController.Instance, false).triggerClientEvent(code, new Hashtable { { 244, code }, { 245, data }, { 777, actor } });
        }

        static Hashtable At(float x, float z) { return new Hashtable { { (byte)1, x }, { (byte)2, 0f }, { (byte)3, z } }; }

        // A battle connected to the server: the local fighter (actor 0, as the host's events come) with a rifle at (0, 0, 0),
        // facing another player (Bot, team 2) spawned at (0, 0, 5).
        CombatPlayer Joined(StableTests.RoomServer server)
        {
            Again("CCVoice.Runtime, CCVoice.Runtime", "started");
            Host.Program.Open(Data);
            Host.Program.Run("battle enter");
            kx.Connect(new ku { Host = "127.0.0.1", Ports = new[] { server.Manager.LocalPort } });
            Assert.True(server.Pump(() => server.Client != null));
            Host.Program.Run("event 84 96={94={0={98=(byte)4 99=Rifle 92=30 91=150}}} 99={" + Bot + "={239=(short)2}}");
            Host.Program.Run("event 100 237={1=0 2=0 3=0} 239=(short)1 100=100");
            Event(100, Bot, new Hashtable { { (byte)237, At(0f, 5f) }, { (byte)239, (short)2 }, { (byte)100, 100 } });
            return PlayerManager.Instance.Players[Bot];
        }

        [Fact] // the moves the local fighter sends, relayed to another screen as his, move his body there
        public void SentMovesMoveTheBodyOnAnotherScreen()
        {
            using (StableTests.RoomServer server = new StableTests.RoomServer())
            {
                CombatPlayer him = Joined(server);
                PlayerManager.Instance.LocalPlayer.transform.position = new Vector3(-15f, 0f, -5f);
                for (int i = 0; i < 10; i++)
                {
                    Host.Program.Run("frames 3");
                    server.Manager.PollEvents();
                    Event(99, Bot, (Hashtable)server.Sent(99)[server.Sent(99).Count - 1][245]);
                }
                Assert.True(Until(() => (him.transform.position - new Vector3(-15f, 0f, -5f)).magnitude < 0.1f, 5));
            }
        }

        [Fact] // with the pose capability, a shot at a player spawned and moving on the wire carries 003's pose rows (672)
        public void ShotAtSpawnedPlayerCarriesPoseRows()
        {
            using (StableTests.RoomServer server = new StableTests.RoomServer())
            {
                Joined(server);
                server.Send(202, new Hashtable { { "cc_pose_caps", 12 }, { "cc_pose_caps_nonce", "0123456789abcdef0123456789abcdef" } });
                Assert.True(server.Pump(() => CCStableTest.Runtime.Model4Enabled));
                for (int i = 0; i < 10; i++) { Event(99, Bot, At(0f, 5f)); Host.Program.Run("frames 3"); }
                Host.Program.Run("press Mouse0");
                Assert.True(server.Pump(() => server.Sent(97).Count > 0));
                Assert.True(((Hashtable)server.Sent(97)[0][245]).ContainsKey(Sidecar.Key));
            }
        }
    }
}
