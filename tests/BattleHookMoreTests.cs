using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Tests
{
    // 013's battle hooks left to the game stand-in's zombie room, reached through the stand-in's own calls.
    public class BattleHookMoreTests : Run
    {
        // A server event as the game's peer receives it, from the actor given.
        static void Server(int code, Hashtable data, int actor)
        {
            new NEthereal(MainNetworkController.get_Instance(), false).DispatchClientEvent(code, new Hashtable { { 245, data }, { 777, actor } });
            StandIn.Frame();
        }

        // A battle whose local fighter has a knife in slot 1 and a pistol in slot 2 (the room's state, 84).
        static CombatPlayer Armed()
        {
            ie.UserID = 501;
            typeof(CCNetcodeRuntime.Bootstrap).GetField("_started", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Host.Program.Open(StandIn.DataFolder);
            Host.Program.Run("battle enter");
            Hashtable arms = new Hashtable { { 0, Block(1, "Knife") }, { 1, Block(3, "Pistol") } };
            Server(84, new Hashtable { { (byte)96, new Hashtable { { (byte)94, arms }, { (byte)106, new Dictionary<int, int> { { 0, 5 } } } } } }, 1);
            return PlayerManager.Instance.LocalPlayer;
        }

        static Hashtable Block(byte type, string name) { return new Hashtable { { (byte)98, type }, { (byte)99, name }, { (byte)92, 12 }, { (byte)91, 36 }, { (byte)93, 20000000 } }; }

        [Fact] // 013: a shot the frame the hands come back from a taunt is noted, so the rig guard keeps the weapon's pose
        public void AShotAsTheHandsComeBackIsNotedByTheRigGuard()
        {
            CombatPlayer me = Armed();
            me.ShotController.SetWeapon(1);
            Host.Program.Run("press F1");
            Host.Program.Run("release F1");
            GameObject hands = me.ShotController.GetComponentInChildren<WeaponLook>(true).transform.parent.gameObject;
            while (!hands.activeInHierarchy) StandIn.Frame();
            Host.Program.Run("press Mouse0");
            lock (StandIn.Logged) Assert.Contains(StandIn.Logged, l => l.Contains("cause=taunt") && l.Contains("reset=shot"));
        }

        [Fact] // 013: the local player infected in a zombie room swaps to his first slot through 013's zombie swap
        public void AnInfectedLocalPlayerTakesTheZombiesSlot()
        {
            CombatPlayer me = Armed();
            me.ShotController.SetWeapon(1);
            PlayerManager.Instance.RoomSettings.GameMode = ii.a.Zombie;
            Server(73, new Hashtable { { (byte)239, (short)1 }, { (byte)97, 2 } }, me.playerID);
            Assert.Same(me.ShotController.ei[0], me.ShotController.CurrentWeapon);
        }
    }
}
