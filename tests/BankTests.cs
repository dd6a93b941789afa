using System;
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
            RecoveryBootstrap.Continue(Ccid);   // the game's start, once the player signed in
            StandIn.Frames(3);
            ClearBan();
        }

        public void Dispose()
        {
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
        string PaymentLog() { return Text(Path.Combine(Dir, "ccbank_payment.log")); }
        // The account the game's requests name: its credential as the game keeps it.
        Server.Account Player() { lock (web.State) return web.State.Account(ie.ccid); }

        static bool Banned() { return (bool)typeof(BanNotice).GetProperty("IsForced", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null); }

        // The plate stays up once raised; a notice file saying enabled=0 takes it down, as the operator would.
        void ClearBan()
        {
            string file = Path.Combine(Data, "ccban_notice.txt");
            File.WriteAllText(file, "enabled=0\n");
            Gui.Draw = () => BanNotice.DrawIfNeeded();
            new GameObject("GameScreen").AddComponent<Gui>();
            For(() => !Banned(), 30f);
            File.Delete(file);
            StandIn.Frames(2);
        }

        // The overlay as 007's arena button reaches it, and the page's requests as the page would send them.
        static BankOverlay Overlay()
        {
            return (BankOverlay)typeof(BankOverlay).GetMethod("Ensure", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
        }

        static void Page(BankOverlay overlay, string request)
        {
            typeof(BankOverlay).GetMethod("SendEconomyRequest", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(overlay, new object[] { request });
        }

        [Fact] // job 1: the game's bank button; without the browser host the in-game bank cannot show it, the site opens it
        public void BankButtonWithoutTheBrowserHostOpensTheBankOnTheSite()
        {
            BankOverlay.OpenBank();
            Assert.True(Said("off-screen CEF host is missing"));
            Assert.True(For(() => Said("OpenURL") && Said("kabinet%3Frazdel%3Dpopolnit"), 5f));
            Assert.False(OffscreenOverlay.IsBankVisible);
        }

        [Fact] // job 2: a browser host that cannot be started leaves the game's screen free (no blocking window)
        public void AHostThatCannotStartLeavesTheScreenFree()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "CCGameUi"));
            File.WriteAllText(Path.Combine(Dir, "CCGameUi", "ContraCity.UIHost.exe"), "");
            BankOverlay.OpenBank();
            StandIn.Frames(2);
            Assert.True(Said("failed to start off-screen CEF host"));
            Assert.False(OffscreenOverlay.IsBankVisible);
            Assert.DoesNotContain(StandIn.Screen, d => d.Kind == "Window");
        }

        [Fact] // job 3: a page's exchange of donate points goes to the server and its answer comes back
        public void ExchangeOfDonatePointsIsCarriedOutByTheServer()
        {
            BankOverlay overlay = Overlay();
            StandIn.Frame();
            Server.Account me = Player();
            Assert.NotNull(me);
            int kb;
            lock (web.State) { me.Dp = 10; kb = me.Kb; }
            Page(overlay, "{\"operation\":\"convert\",\"operation_id\":\"op-1\",\"amount_dp\":3}");
            Assert.True(For(() => PaymentLog().Contains("economy response received operation=convert"), 5f));
            lock (web.State) { Assert.Equal(7, me.Dp); Assert.Equal(kb + 300, me.Kb); }
        }

        [Fact] // job 4: a purchase from the page asks the server for an order; billing answers unpaid, so no payment page opens
        public void PurchaseWithoutPaymentOpensNoPaymentPage()
        {
            Overlay();
            typeof(BankOverlay).GetMethod("SendPurchaseIntent", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { 1 });
            Assert.True(Said("purchase intent sent kind=bank slot=0"));
            Assert.True(For(() => Said("payment order id was not returned"), 5f));
            Assert.False(Said("OpenURL"));
        }

        [Fact] // job 5: the orders sync publishes the server's balance, and drops an order the server does not hold
        public void OrdersSyncDropsAnOrderTheServerDoesNotHold()
        {
            BankOverlay overlay = Overlay();
            typeof(BankOverlay).GetMethod("BeginPaymentTracking", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(overlay, new object[] { new string('a', 48) });
            Assert.True(For(() => PaymentLog().Contains("payment status received status=UNPAID"), 5f));
            Assert.True(For(() => PaymentLog().Contains("payment orders synced pending_count=0"), 5f));
            Assert.Contains("authoritative payment balance published dp=0 kb=" + Player().Kb, PaymentLog());
        }

        [Fact] // job 6: after a bank purchase changed the money, the game's account is refreshed
        public void BankPurchaseRefreshesTheGamesAccount()
        {
            BankOverlay overlay = Overlay();
            StandIn.Frame();
            lock (web.State) Player().Dp = 1000;
            Page(overlay, "{\"operation\":\"bank_purchase\",\"operation_id\":\"op-2\",\"offer_id\":\"" + Offer() + "\"}");
            Assert.True(For(() => PaymentLog().Contains("social lite refresh invoked with inventory"), 5f));
        }

        // The first offer of the bank's catalog.
        string Offer()
        {
            FieldInfo offers = typeof(Server.WebServer).Assembly.GetType("Server.Routes").GetField("Offers", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            return ((string[][])offers.GetValue(null))[0][0];
        }

        [Fact] // job 7: with the server gone, an economy request is tried three times and the page gets a failure answer
        public void UnansweredEconomyRequestEndsInAFailureAnswer()
        {
            BankOverlay overlay = Overlay();
            StandIn.Frame();
            web.Stop();
            Page(overlay, "{\"operation\":\"state\"}");
            Assert.True(For(() => PaymentLog().Contains("economy response received operation=state"), 5f));
            Assert.Contains("bank-net lane=0 attempt 3 ended", PaymentLog());
        }

        [Fact] // job 8: a ban message from the game's auth error raises the plate; a notice file raises it and its removal drops it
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

        [Fact] // job 9: the ban watchdog polls the server's auth check and raises the plate for a banned player
        public void WatchdogRaisesThePlateForAPlayerTheServerBanned()
        {
            Assert.True(For(() => Player() != null, 5f));
            lock (web.State) web.State.Bans[Player().Uid] = new Server.Ban { Reason = "wallhack" };
            Assert.True(For(Banned, 12f));
            StandIn.Frame();
            Assert.Contains(StandIn.Screen, d => d.Text == "ПРИЧИНА : WALLHACK");
        }

        [Fact] // job 10: without the browser host the plate is drawn by IMGUI over the whole screen
        public void PlateIsDrawnByImguiWithoutTheBrowserHost()
        {
            BanNotice.ShowFromMessage("ban=1|reason=toxic|until=2031-05-05");
            StandIn.Frame();
            Assert.Contains(StandIn.Screen, d => d.Kind == "Texture" && d.Rect.width == Screen.width && d.Rect.height == Screen.height);
            Assert.Contains(StandIn.Screen, d => d.Text == "ВЫ ЗАБАНЕНЫ !");
            Assert.Contains(StandIn.Screen, d => d.Text == "ПРИЧИНА : TOXIC");
            Assert.Contains(StandIn.Screen, d => d.Text == "СРОК БАНА : 2031-05-05");
        }

        [Fact] // job 11: while the game's options popup is open, clicks do not reach the widgets behind it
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

        // A game notification, in the shape UiSafety reads.
        class Notice
        {
            public int get_NType() { return 3; }
            public string get_Title() { return "Новое достижение"; }
            public string get_Message() { return "Снайпер"; }
            public string get_ButtonText() { return "OK"; }
        }

        [Fact] // job 12: the same notification is shown once until it is closed
        public void SameNotificationIsShownOnceUntilClosed()
        {
            Notice first = new Notice(), again = new Notice();
            Assert.True(UiSafety.TryRegisterNotification(first));
            Assert.False(UiSafety.TryRegisterNotification(again));
            UiSafety.ReleaseNotification(first);
            Assert.True(UiSafety.TryRegisterNotification(again));
            UiSafety.ReleaseNotification(again);
        }

        [Fact] // job 13: an ability is bought once at a time, its URL names its level, and the answer sets the game's money
        public void AbilityPurchaseIsGuardedAndItsAnswerSetsTheMoney()
        {
            p ability = new p { AbilityID = 7, Level = 2 };
            Assert.True(UiSafety.TryBeginOperation(ability));
            Assert.False(UiSafety.TryBeginOperation(new p { AbilityID = 7, Level = 2 }));
            x request = new x(UiSafety.BuildAbilityPurchaseUrl("http://127.0.0.1/ability?id=7", ability), false, ability, x.a.Q);
            Assert.EndsWith("&l=2", request.Url);
            Assert.True(UiSafety.CompleteAbilityRequest("{\"result\":true,\"vcur\":4321}", request));
            Assert.Equal(4321, ie.Money);
            Assert.True(UiSafety.TryBeginOperation(ability));
            UiSafety.EndOperationFromRequest(request);
            Assert.True(UiSafety.TryBeginOperation(ability));
            UiSafety.EndOperationFromRequest(request);
        }

        [Fact] // job 14: a popup opening captures the screen behind it and shows it until the popup closes
        public void PopupOpeningFreezesTheScreenBehindIt()
        {
            bool committed = false;
            Gui.Draw = () => { if (UiSafety.PumpPopupVisibility()) committed = true; };
            UiSafety.RequestPopupVisibility(true);
            StandIn.Frames(2);
            Assert.True(committed);
            Assert.True(Said("[UiSnapshot] captured " + Screen.width + "x" + Screen.height));
            Assert.NotNull(GameObject.Find("CCUiSnapshotOverlay").GetComponent<Camera>());
            UiSafety.DrawPopupSnapshotOverlay();
            Assert.True(Said("[UiSnapshot] camera overlay drawing"));
            UiSafety.PopupVisibilityCommitted(false);
        }

        [Fact] // job 15: the window helpers draw a popup window, or its content in place, on top of the game
        public void WindowHelpersDrawThePopup()
        {
            int drawn = 0;
            Gui.Draw = () =>
            {
                UiSafety.SnapshotWindow(5, new Rect(10, 10, 200, 100), id => { drawn++; GUILayout.Label("inside"); }, "Popup", null);
                UiSafety.StableWindow(6, new Rect(300, 10, 200, 100), id => { drawn++; GUILayout.Label("stable"); }, "", null);
            };
            StandIn.Frame();
            Assert.Contains(StandIn.Screen, d => d.Kind == "Window" && d.Text == "Popup");
            Assert.Contains(StandIn.Screen, d => d.Text == "inside");
            Assert.Contains(StandIn.Screen, d => d.Text == "stable");
            Assert.True(drawn > 0);
        }
    }
}
