using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    // 001, 007 and 017 pieces as the program reaches them from its start, on the web server stand-in.
    public class PartsTests : Run, IDisposable
    {
        readonly Server.WebServer web = Server.WebServer.Start(0);
        readonly string web0 = Environment.GetEnvironmentVariable("CC_WEB");

        void Start(params string[] switches)
        {
            Environment.SetEnvironmentVariable("CC_WEB", "http://127.0.0.1:" + web.Port);   // the game's hosts go to this web server
            Host.Program.Open(Data);
            Host.Program.Start(new[] { "game" }.Concat(switches).ToArray(), web.Port);
            Assert.True(Until(() => SceneManager.GetActiveScene().name == "MainMenu" && Drawn("Задания")));
        }

        static bool Drawn(string text) { return StandIn.Screen.Any(d => d.Text == text); }
        static bool Logged(string text) { lock (StandIn.Logged) return StandIn.Logged.Any(l => l.Contains(text)); }

        public void Dispose()
        {
            StandIn.Reset();
            web.Stop();
            Environment.SetEnvironmentVariable("CC_WEB", web0);
        }

        [Fact] // 001: a task's reward item in the shop's list shows its picture on the card
        public void AQuestsRewardItemShowsItsPicture()
        {
            Again("SolviRa.Menu, CCDailyQuests.Runtime", "ready");
            Again("SolviRa.Clan, CCDailyQuests.Runtime", "Shown");
            mj weapon = new mj { WeaponID = 5 };
            la.Instance.Weapons.Add(weapon);
            try
            {
                Start();
                Host.Program.Run("click Задания");
                Assert.True(Until(() => Drawn("+ Оружие на 7 дней") && weapon.Ico != null));
                Host.Program.Run("frames 1");
                StandIn.Drawn label = StandIn.Screen.First(d => d.Text == "+ Оружие на 7 дней");
                Assert.Contains(StandIn.Screen, d => d.Kind == "Texture" && d.Rect.xMax <= label.Rect.x && Math.Abs(d.Rect.y - label.Rect.y) < 30);
                Assert.False(Logged("Reward item icons off"));
            }
            finally { la.Instance.Weapons.Remove(weapon); }
        }

        [Fact] // 001: in the Halloween look the clan tasks screen draws its art
        public void TheHalloweenLookDrawsItsArt()
        {
            File.WriteAllText(Path.Combine(Dir, "ccnetcode.cfg"), "theme = halloween\n");
            Again("SolviRa.Menu, CCDailyQuests.Runtime", "ready");
            Start();
            using (HttpClient http = new HttpClient())
                Assert.Contains("\"result\":true", http.GetStringAsync("http://127.0.0.1:" + web.Port + "/api/game/clan/create?ccid=" + ie.ccid + "&name=Pumpkins&tag=PK").Result);
            Host.Program.Run("battle enter");   // the battle's start reads ccnetcode.cfg
            Host.Program.Run("battle leave");
            Host.Program.Run("click Задания");
            Host.Program.Run("click Клановые");
            Assert.True(Until(() => StandIn.Screen.Any(d => d.Text != null && d.Text.StartsWith("Ваш CAP"))));
            Assert.Contains(StandIn.Screen, d => d.Kind == "Texture" && d.Rect.width == 92 && d.Rect.height == 92);
        }

        [Fact] // 017: leaving the battle stops the voice runtime that the battle started
        public void LeavingTheBattleStopsTheVoice()
        {
            Again("CCVoice.Runtime, CCVoice.Runtime", "started");
            Start();
            Host.Program.Run("battle enter");
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<CCVoice.VoiceClient>());
            Host.Program.Run("battle leave");
            Host.Program.Run("frames 1");
            Assert.Null(UnityEngine.Object.FindObjectOfType<CCVoice.VoiceClient>());
        }

        [Fact] // 007: the menu's skins have panel, card and button backgrounds, and the theme recolours them
        public void TheThemeRecoloursTheMenuSkins()
        {
            Start();
            string line = StandIn.Logged.Last(l => l.Contains("theme: "));
            Assert.Matches("theme: [1-9][0-9]* skins, [1-9][0-9]* textures", line);
        }
    }
}
