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
            // A new program has opened no shop page yet (a second one within 2 s is taken for a double click).
            typeof(RecoveryBootstrap).GetField("shopOpenedAt", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, -10f);
            Host.Program.Open(Data);
            Host.Program.Start(new[] { "game" }.Concat(switches).ToArray(), web.Port);
            Assert.True(Until(() => SceneManager.GetActiveScene().name == "MainMenu" && Drawn("Задания")));
        }

        static bool Drawn(string text) { return StandIn.Screen.Any(d => d.Text == text); }
        static bool Logged(string text) { lock (StandIn.Logged) return StandIn.Logged.Any(l => l.Contains(text)); }

        public void Dispose()
        {
            StandIn.Reset();
            kt.ServerList.Clear();   // the menu put this program's room server in the game's server list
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
            Again("CCNetcodeRuntime.Bootstrap, Assembly-CSharp", "_started");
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

        // Runs frames of the given length (seconds of game time) until done() holds.
        static bool Steps(Func<bool> done, float step, int frames)
        {
            for (int i = 0; i < frames && !done(); i++) { StandIn.Frame(step); System.Threading.Thread.Sleep(10); }
            return done();
        }

        [Fact] // 007: the main page's offer loads its banner through the game's patched WWW, which keeps the picture on disk
        public void TheOfferBannerIsKeptOnDisk()
        {
            u.Action = new ActionOffer();   // a new program: no offer checked, no picture asked for, no download under way
            ((System.Collections.Generic.HashSet<string>)typeof(PicFetch).GetField("asked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
            Again("PicFetch, Assembly-CSharp", "busy");
            Start();
            Assert.True(Until(() => File.Exists(Path.Combine(Dir, "cc-pics", "banner-offerBanner"))));
        }

        [Fact] // 007: where the bank overlay can't show, the cases page opens a case, spins the strip, and the prize is taken
        public void TheCasesPageOpensACaseAndTakesThePrize()
        {
            Start("-local-tile-test");
            Assert.True(Steps(() => Drawn("Открыть · 400 КБ"), 0.5f, 40));
            Host.Program.Run("click Открыть · 400 КБ");
            Assert.True(Steps(() => Drawn("Забрать"), 0.1f, 200));
            Host.Program.Run("click Забрать");
            Assert.True(Steps(() => Drawn("Забрано"), 0.1f, 50));
            Host.Program.Run("click Готово");
            using (HttpClient http = new HttpClient())
            {
                string money = http.GetStringAsync("http://127.0.0.1:" + web.Port + "/api/game/economy/state?ccid=" + ie.ccid).Result;
                Assert.Contains(new[] { 4700, 4900, 5400 }, kb => money.Contains("\"vcur\":" + kb));
            }
        }

        [Fact] // 001: an emblem of ours that the arms list names gives the TAB board its picture, fetched from the web server
        public void AnEmblemOfOursGivesTheBoardItsPicture()
        {
            Again("SolviRa.Menu, CCDailyQuests.Runtime", "ready");   // the quests module's driver, as a new program makes it
            Start();
            string arms;
            using (HttpClient http = new HttpClient()) arms = http.GetStringAsync("http://127.0.0.1:" + web.Port + "/api/game/clan/arms?ccid=" + ie.ccid).Result;
            const System.Reflection.BindingFlags S = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
            Type.GetType("SolviRa.ArmCatalog, CCDailyQuests.Runtime", true).GetMethod("Done", S).Invoke(null, new object[] { arms, null });   // the arms request's answer
            System.Reflection.MethodInfo tab = Type.GetType("SolviRa.ArmAnim, CCDailyQuests.Runtime", true).GetMethod("Tab", S);   // as 013's board binds it
            Assert.True(Until(() => tab.Invoke(null, new object[] { 1001 }) is Texture2D t && t.width > 2));
        }

        [Fact] // 007: a clan request settled on the master link (209) takes the clan's sent request off the list
        public void AClanRequestSettledOnTheMasterLinkEndsItsWait()
        {
            Start();
            cf.Join(7);
            Assert.Contains(7, cf.LocalInvites);
            RecoveryBootstrap.MasterEvent(209, new System.Collections.Hashtable { { 0, 1 }, { 1, 7 } });   // as the master link hands it on
            Assert.DoesNotContain(7, cf.LocalInvites);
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
