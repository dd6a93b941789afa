using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    // The game's executable (stubs/Host): the program's start and the commands a user or a script types.
    public class HostTests : Run, IDisposable
    {
        readonly Server.WebServer web = Server.WebServer.Start(0);

        void Start(params string[] switches)
        {
            kt.ServerList.Clear(); js.Connection = null; kx.crj = null;   // a new program's list, no server chosen or connected
            Again("CCPickupRuntime.Runtime, CCPickupRuntime", "endpointOverrideResolved");   // and 010's test address read anew
            Host.Program.Open(Data);
            Host.Program.Start(new[] { "game" }.Concat(switches).ToArray(), web.Port);
        }

        public void Dispose()
        {
            StandIn.Reset();
            js.Connection = null; kx.crj = null; OptionPopup.Show = false; cy.IsShow = false;
            web.Stop();
        }

        [Fact] // a script's frames pass real time, as the engine's do, so a connection's traffic has time to come and go
        public void ScriptFramesPassRealTime()
        {
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            Host.Program.Run("frames 30");
            Assert.True(clock.Elapsed.TotalSeconds >= 0.45);
        }

        [Fact] // event gives the types the handlers read: a short and a nested table (the fighter's spawn), a list (level, exp, ranks)
        public void EventGivesTypedValuesListsAndTables()
        {
            Start();
            Assert.True(Until(() => StandIn.Screen.Any(d => d.Text == "QuickPlayText")));
            Host.Program.Run("event 197 16=[(short)7,120,1,5]");
            Assert.Equal(7, ie.Level);
            Host.Program.Run("battle enter");
            Host.Program.Run("event 100 239=(short)2 100=90 237={1=1.5 2=0 3=(double)-4}");
            Assert.Equal(2, PlayerManager.Instance.LocalPlayer.Team);
            Assert.Equal(new Vector3(1.5f, 0, -4), PlayerManager.Instance.LocalPlayer.transform.position);
        }

        [Fact] // click names a control by the place the host prints: the menu's options button, an icon with no text, opens the options window
        public void ClickAtAPlaceOpensTheOptionsWindow()
        {
            Start();
            Assert.True(Until(() => StandIn.Screen.Any(d => d.Text == "QuickPlayText")));
            Match gear = Regex.Matches(Host.Program.Run("screen"), @"Button \(x:([\d.]+), y:([\d.]+), [^)]*\) \n")[1];
            Assert.Matches(@"Window \(.*\) Options\n", Host.Program.Run("click " + gear.Groups[1] + "," + gear.Groups[2]));
        }

        [Fact] // typing goes to the field that has the keyboard focus, which a click gives: the login's password, then the login itself
        public void TypingFillsTheClickedPasswordField()
        {
            Start("-local-login");
            Assert.True(Until(() => StandIn.Screen.Any(d => d.Text == "Ник или почта и пароль")));
            Host.Program.Run("click Ник или почта и пароль");
            Host.Program.Run("type alice");
            Match password = Regex.Match(Host.Program.Run("screen"), @"PasswordField \(x:([\d.]+), y:([\d.]+),");
            Host.Program.Run("click " + password.Groups[1] + "," + password.Groups[2]);
            Assert.Contains("PasswordField", Host.Program.Run("type secret").Split('\n').First(l => l.Contains("******")));
            Host.Program.Run("click ВОЙТИ");
            Assert.True(Until(() => StandIn.Logged.Any(l => l.Contains("logged in as alice"))));
        }

        [Fact] // a bad address in the console's connect is told (NotIPFormat), and the console takes the next command
        public void TheConsoleTellsABadAddressAndGoesOn()
        {
            Start();
            Assert.True(Until(() => StandIn.Screen.Any(d => d.Text == "QuickPlayText")));
            foreach (string line in new[] { "press LeftShift", "press BackQuote", "release BackQuote", "release LeftShift", "type connect 127.0.0.1:abc",
                "press Return", "release Return", "type STR_VER", "press Return", "release Return" }) Host.Program.Run(line);
            Assert.Contains("NotIPFormat", StandIn.Logged);
            Assert.Contains("STR_VERTEXT", StandIn.Logged);
        }
    }
}
