using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The battle's bodies and effects carry the game's components: a remote player killed falls by 013's scripted death.
    public class SceneMoreTests : Run, IDisposable
    {
        public void Dispose() { StandIn.Reset(); }

        static CombatPlayer Battle()
        {
            typeof(CCNetcodeRuntime.Bootstrap).GetField("_started", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Host.Program.Open(StandIn.DataFolder);
            Host.Program.Run("battle enter");
            return PlayerManager.Instance.LocalPlayer;
        }

        [Fact] // death: a remote player killed (95) tilts his pelvis away from his killer, 013's scripted death
        public void ARemotePlayerKilledFallsAwayFromHisKiller()
        {
            CombatPlayer me = Battle();
            me.transform.position = Vector3.zero;
            PlayerManager.Instance.InitEnemysServer(new Hashtable { { (byte)99, new Hashtable { { 5, new Hashtable() } } } });
            CombatPlayer him = PlayerManager.Instance.Players[5];
            him.transform.position = new Vector3(5f, 0f, 0f);
            new NEthereal(MainNetworkController.get_Instance(), false).DispatchClientEvent(95, new Hashtable { { 245, new Hashtable { { (byte)94, 5 } } }, { 777, me.playerID } });
            Host.Program.Run("frames 10");
            Assert.True(Quaternion.Angle(Quaternion.Euler(10f, 16.2f, 0f), him.transform.Find("Bip01 Pelvis").localRotation) < 0.1f);
        }
    }
}
