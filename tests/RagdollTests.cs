using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Tests
{
    // A remote body killed falls as 013's ragdoll, stands again at his spawn, and the shots and swings of others push it.
    public class RagdollTests : Run, IDisposable
    {
        public void Dispose() { StandIn.Reset(); }

        static void Event(int code, int actor, Hashtable data)
        {
            new NEthereal(MainNetworkController.get_Instance(), false).DispatchClientEvent(code, new Hashtable { { 245, data }, { 777, actor } });
        }

        // The battle with player 5 at x 5, killed by the local player at 0; his spine bone.
        static Rigidbody Fallen()
        {
            typeof(CCNetcodeRuntime.Bootstrap).GetField("_started", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Host.Program.Open(StandIn.DataFolder);
            Host.Program.Run("battle enter");
            CombatPlayer me = PlayerManager.Instance.LocalPlayer;
            me.transform.position = Vector3.zero;
            PlayerManager.Instance.InitEnemysServer(new Hashtable { { (byte)99, new Hashtable { { 5, new Hashtable() } } } });
            PlayerManager.Instance.Players[5].transform.position = new Vector3(5f, 0f, 0f);
            Event(95, me.playerID, new Hashtable { { (byte)94, 5 } });
            Host.Program.Run("frames 10");
            return PlayerManager.Instance.Players[5].GetComponentInChildren<Rigidbody>();
        }

        [Fact] // death (95): the body's ragdoll goes down (013 takes its loose bones onto the corpse layer)
        public void AKilledBodyFallsAsARagdoll()
        {
            Fallen();
            Assert.Contains("actor 5 : dead, ragdoll, bones loose, layer 9", CCNetcodeRuntime.Ragdoll.Report());
        }

        [Fact] // spawn (100): the body stands again, its bones still and back off the corpse layer (013's revive)
        public void ASpawnedBodyStandsAgain()
        {
            Fallen();
            Event(100, 5, new Hashtable { { (byte)237, new Hashtable { { (byte)1, 5f }, { (byte)2, 0f }, { (byte)3, 0f } } }, { (byte)239, (short)1 } });
            Assert.Contains("actor 5 : alive, animated, bones still\n", CCNetcodeRuntime.Ragdoll.Report() + "\n");
        }

        [Fact] // another player's bullet (97: from 11 along 12) that lands on the fallen body pushes its bone
        public void AnotherPlayersBulletPushesTheFallenBody()
        {
            Rigidbody spine = Fallen();
            PlayerManager.Instance.InitEnemysServer(new Hashtable { { (byte)99, new Hashtable { { 6, new Hashtable() } } } });
            PlayerManager.Instance.Players[6].transform.position = new Vector3(5f, 0f, -10f);
            Vector3 before = spine.velocity;
            Event(97, 6, new Hashtable { { (byte)91, (byte)3 }, { (byte)11, new Hashtable { { (byte)1, 5f }, { (byte)2, spine.position.y }, { (byte)3, -10f } } },
                { (byte)12, new Hashtable { { (byte)19, (byte)127 }, { (byte)20, (byte)127 }, { (byte)21, (byte)254 } } } });
            Assert.True(spine.velocity.z - before.z > 1f);
        }

        [Fact] // another player's swing (97, a blade) at the fallen body pushes it a moment later
        public void AnotherPlayersSwingPushesTheFallenBody()
        {
            Rigidbody spine = Fallen();
            PlayerManager.Instance.InitEnemysServer(new Hashtable { { (byte)99, new Hashtable { { 6, new Hashtable() } } } });
            Event(100, 6, new Hashtable { { (byte)237, new Hashtable { { (byte)1, 5f }, { (byte)2, -3f }, { (byte)3, -4f } } }, { (byte)239, (short)2 } });   // his spawn
            PlayerManager.Instance.Players[6].transform.position = new Vector3(5f, -3f, -4f);
            Vector3 before = spine.velocity;
            Event(97, 6, new Hashtable { { (byte)91, (byte)1 }, { (byte)11, new Hashtable { { (byte)1, 5f }, { (byte)2, 1f }, { (byte)3, -4f } } },
                { (byte)12, new Hashtable { { (byte)19, (byte)127 }, { (byte)20, (byte)127 }, { (byte)21, (byte)254 } } } });
            Host.Program.Run("frames 20");
            Assert.True(spine.velocity.z - before.z > 1f);
        }

        // A battle whose local fighter (actor 0, as the host's events come) holds the weapon of the block, facing player 50.
        static void Armed(string block)
        {
            typeof(CCNetcodeRuntime.Bootstrap).GetField("_started", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Host.Program.Open(StandIn.DataFolder);
            Host.Program.Run("battle enter");
            Host.Program.Run("event 84 96={94={0={" + block + "}}} 99={50={239=(short)2}}");
            Host.Program.Run("event 100 237={1=0 2=0 3=-10} 239=(short)1 100=100");
        }

        [Fact] // a shotgun's shot draws a tracer a pellet (013's eight), not the stock one
        public void AShotgunDrawsATracerAPellet()
        {
            Armed("98=(byte)7 99=Shotgun 92=8 91=40");
            Host.Program.Run("press Mouse0");
            Assert.Equal(8, Array.FindAll(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "Tracer").Length);
        }

        [Fact] // the server's one bounce (20: id, fuse, bounces) stops the thrown round where it first meets the ground, and it
               // lies there 46 steps (stock: it bounces off)
        public void TheServersBounceCountStopsTheRoundAtItsFirstTouch()
        {
            Armed("80=60 98=(byte)9 99=Launcher 92=4 91=8");
            Host.Program.Run("event 197 20=[60,0,1]");
            Host.Program.Run("press Mouse0");
            ArrayList path = UnityEngine.Object.FindObjectOfType<GrenadeTracer>().rocketShot.kj;
            Vector3 rest = (Vector3)path[path.Count - 1];
            Assert.True(rest.y < 0.1f);
            Assert.Equal(rest, (Vector3)path[path.Count - 47]);
        }
    }
}
