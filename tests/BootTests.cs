using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    // 007's game-side start: the program starts RecoveryBootstrap with the command line of its mode, on the web server stand-in.
    public class BootTests : Run, IDisposable
    {
        readonly Server.WebServer web = Server.WebServer.Start(0);
        string Api { get { return "http://127.0.0.1:" + web.Port; } }

        // The program's start as the host runs it (client mode unless the switches say otherwise).
        void Start(params string[] switches)
        {
            // A new program has opened no shop page yet (a second one within 2 s is taken for a double click).
            typeof(RecoveryBootstrap).GetField("shopOpenedAt", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, -10f);
            Again("CCPickupRuntime.Runtime, CCPickupRuntime", "endpointOverrideResolved");   // nor read a ccpickup_test.cfg
            Host.Program.Open(Data);
            Host.Program.Start(new[] { "game" }.Concat(switches).ToArray(), web.Port);
        }

        void Menu()
        {
            Assert.True(Until(() => SceneManager.GetActiveScene().name == "MainMenu" && Drawn("Арена")));
        }

        // An API of the test's own on a free port (its root given out), answering each request as told.
        static System.Net.HttpListener OwnApi(Action<System.Net.HttpListenerContext> answer, out string root)
        {
            using (TcpListener free = new TcpListener(System.Net.IPAddress.Loopback, 0)) { free.Start(); root = "http://127.0.0.1:" + ((System.Net.IPEndPoint)free.LocalEndpoint).Port; }
            System.Net.HttpListener api = new System.Net.HttpListener();
            api.Prefixes.Add(root + "/");
            api.Start();
            System.Threading.Tasks.Task.Run(() =>
            {
                for (System.Net.HttpListenerContext c; (c = api.GetContext()) != null; c.Response.Close()) answer(c);
            });
            return api;
        }

        static bool Drawn(string text) { return StandIn.Screen.Any(d => d.Text != null && d.Text.Contains(text)); }
        static bool Logged(string text) { lock (StandIn.Logged) return StandIn.Logged.Any(l => l.Contains(text)); }

        // Runs frames of the given length (seconds of game time) until done() holds.
        static bool Run(Func<bool> done, float step, int frames)
        {
            for (int i = 0; i < frames && !done(); i++) { StandIn.Frame(step); System.Threading.Thread.Sleep(5); }
            return done();
        }

        public void Dispose()
        {
            StandIn.Reset();
            web.Stop();
        }

        [Fact] // -local-server starts the room server in place of the game, every scene behaviour switched off
        public void ServerModeStartsTheRoomServerInsteadOfTheGame()
        {
            Gui scene = new GameObject("Scene").AddComponent<Gui>();
            int port = FreeUdp();
            Start("-local-server", "-local-server-port", port.ToString(), "-local-master-port", (port + 1).ToString());
            Assert.True(Logged("local room server mode"));
            Assert.False(scene.enabled);
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<LocalRoomServer>());
            Assert.True(Until(() => Text(Path.Combine(Data, "room", "server.log")).Contains("listen 127.0.0.1:" + port + " ok=True")));
        }

        [Fact] // a client start on the local API opens a session and reaches the menu, where 013's menu and the arena button draw
        public void ClientStartOpensASessionAndReachesTheMenu()
        {
            Start("-local-player", "7");
            Assert.True(Logged("relay module off"));
            Assert.True(Logged("master host ") && Logged(" -> 127.0.0.1"));
            Assert.Equal("7".PadLeft(32, '0'), ie.ccid);
            Assert.Equal("7", RecoveryBootstrap.SessionId);
            Assert.StartsWith(Api, mp.MAIN_SERVER);
            Menu();
        }

        [Fact] // the API root is the one given, the site follows the switch, and a runtime switch of the API holds
        public void TheApiRootIsTheGivenOneUntilSwitched()
        {
            Start("-local-site", "http://127.0.0.1:9/");
            Assert.Equal(Api, RecoveryBootstrap.Argument("-local-api", ""));
            Assert.Equal("http://127.0.0.1:9", RecoveryBootstrap.Site());
            Assert.Equal(Api + "/api/game/banner?k=offerBanner", RecoveryBootstrap.LocalText("offerBanner"));
            RecoveryBootstrap.SwitchApi("http://127.0.0.1:8");
            Assert.Equal("http://127.0.0.1:8", RecoveryBootstrap.Argument("-local-api", ""));
            Assert.Equal(Api, RecoveryBootstrap.ApiGiven);
        }

        [Fact] // the login screen signs in through the site (device code), keeps the token and starts the session
        public void LoginThroughTheSiteKeepsTheTokenAndStartsTheSession()
        {
            string session = Path.Combine(Dir, "session.dat");
            Start("-local-login", "-local-session", session);
            Assert.True(Until(() => Drawn("ВОЙТИ ЧЕРЕЗ САЙТ")));
            Host.Program.Run("click ВОЙТИ ЧЕРЕЗ САЙТ");
            Assert.True(Until(() => Logged("OpenURL " + Api + "/api/account/device/approve")));
            string open;
            lock (StandIn.Logged) open = StandIn.Logged.Last(l => l.StartsWith("OpenURL ")).Substring(8);
            using (HttpClient browser = new HttpClient()) browser.GetAsync(open).Result.EnsureSuccessStatusCode();
            Assert.True(Run(() => Logged("logged in as"), 0.5f, 40));
            Assert.Equal(32, Text(session).Trim().Length);
            Assert.Equal(Text(session).Trim(), RecoveryBootstrap.SessionId);
            Menu();
        }

        [Fact] // a server fault on the saved session's check keeps the session and offers to try again
        public void AServerFaultKeepsTheSavedSession()
        {
            string session = Path.Combine(Dir, "session.dat");
            File.WriteAllText(session, "7".PadLeft(32, '0'));
            string root;
            using (OwnApi(c => c.Response.StatusCode = 503, out root))
            {
                Start("-local-login", "-local-session", session, "-local-api", root);
                Assert.True(Until(() => Drawn("Сервер не отвечает")));
            }
            Assert.True(File.Exists(session));
        }

        [Fact] // an API that gives a whole bank catalog (the stand-in's is too short for the size check) refreshes the installed one
        public void AWholeBankCatalogReplacesTheInstalledOne()
        {
            string file = Path.Combine(Dir, "CCGameUi", "bank-catalog.js"), whole = "Promise.resolve(" + new string(' ', 10000) + "{});";
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "Promise.resolve({});");
            string root;
            using (OwnApi(c => { if (c.Request.Url.AbsolutePath == "/api/game/bank/catalog.js") c.Response.OutputStream.Write(System.Text.Encoding.UTF8.GetBytes(whole)); }, out root))
            {
                Start("-local-api", root, "-local-player", "7");
                Assert.True(Until(() => Logged("bank catalog refreshed")));
            }
            Assert.Equal(whole, File.ReadAllText(file));
        }

        [Fact] // a newer version on the site is downloaded, checked and made ready for the next start
        public void ANewerVersionIsDownloadedForTheNextStart()
        {
            File.WriteAllText(Path.Combine(Dir, "cc-version.txt"), "0.0.1");
            string dir = RecoveryBootstrap.UpdateDir0();
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Start();
            Assert.True(Until(() => Logged("downloaded, installs at the next start")));
            string[] ready = File.ReadAllText(Path.Combine(dir, "ready.txt")).Split('\n');
            Assert.True(File.Exists(ready[1]));
            Directory.Delete(dir, true);
        }

        [Fact] // public site: the update fetcher downloads the installer in ranged pieces, checks it and makes it ready
        public void TheUpdateFetcherDownloadsFromThePublicSiteInPieces()
        {
            File.WriteAllText(Path.Combine(Dir, "cc-version.txt"), "0.0.1");
            string dir = RecoveryBootstrap.UpdateDir0();
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            string web0 = Environment.GetEnvironmentVariable("CC_WEB");
            Environment.SetEnvironmentVariable("CC_WEB", Api);
            try
            {
                Start("-local-site", RecoveryBootstrap.PublicSite);
                Assert.NotNull(UnityEngine.Object.FindObjectOfType<UpdateFetch>());
                Assert.True(Run(() => Logged("downloaded, installs at the next start"), 1f, 60));
                string[] ready = File.ReadAllText(Path.Combine(dir, "ready.txt")).Split('\n');
                Assert.True(File.Exists(ready[1]));
            }
            finally { Environment.SetEnvironmentVariable("CC_WEB", web0); if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }

        [Fact] // without a tunnel address the UDP probe decides for the direct path and the report says so
        public void TheTunnelStaysDirectWhenItHasNoAddress()
        {
            int port = FreeUdp();
            Start("-local-tunnel-probe", "127.0.0.1:" + port);
            Assert.Equal("direct", Tunnel.Mode);
            Assert.False(Tunnel.On);
            Assert.True(Logged("[tunnel] direct (udp probe 0/16 0/16)"));
            Assert.Contains("mode=direct&probe=0%2F16%200%2F16", Tunnel.PendingReport ?? "");
        }

        [Fact] // a banner is fetched once into the picture cache and served from the file after that
        public void BannersAreCachedOnDiskAndServedFromThere()
        {
            Start();
            string url = Api + "/api/game/banner?k=inviteBanner";
            RecoveryBootstrap.GzWWW(url);
            string file = Path.Combine(Dir, "cc-pics", "banner-inviteBanner");
            Assert.True(Until(() => File.Exists(file)));
            Assert.True(Logged("[pics] cached"));
            Assert.StartsWith("file:///", RecoveryBootstrap.GzWWW(url).url);
        }

        [Fact] // the arena button in the menu opens the arena screen with the tournament the API sends
        public void TheArenaButtonOpensTheArenaWithTheTournament()
        {
            Start();
            Menu();
            Host.Program.Run("click Арена");
            Assert.True(Until(() => Drawn("Турнир выходного дня") && !Drawn("Загружаем арену")));
            Host.Program.Run("click Районы");
            Assert.True(Until(() => Drawn("Война районов")));
        }

        [Fact] // -local-state writes the state file every second
        public void TheStateFileTellsTheScene()
        {
            string state = Path.Combine(Dir, "state.json");
            Start("-local-state", state);
            Menu();
            Assert.True(Run(() => Text(state).Contains("\"scene\":\"MainMenu\""), 0.5f, 10));
        }

        [Fact] // the screenshot tour captures the menu pages one by one
        public void TheScreenshotTourCapturesTheMenu()
        {
            string shots = Path.Combine(Dir, "tour");
            Start("-local-screenshot-tour", shots);
            Menu();
            Assert.True(Run(() => File.Exists(Path.Combine(shots, "1-menu-home.png")) && Directory.GetFiles(shots).Length >= 3, 0.5f, 80));
        }

        [Fact] // -local-open-tab opens the named menu tab
        public void AutomationOpensTheNamedTab()
        {
            Start("-local-open-tab", "Clan");
            Menu();
            Assert.True(Run(() => ip.MainMenuSelect == ip.a.Clan, 0.5f, 30));
        }

        [Fact] // a game request left unanswered for 12 s is asked again over the other address, which the run then keeps
        public void AStuckRequestIsAskedAgainOverTheOtherAddress()
        {
            TcpListener mute = new TcpListener(System.Net.IPAddress.Loopback, 0);
            mute.Start();
            try
            {
                Start("-local-api-alt", Api + "/");
                Menu();
                string got = null;
                x stuck = new x("http://127.0.0.1:" + ((System.Net.IPEndPoint)mute.LocalEndpoint).Port + "/api/game/player/info?ccid=1");
                stuck.OnComplete += delegate(object text, x r) { got = text as string; };
                Ajax.Request(stuck);
                Assert.True(Run(() => got != null, 1f, 30));
                Assert.Contains("Игрок", got);
                Assert.True(Logged("[load] no answer for 1"));
                Assert.Equal(Api, RecoveryBootstrap.Argument("-local-api", ""));
                Assert.StartsWith(Api, mp.MAIN_SERVER);
            }
            finally { mute.Stop(); }
        }

        [Fact] // the bank goes to the site (the in-game bank is not in this build), with the note on screen
        public void TheBankOpensOnTheSiteWithANote()
        {
            Start("-local-site", "http://127.0.0.1:9");
            Menu();
            Assert.True(RecoveryBootstrap.ShopRedirect("bank", null));
            Assert.True(Until(() => Logged("OpenURL http://127.0.0.1:9/kabinet?razdel=popolnit&from=game")));
            Assert.True(Logged("shop on the site without a ticket"));
            Assert.True(Until(() => Drawn("Открыли в браузере: game-portal.example/kabinet")));
        }

        [Fact] // the switch-account button (team accounts) asks once more, then forgets the session and restarts the game
        public void SwitchingTheAccountForgetsTheSession()
        {
            string session = Path.Combine(Dir, "session.dat");
            File.WriteAllText(session, new string('a', 32));
            Start("-local-team-ui", "-local-session", session);
            Menu();
            Assert.True(Until(() => Drawn("Сменить аккаунт")));
            Assert.Contains("Точно? Нажми ещё раз", Host.Program.Run("click Сменить аккаунт"));
            Host.Program.Run("click Точно? Нажми ещё раз");
            Assert.False(File.Exists(session));
            Assert.True(Logged("[account] switch: session forgotten, restarting"));
        }

        [Fact] // the offers on the menu's home page get clickable tiles; the third says it opens in the game
        public void OfferTilesSayWhereTheyOpen()
        {
            ActionPackageManager.PackageList.Clear();
            for (int i = 1; i <= 3; i++) ActionPackageManager.PackageList.Add(new ActionPackage { ID = i });
            try
            {
                Start();
                Menu();
                ip.MainMenuSelect = ip.a.Home;
                Assert.True(Until(() => StandIn.Screen.Count(d => d.Text == "на сайте") == 2 && Drawn("в игре")), string.Join("|", StandIn.Screen.Select(d => d.Kind + ":" + d.Text)));
            }
            finally { ActionPackageManager.PackageList.Clear(); }
        }

        [Fact] // the box QA tour opens each named tier through the normal sequence and counts the clicks
        public void TheBoxTourOpensEachTier()
        {
            Start("-local-box-test", "grey,gold");
            Menu();
            Assert.True(Run(() => Logged("[box] qa done"), 0.1f, 1200));
            Assert.True(Logged("[box] qa grey: burst at"));
            Assert.True(Logged("[box] qa gold: burst at"));
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<BoxLeakProbe>());
        }

        // The room server as its own program would run it (-local-server), then the client's start with the given switches
        // and the room server's ports.
        void ClientOfRoomServer(params string[] switches)
        {
            int port, master;
            using (UdpClient a = new UdpClient(0)) using (UdpClient b = new UdpClient(0))
            { port = ((System.Net.IPEndPoint)a.Client.LocalEndPoint).Port; master = ((System.Net.IPEndPoint)b.Client.LocalEndPoint).Port; }
            string[] ports = { "-local-server-port", port.ToString(), "-local-master-port", master.ToString() };
            Start(new[] { "-local-server" }.Concat(ports).ToArray());
            Assert.True(Until(() => Text(Path.Combine(Data, "room", "server.log")).Contains("listen 127.0.0.1:" + port + " ok=True")));
            Start(switches.Concat(ports).ToArray());
            Menu();
        }

        [Fact] // -local-auto-join connects to the room server on the given port and joins its arena room
        public void AutoJoinEntersARoomOnTheRoomServer()
        {
            ClientOfRoomServer("-local-auto-join");
            Assert.True(Until(() => Logged("] auto: JoinRoom") && SceneManager.GetActiveScene().name != "MainMenu", 20));
        }

        static CombatPlayer Me { get { return PlayerManager.Instance == null ? null : PlayerManager.Instance.LocalPlayer; } }
        static bool Playing { get { return Me != null && GameHUD.Instance.PlayerState == GameHUD.a.Spawn; } }

        [Fact] // in a team room the local fighter picks its team by its actor id and spawns on the room server in it
        public void AutoSpawnPicksATeamAndSpawns()
        {
            ClientOfRoomServer("-local-auto-join", "-local-auto-spawn", "-local-auto-room", "Local Arena TDM");
            Assert.True(Until(() => Playing, 20));
            Assert.Equal(ii.a.TeamDeathMatch, PlayerManager.Instance.RoomSettings.GameMode);
            Assert.Equal(Me.playerID % 2 == 0 ? 2 : 1, Me.Team);
            Assert.True(Logged("] auto: team select " + Me.Team));
        }

        [Fact] // the spawned local fighter walks in a circle
        public void AutoWalkDrivesTheSpawnedFighter()
        {
            ClientOfRoomServer("-local-auto-join", "-local-auto-walk");
            Assert.True(Until(() => Playing, 20));
            Vector3 at = Me.transform.position;
            Assert.True(Until(() => (Me.transform.position - at).magnitude > 1f));
        }

        [Fact] // a bot joins, spawns, takes the weapon of its slot and goes its way
        public void TheBotPlays()
        {
            ClientOfRoomServer("-local-bot", "-local-bot-slots", "2");
            Assert.True(Until(() => Playing, 20));
            Assert.True(Until(() => Me.ShotController.CurrentWeapon == Me.ShotController.ei[2] && Me.ShotController.ei[2] != null));
            Vector3 at = Me.transform.position;
            Assert.True(Until(() => (Me.transform.position - at).magnitude > 1f));
        }

        [Fact] // -local-measure logs the local fighter's controller geometry once in a battle
        public void MeasureLogsTheFighter()
        {
            Start("-local-measure");
            Menu();
            Host.Program.Run("battle enter");
            Assert.True(Run(() => Logged("] measure: cc.height="), 0.5f, 10));
        }

        [Fact] // entering the menu re-themes the game's skins, unless the classic look is asked for
        public void TheMenuIsReThemed()
        {
            Start();
            Menu();
            Assert.True(Regex.IsMatch(string.Join("\n", StandIn.Logged), "theme: [1-9][0-9]* skins"));
        }

        [Fact] // a lobby connection lost in the menu comes back by itself once the server is there again
        public void TheLobbyReconnectsInTheMenu()
        {
            ClientOfRoomServer("-local-auto-join", "-local-auto-menu");
            Assert.True(Until(() => js.Connection != null && js.Connection.Connected && MainNetworkController.Instance.RoomList.Count > 0));
            UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectOfType<LocalRoomServer>().gameObject);
            Assert.True(Until(() => Logged("[lobby] lost in the menu"), 20));
            new GameObject(nameof(LocalRoomServer)).AddComponent<LocalRoomServer>();   // the room server's program, started again
            Assert.True(Until(() => Logged("[lobby] reconnect try 1 to 127.0.0.1") && Logged("[lobby] back after"), 30));
        }

        [Fact] // -local-film films the screen while the on file is there
        public void FilmModeCapturesWhileSwitchedOn()
        {
            string film = Path.Combine(Dir, "film");
            Directory.CreateDirectory(film);
            typeof(LobbyKeeper).GetField("filmLooked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            Start("-local-film", film);
            Menu();
            File.WriteAllText(Path.Combine(film, "on"), "");
            Assert.True(Run(() => File.Exists(Path.Combine(film, "f0003-MainMenu.png")), 0.1f, 20));
            File.Delete(Path.Combine(film, "on"));
            Run(() => false, 0.1f, 10);
            int n = Directory.GetFiles(film, "*.png").Length;
            Run(() => false, 0.1f, 10);
            Assert.Equal(n, Directory.GetFiles(film, "*.png").Length);
        }

        [Fact] // -local-record films a battle into numbered frames, the audio and a done note
        public void TheRecorderFilmsABattle()
        {
            string film = Path.Combine(Dir, "film");
            Start("-local-record", film, "-local-record-sec", "5", "-local-record-fps", "5");
            Menu();
            Host.Program.Run("battle enter");
            Assert.True(Run(() => File.Exists(Path.Combine(film, "done.txt")), 0.1f, 200));
            Assert.True(Directory.GetFiles(film, "*.jpg").Length >= 10);
            Assert.True(File.Exists(Path.Combine(film, "audio.wav")));
        }

        [Fact] // the bot camera answers both ray tests in a battle
        public void BotCamAnswersBothRayTests()
        {
            string rays = Path.Combine(Dir, "rays.txt"), rays2 = Path.Combine(Dir, "rays2.txt");
            File.WriteAllText(rays, "0 1 0 0 1 10\n");
            File.WriteAllText(rays2, "0 1 0 0 1 10\n0 1 0 10 1 0\n");
            Start("-local-botcam", Path.Combine(Dir, "cam"), "-local-raytest", rays, "-local-raytest2", rays2, "-local-botcam-map", "none");
            Menu();
            Host.Program.Run("battle enter");
            Assert.True(Run(() => File.Exists(rays + ".client") && File.Exists(rays2 + ".client"), 0.5f, 30));
            Assert.Equal("1", File.ReadAllText(rays + ".client").Trim());
            Assert.Equal(2, File.ReadAllLines(rays2 + ".client").Length);
        }

        // Where a camera stands while it renders (between the pre-cull and post-render callbacks).
        public sealed class Seen : MonoBehaviour { public Vector3 At; void OnPreRender() { At = transform.position; } }

        [Fact] // the death camera is pulled in front of a wall while it renders, and put back after
        public void TheDeathCameraIsKeptOutOfWalls()
        {
            Start();
            Menu();
            Host.Program.Run("battle enter");
            GameObject body = new GameObject("Body");
            GameObject anchor = new GameObject("Holder");
            anchor.transform.SetParent(body.transform, false);
            GameObject eye = new GameObject("DeathCamera");
            eye.transform.SetParent(anchor.transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.5f, -6f);
            eye.AddComponent<Camera>();
            eye.AddComponent<TPSCamera>();
            Seen seen = eye.AddComponent<Seen>();
            GameObject wall = new GameObject("Wall");
            wall.AddComponent<BoxCollider>().size = new Vector3(10f, 10f, 0.5f);
            wall.transform.position = new Vector3(0f, 1.5f, -3f);
            StandIn.Frame();
            Assert.True(seen.At.z > -3f && seen.At.z < -2f, "rendered at " + seen.At);
            Assert.Equal(new Vector3(0f, 1.5f, -6f), eye.transform.localPosition);
        }

        [Fact] // the first hip shot with a sniper rifle shows the hint once and remembers it
        public void TheFirstHipShotWithASniperRifleShowsTheHint()
        {
            Start();
            Menu();
            Host.Program.Run("battle enter");
            ShotController.Instance.ei[2] = new cn { Type = (mm)10 };
            ShotController.Instance.SetWeapon(2);
            Host.Program.Run("press Mouse0");
            Assert.Contains("Снайперская винтовка точна только в прицеле", Host.Program.Run("release Mouse0"));
            Assert.Equal(1, PlayerPrefs.GetInt("cc_sniper_hint", 0));
            Run(() => false, 0.5f, 12);
            Assert.False(Drawn("Снайперская винтовка"));
        }

        [Fact] // -local-tile-test opens the cases page the way a tile does (the bank's own, where the overlay can't show); -local-share-test calls the share
        public void TheDiagnosticsOpenTheCasesPageAndShare()
        {
            Start("-local-tile-test", "-local-share-test");
            Menu();
            Assert.True(Run(() => Drawn("Открыть · 400 КБ"), 0.5f, 30));
            Assert.True(Run(() => Logged("[share] test call done"), 0.5f, 40));
        }

        [Fact] // the battle HUD shows only the ping, the UDP probe's round trip, in place of the game's debug lines
        public void TheBattleHudShowsOnlyTheProbesPing()
        {
            using (UdpClient echo = new UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0)))
            {
                echo.BeginReceive(Echo, echo);
                Start("-local-tunnel-probe", "127.0.0.1:" + ((System.Net.IPEndPoint)echo.Client.LocalEndPoint).Port);
            }
            Assert.True(Tunnel.PingMs >= 50, "ping " + Tunnel.PingMs);
            Menu();
            Host.Program.Run("battle enter");
            GameHUDFPS.get_Instance().SetDebugLine("debug line", 0);
            string hud = Host.Program.Run("frames 1");
            Assert.Contains("Пинг: " + Tunnel.PingMs + " мс", hud);
            Assert.DoesNotContain("debug line", hud);
        }

        // A probe's echo, 50 ms late.
        static void Echo(IAsyncResult r)
        {
            UdpClient echo = (UdpClient)r.AsyncState;
            System.Net.IPEndPoint from = null;
            try { byte[] b = echo.EndReceive(r, ref from); b[4] = 0x45; echo.BeginReceive(Echo, echo); System.Threading.Thread.Sleep(50); echo.Send(b, b.Length, from); }
            catch (Exception) { }
        }

        [Fact] // a window that loses focus frees the cursor, and the battle's cursor lock waits until focus is back
        public void LosingFocusFreesTheCursorUntilFocusIsBack()
        {
            Start();
            Menu();
            Host.Program.Run("battle enter");
            try
            {
                GameHUD.HideCursor();
                Assert.True(Screen.lockCursor);
                Host.Program.Run("focus off");
                Assert.False(Screen.lockCursor);
                Assert.True(Cursor.visible);
                Assert.False(RecoveryBootstrap.CursorAllowed());
                GameHUD.HideCursor();
                Assert.False(Screen.lockCursor);
                Host.Program.Run("focus on");
                GameHUD.HideCursor();
                Assert.True(Screen.lockCursor);
            }
            finally { Host.Program.Run("focus on"); Screen.lockCursor = false; }
        }

        [Fact] // a clan's answer takes its row's place in the clan list; a join answer asks for the clan again
        public void ClanAnswersReplaceTheRowAndAJoinReloads()
        {
            Start("-local-player", "7");
            cf.IsSearchResult = false;
            cf.SelectedClanList.Clans.Clear();
            cf.SelectedClanList.Clans.Add(new bw { ClanID = 5, Name = "Old" });
            cf.Instance.OnInit("{\"clan\":{\"id\":5,\"founder\":1,\"name\":\"New\",\"tag\":\"NW\",\"level\":2,\"exp\":0,\"members\":3,\"money\":0}}", null);
            Assert.Same(cf.SelectedClan, cf.SelectedClanList.Clans.Single());
            cf.Join(5);
            Func<x[]> pending = () => ((IDictionary)typeof(Ajax).GetField("dd", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Ajax.Instance)).Values.Cast<x>().ToArray();
            x join = pending().Single(r => r.Url.EndsWith("&clan=5"));
            join.dl("{\"id\":5,\"result\":true}", join);   // the web server's join answer
            Assert.Contains(pending(), r => r.Url == mp.CLAN_GET_URL && r.dl.Target == cf.Instance);
            cf.SelectedClanList.Clans.Clear();
        }

        [Fact] // the results' share button saves the result screenshot among the player's pictures and says so
        public void TheResultsShareButtonSavesTheScreenshot()
        {
            string pictures = Environment.GetEnvironmentVariable("XDG_PICTURES_DIR");
            Directory.CreateDirectory(Path.Combine(Dir, "Pictures"));
            Environment.SetEnvironmentVariable("XDG_PICTURES_DIR", Path.Combine(Dir, "Pictures"));
            try
            {
                Start();
                Menu();
                Host.Program.Run("battle enter");
                Host.Program.Run("event 92");
                Host.Program.Run("click Share");
                Assert.True(Until(() => Drawn("Снимок итогов сохранён")));
                Assert.Single(Directory.GetFiles(Path.Combine(Dir, "Pictures"), "итоги-*.png", SearchOption.AllDirectories));
            }
            finally { Environment.SetEnvironmentVariable("XDG_PICTURES_DIR", pictures); }
        }

        [Fact] // the friends page's invite button opens the site's friends page
        public void TheInviteButtonOpensTheFriendsPageOnTheSite()
        {
            Start("-local-site", "http://127.0.0.1:9");
            Menu();
            ip.MainMenuSelect = ip.a.Rating;
            Assert.True(Until(() => Drawn("InviteFriends")));
            Host.Program.Run("click InviteFriends");
            ip.MainMenuSelect = ip.a.Home;
            Assert.True(Logged("OpenURL http://127.0.0.1:9/kabinet?razdel=druzya&from=game"));
        }

        [Fact] // the game's text lookup gives the clan level rule in Russian and a banner key as the banner's address on the API
        public void TheTextLookupGivesTheClanRuleAndTheBannerAddress()
        {
            Start();
            Func<string, string> text = k => (string)Type.GetType("LanguageManager, Assembly-CSharp").GetMethod("GetText").Invoke(null, new object[] { k });
            Assert.Equal("Создать клан можно с 10 уровня", text("You need to be at leat at level 30 to create the clan"));
            Assert.Equal(Api + "/api/game/banner?k=inviteBanner", text("inviteBanner"));
        }
    }
}
