using System.Reflection;
using UnityEngine;
using Xunit;

namespace Tests
{
    // 013's spin mode hooks, reached by a gatling (type 6) whose block the host's event 84 gives the local fighter.
    public class SpinTests : Run
    {
        // A battle whose local fighter holds the gatling of each block (slot 0, 1, ..), the first in his hands.
        static ShotController Battle(params string[] blocks)
        {
            ie.UserID = 501;
            typeof(CCNetcodeRuntime.Bootstrap).GetField("_started", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Host.Program.Open(StandIn.DataFolder);
            Host.Program.Run("battle enter");
            string arms = "";
            for (int i = 0; i < blocks.Length; i++) arms += i + "={98=(byte)6 99=Flamer 92=50 91=200 94=100 " + blocks[i] + "} ";
            Host.Program.Run("event 84 96={94={" + arms + "}}");
            Host.Program.Run("event 100 237={1=0 2=0 3=-10} 239=(short)1 100=100");
            Host.Program.Run("press Alpha1");
            Host.Program.Run("release Alpha1");
            return PlayerManager.Instance.LocalPlayer.ShotController;
        }

        [Fact] // 013: a gatling of spin mode None has no spin-up: the fire key's press fires its round at once
        public void SpinModeNoneFiresOnThePress()
        {
            ShotController hands = Battle("80=7101 89=2");
            Host.Program.Run("press Mouse0");
            Assert.Equal(49, hands.CurrentWeapon.LoadedAmmo);
        }

        [Fact] // 013: the aim key spins a gatling up, so the press fires at once, but not one whose block names a spin mode
        public void TheAimKeySpinsUpOnlyAWeaponWithoutSpinMode()
        {
            ShotController hands = Battle("80=7102 89=1", "80=7103");
            Host.Program.Run("press Mouse1");
            Host.Program.Run("frames 40");
            Host.Program.Run("press Mouse0");
            Assert.Equal(50, hands.CurrentWeapon.LoadedAmmo);
            Host.Program.Run("release Mouse0");
            Host.Program.Run("press Alpha2");
            Host.Program.Run("frames 40");
            Host.Program.Run("press Mouse0");
            Assert.Equal(49, hands.CurrentWeapon.LoadedAmmo);
        }

        [Fact] // 013: the walk fires while the gatling spins on the aim key alone, and aims only with a weapon of no spin mode
        public void TheWalkFiresWhileTheGatlingSpins()
        {
            Battle("80=7104", "80=7105 89=1");
            SoldierController walk = PlayerManager.Instance.LocalPlayer.SoldierController;
            Host.Program.Run("press Mouse1");
            Host.Program.Run("frames 2");
            Assert.True(walk.fire && walk.aim);
            Host.Program.Run("press Alpha2");
            Host.Program.Run("frames 2");
            Assert.False(walk.fire || walk.aim);
        }
    }
}
