using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using CCBankRuntime;
using CCBanNoticeRuntime;
using CCGameSafetyRuntime;
using CCGameUiRuntime;
using UnityEngine;
using Xunit;

namespace Tests
{
    // 006: the bank overlay, the ban notice and the UI safety hooks, started as the game starts them, against the web
    // server stand-in. The browser host the overlay shows its pages in is not here: its own fallbacks run.
    public class BankTests : Run, IDisposable
    {
        readonly Server.WebServer web = Server.WebServer.Start(0);
        readonly string oldWeb = Environment.GetEnvironmentVariable("CC_WEB");
        const string Ccid = "bank-test";

        public BankTests()
        {
            Environment.SetEnvironmentVariable("CC_WEB", "http://127.0.0.1:" + web.Port);
            Host.Program.Open(Data);
            // A new program: the game's own command line read afresh (the live server, which the engine sends to the
            // stand-in), no shop page opened yet, the ban notice file due for its first read.
            foreach (string f in new[] { "argsCache", "apiChecked", "api" }) typeof(RecoveryBootstrap).GetField(f, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            typeof(RecoveryBootstrap).GetField("shopOpenedAt", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -10f);
            typeof(BanNotice).GetField("_nextFileCheck", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);
            RecoveryBootstrap.Continue(Ccid);   // the game's start, once the player signed in
            StandIn.Frames(3);
            new GameObject("GameScreen").AddComponent<Gui>();
            ClearBan();
        }

        public void Dispose()
        {
            ClearBan();
            web.Stop();
            Environment.SetEnvironmentVariable("CC_WEB", oldWeb);
        }

        // Game time passes in steps of 0.1 s (requests finish one frame after they start) until done() holds.
        static bool For(Func<bool> done, float seconds)
        {
            for (float t = 0; t < seconds && !done(); t += 0.1f) StandIn.Frame(0.1f);
            return done();
        }

        static bool Said(string part) { lock (StandIn.Logged) return StandIn.Logged.Any(l => l.Contains(part)); }
        static int Failed() { lock (StandIn.Logged) return StandIn.Logged.Count(l => l.Contains("failed to start off-screen CEF host")); }
        string PaymentLog() { return Text(Path.Combine(Dir, "ccbank_payment.log")); }

        static bool Banned() { return (bool)typeof(BanNotice).GetProperty("IsForced", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null); }

        // The plate stays up once raised; a notice file saying enabled=0 takes it down, as the operator would
        // (the game's ban watchdog reads the file from its frame).
        void ClearBan()
        {
            string file = Path.Combine(Data, "ccban_notice.txt");
            File.WriteAllText(file, "enabled=0\n");
            For(() => !Banned(), 30f);
            File.Delete(file);
            StandIn.Frames(2);
        }

        // The main menu's bank button, as its click reaches the game (the menu's skins are game assets the stand-in does
        // not have, so the menu itself is not drawn here).
        static void BankButton()
        {
            WebCall.BuyMoney(UnityEngine.Object.FindObjectOfType<MainMenu>());
            StandIn.Frame();
        }

        // A browser host that is there but cannot start (an empty file at the path the overlay starts).
        void BrokenHost()
        {
            string exe = (string)typeof(OffscreenOverlay).GetMethod("ResolveHostExecutable", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { Dir });
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.WriteAllText(exe, "");
        }

        // The overlay as the game's bank button opens it where the browser host is installed; the page's requests as the
        // page would send them.
        BankOverlay Overlay()
        {
            BrokenHost();
            BankButton();
            return UnityEngine.Object.FindObjectOfType<BankOverlay>();
        }

        static void Page(BankOverlay overlay, string request)
        {
            typeof(BankOverlay).GetMethod("SendEconomyRequest", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(overlay, new object[] { request });
        }

        [Fact] // the menu's bank button; without the browser host the in-game bank cannot show it, the site opens it
        public void BankButtonWithoutTheBrowserHostOpensTheBankOnTheSite()
        {
            BankButton();
            Assert.True(Said("off-screen CEF host is missing"));
            Assert.True(For(() => Said("OpenURL") && Said("kabinet%3Frazdel%3Dpopolnit"), 5f));
            Assert.False(OffscreenOverlay.IsBankVisible);
        }

        [Fact] // the main page's package tile and offer button, with a browser host that cannot be started, leave the
               // game's screen free
        public void OfferButtonsWithAHostThatCannotStartLeaveTheScreenFree()
        {
            BrokenHost();
            new ActionPackage { ID = 3 }.Click();
            StandIn.Frame();
            Assert.Equal(1, Failed());
            u.get_Action().Click();
            StandIn.Frames(2);
            Assert.Equal(2, Failed());
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<BankOverlay>());
            Assert.False(OffscreenOverlay.IsBankVisible);
            Assert.DoesNotContain(StandIn.Screen, d => d.Kind == "Window");
        }

        [Fact] // a purchase from the page asks the server for an order; billing answers unpaid, so no payment page opens
        public void PurchaseWithoutPaymentOpensNoPaymentPage()
        {
            Overlay();
            typeof(BankOverlay).GetMethod("SendPurchaseIntent", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { 1 });
            Assert.True(Said("purchase intent sent kind=bank slot=0"));
            Assert.True(For(() => Said("payment order id was not returned"), 5f));
            Assert.False(Said("OpenURL"));
        }

        [Fact] // with the server gone, an economy request is tried three times and the page gets a failure answer
        public void UnansweredEconomyRequestEndsInAFailureAnswer()
        {
            BankOverlay overlay = Overlay();
            StandIn.Frame();
            web.Stop();
            Page(overlay, "{\"operation\":\"state\"}");
            Assert.True(For(() => PaymentLog().Contains("economy response received operation=state"), 5f));
            Assert.Contains("bank-net lane=0 attempt 3 ended", PaymentLog());
        }

        [Fact] // a ban message from the game's auth error raises the plate; a notice file raises it and its removal drops it
        public void BanFromTheAuthErrorAndFromTheNoticeFile()
        {
            new AuthException("ban=1|reason=cheats|until=2030-01-01");
            Assert.True(Banned());
            ClearBan();
            Assert.False(Banned());
            string file = Path.Combine(Data, "ccban_notice.txt");
            File.WriteAllText(file, "reason=spam\nuntil=tomorrow\n");
            Assert.True(For(Banned, 3f));
            File.Delete(file);
            Assert.True(For(() => !Banned(), 3f));
        }

        [Fact] // without the browser host the game's ban watchdog draws the plate by IMGUI over the whole screen
        public void PlateIsDrawnByImguiWithoutTheBrowserHost()
        {
            BanNotice.ShowFromMessage("ban=1|reason=toxic|until=2031-05-05");
            StandIn.Frame();
            Assert.Contains(StandIn.Screen, d => d.Kind == "Texture" && d.Rect.width == Screen.width && d.Rect.height == Screen.height);
            Assert.Contains(StandIn.Screen, d => d.Text == "ВЫ ЗАБАНЕНЫ !");
            Assert.Contains(StandIn.Screen, d => d.Text == "ПРИЧИНА : TOXIC");
            Assert.Contains(StandIn.Screen, d => d.Text == "СРОК БАНА : 2031-05-05");
        }

        [Fact] // while the game's options popup is open, clicks do not reach the widgets behind it (as in 013's MainMenu)
        public void OpenOptionsPopupKeepsClicksFromTheScreenBehind()
        {
            int clicked = 0;
            Gui.Draw = () =>
            {
                object scope = UiSafety.BeginLegacyBackgroundInputScope(UiSafety.LegacyModalIsOpen());
                if (GUILayout.Button("Play")) clicked++;
                UiSafety.EndLegacyBackgroundInputScope(scope);
            };
            try
            {
                OptionPopup.Show = true;
                StandIn.Frame();
                StandIn.Click("Play");
                StandIn.Frame();
                Assert.Equal(0, clicked);
            }
            finally { OptionPopup.Show = false; }
            StandIn.Click("Play");
            StandIn.Frame();
            Assert.Equal(1, clicked);
        }

        [Fact] // the same notice is queued in the game's notification window once until it is closed
        public void SameNotificationIsShownOnceUntilClosed()
        {
            NotificationWindow.Notices.Clear();
            dk.AddNotification(dj.a.MISSING_MONEY_TREASURY, dj.b.BUY_OTHER);
            dk.AddNotification(dj.a.MISSING_MONEY_TREASURY, dj.b.BUY_OTHER);
            dk.AddNotification(dj.a.NO_AVAILABLE_SERVERS, dj.b.SERVER_CONNECT);
            Assert.Equal(2, NotificationWindow.Notices.Count);
            NotificationWindow.Complete((iy)NotificationWindow.Notices[0]);
            dk.AddNotification(dj.a.MISSING_MONEY_TREASURY, dj.b.BUY_OTHER);
            Assert.Equal(2, NotificationWindow.Notices.Count);
            foreach (iy notice in NotificationWindow.Notices.ToArray()) NotificationWindow.Complete(notice);
        }

        // The game's ability purchases in flight (the request queue's own list).
        static x[] Purchases()
        {
            IDictionary queue = (IDictionary)typeof(Ajax).GetField("dd", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Ajax.Instance);
            lock (queue.SyncRoot) return queue.Values.Cast<x>().Where(r => r.Tag is p).ToArray();
        }

        static bool Frozen() { return (bool)typeof(UiSafety).GetField("_popupSnapshotVisible", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null); }

        [Fact] // an ability clicked twice is asked for once at a time, its request naming its level; the game's address
               // is a placeholder here, so the request fails and frees the ability; the server's answer sets the game's money
        public void AbilityPurchaseIsGuardedAndItsAnswerSetsTheMoney()
        {
            ie.Money = 1000;
            p ability = new p { AbilityID = 7, Level = 2 };
            q.Instance.Buy(ability);
            q.Instance.Buy(new p { AbilityID = 7, Level = 2 });
            Assert.EndsWith("&l=2", Purchases().Single().Url);
            Assert.True(For(() => Purchases().Length == 0, 5f));
            q.Instance.Buy(ability);
            x request = Purchases().Single();
            request.dl("{\"result\":true,\"vcur\":4321}", request);   // the answer, as the request queue hands it on
            Assert.Equal(4321, ie.Money);
            Assert.True(ability.IsBuyed);
        }

        [Fact] // a notice opens once the screen behind it is captured, over that picture, which goes when it closes
        public void NoticeOpensOverAFrozenPictureOfTheScreen()
        {
            NotificationWindow.Notices.Clear();
            dk.AddNotification(dj.a.NO_AVAILABLE_SERVERS, dj.b.SERVER_CONNECT);
            StandIn.Frame();
            Assert.True(Said("[UiSnapshot] captured " + Screen.width + "x" + Screen.height));
            Assert.DoesNotContain(StandIn.Screen, d => d.Kind == "Window");
            StandIn.Frame();
            Assert.Contains(StandIn.Screen, d => d.Kind == "Window");
            Assert.True(Frozen());
            NotificationWindow.Complete((iy)NotificationWindow.Notices[0]);
            StandIn.Frame();
            Assert.False(Frozen());
        }

        [Fact] // the notice is drawn in a window on top, with no button over the screen behind it; the set-name popup
               // draws its content in place, without a window
        public void PopupsDrawTheirWindows()
        {
            NotificationWindow.Notices.Clear();
            dk.AddNotification(dj.a.NO_AVAILABLE_SERVERS, dj.b.SERVER_CONNECT);
            iy notice = (iy)NotificationWindow.Notices[0];
            Gui.Draw = SetNamePopup.OnGUI;
            StandIn.Frames(2);
            Assert.Equal(notice.Title, StandIn.Screen.Single(d => d.Kind == "Window").Text);
            Assert.Contains(StandIn.Screen, d => d.Text == notice.Text);
            Assert.DoesNotContain(StandIn.Screen, d => d.Kind == "Button" && d.Rect.width == Screen.width);
            Assert.Contains(StandIn.Screen, d => d.Text == "SetName");
            NotificationWindow.Complete(notice);
        }
    }
}
