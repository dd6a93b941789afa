using System.Reflection;
using UnityEngine;
using Xunit;

namespace Tests
{
    // 013's battle hooks that the room server leaves unreached, reached through the host's events as the game server sends them.
    public class BattleEchoTests : Run
    {
        // A battle whose local fighter (actor 0, as the host's events come) holds the weapon of the block, facing another
        // player (50).
        static void Battle(string block = "98=(byte)7 99=Shotgun 92=8 91=40")
        {
            ie.UserID = 501;
            typeof(CCNetcodeRuntime.Bootstrap).GetField("_started", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Host.Program.Open(StandIn.DataFolder);
            Host.Program.Run("battle enter");
            Host.Program.Run("event 84 96={94={0={" + block + "}}} 99={50={239=(short)2}}");
            Host.Program.Run("event 100 237={1=0 2=0 3=-10} 239=(short)1 100=100");
        }

        [Fact] // 013: the echo of the local shot marks its pellets; the hit then shows one number a pellet, crits marked
        public void TheEchosPelletMarksShowOneNumberAPellet()
        {
            Battle();
            Host.Program.Run("event 97 86=[{94=50 87=[(byte)30,(byte)0,(byte)20,(byte)64,(byte)36,(byte)128] 89=5}]");
            string screen = Host.Program.Run("event 74 94=50 92=(short)86 93=(short)0");
            Assert.Contains(") 30!\n", screen);
            Assert.Contains(") 20\n", screen);
            Assert.Contains(") 36!\n", screen);
        }

        [Fact] // 013: a grenade launcher's throw rises along the server's arc and launch pitch (stock: it only falls)
        public void AThrowFollowsTheServersArc()
        {
            Battle("80=60 98=(byte)9 99=Launcher 92=4 91=8");
            Host.Program.Run("event 197 25=[60,2000000] 23=[60,3000]");
            Host.Program.Run("press Mouse0");
            System.Collections.ArrayList path = Object.FindObjectOfType<GrenadeTracer>().rocketShot.kj;
            Assert.True(((Vector3)path[1]).y > ((Vector3)path[0]).y);
        }
    }
}
