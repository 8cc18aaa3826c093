/*
 * Runs each plugin job end to end by starting whole game processes through Pc, typing menu and
 * panel commands into them, and waiting for the log lines each job must print. The helpers
 * OpenLanPage, Host and Join encode the order a player follows: the LAN page must exist before it
 * is clicked, and a joiner must have found the host before it dials. Tests with two PCs start both
 * first, then host on one and join on the other, so discovery has time to run. Timeouts longer
 * than the default cover steps that wait on network timeouts inside the game.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace RoundsLanPhoton.Tests
{
    /// The jobs of the plugin, each run as a player runs it: the stand-in game per PC, inside the stand-in LAN.
    public class JobTests
    {
        /// <summary>
        /// Waits for the page to be added before clicking, because a click sent earlier finds no
        /// LAN button and the later HOST or JOIN would go nowhere; the typed text becomes the room
        /// name.
        /// </summary>
        static void OpenLanPage(Pc pc, string room)
        {
            pc.WaitFor("native menu: added the 'LAN' page");
            pc.Send("click LAN");
            pc.Send("type " + room);
        }

        /// <summary>
        /// Returns only once the game reports the room as created with this PC as master, so a
        /// later Join has a room to find.
        /// </summary>
        static void Host(Pc pc, string room)
        {
            OpenLanPage(pc, room);
            pc.Send("click HOST");
            pc.WaitFor("host -> OK: room '" + room + "' on 127.0.0.1:5055, you are the master");
        }

        /// <summary>
        /// The joiner first waits until discovery has picked up the host's LAN address; joining
        /// earlier would dial the default local address and fail, as Recovery_JoinWithNoHostFails
        /// shows.
        /// </summary>
        static void Join(Pc pc, string room)
        {
            pc.WaitFor(@"using the discovered server 10\.77\.0\.1:5055");
            OpenLanPage(pc, room);
            pc.Send("click JOIN");
        }

        /// <summary>
        /// Starts with an empty config so every entry is written with its default, then proves the
        /// file is read back by editing one value and restarting.
        /// </summary>
        [Fact]
        public void Start_WritesEveryEntryAndReadsAnEditBack()
        {
            using var pc = new Pc("pc1");
            pc.Start();
            // The banner reports the defaults in one line: plugin enabled, the local server
            // address, redirects only for LAN sessions and the number of patches applied.
            pc.WaitFor(@"ROUNDS LAN Photon 0\.8\.0 \| enabled=True server=127\.0\.0\.1:5055 \| redirect=only a LAN host or join \| harmony patches=5");
            pc.WaitFor("config file: " + pc.ConfigPath);
            pc.WaitFor("recon: done");
            pc.WaitFor(@"discovery started \(listener\) on udp/47777");
            // Quitting first lets the game finish writing the config file before it is read.
            pc.Quit();
            var cfg = File.ReadAllText(pc.ConfigPath);
            // Each key is matched with a leading newline and " = " so it must start its own line
            // and cannot be matched inside a longer key name.
            foreach (var key in new[] { "Enabled", "RedirectGameConnects", "Address", "Port", "AppIdRealtime", "ForceGpBinaryV16", "SerializationProtocol", "EnforceEverySeconds",
                "ReconDump", "ReconTypeFilters", "Mode", "TimeoutSeconds", "AdvertiseAddress", "ToggleKey", "Width", "ShowOnStart", "Style", "ShowButton",
                "ServerPath", "AutoHostRoom", "SelfTest", "AutoHostDelaySeconds" })
                Assert.Contains("\n" + key + " = ", cfg);
            // Two sections both have a Port entry; matching the description and default pins this
            // one as the discovery port.
            Assert.Contains("## UDP port used for discovery. Must be the same on every machine.\n# Default value: 47777\nPort = 47777", cfg);

            // Start clears the old output, so the wait below can only match the restarted game,
            // and the 1 s in the message shows the edited timeout was used rather than the
            // default.
            File.WriteAllText(pc.ConfigPath, cfg.Replace("TimeoutSeconds = 15", "TimeoutSeconds = 1"));
            pc.Start();
            pc.WaitFor("no Photon server answered on udp/47777 within 1s", 10);
        }

        [Fact]
        public void Discovery_OtherPcsMoveToTheHostingPc()
        {
            // pc2 starts first with a 30 s discovery timeout so it is already listening when pc1
            // begins advertising in host mode.
            using var pc2 = new Pc("pc2", ("Discovery.TimeoutSeconds", "30"));
            pc2.Start();
            using var pc1 = new Pc("pc1", ("Discovery.Mode", "host")).Start();
            pc1.WaitFor("this machine advertises itself as the Photon server: 10.77.0.1:5055");
            pc2.WaitFor(@"using the discovered server 10\.77\.0\.1:5055", 15);
            // The discovered address is saved into the config file, not only used in memory.
            Assert.Contains("Address = 10.77.0.1", File.ReadAllText(pc2.ConfigPath));
            OpenLanPage(pc2, "r1");
            // The page text is read after a pause so it has time to show the discovery result.
            Thread.Sleep(1500);
            Assert.Contains("HOST FOUND ON YOUR NETWORK: 10.77.0.1", pc2.Screen());
        }

        [Fact]
        public void Host_InstallsTheServerAndCreatesTheRoom()
        {
            // Hosting installs the bundled server into the PC's own LocalAppData folder, writes
            // its config with the LAN address as the external game-server address, and then
            // switches discovery from listening to sending beacons.
            using var pc = new Pc("pc1").Start();
            Host(pc, "r1");
            var luxon = Path.Combine(pc.Folder, "LocalAppData", "RoundsLan", "luxon");
            pc.WaitFor("installed the bundled server to " + Path.Combine(luxon, "luxon_server.exe"));
            Assert.Contains("external_address: 10.77.0.1:5056", File.ReadAllText(Path.Combine(luxon, "config.yml")));
            Assert.Contains("game: 127.0.0.1", File.ReadAllText(Path.Combine(luxon, "luxon.log")));
            pc.WaitFor("discovery started \\(beacon\\)");
        }

        [Fact]
        public void Join_TwoPlayersInTheHostsRoom()
        {
            using var pc1 = new Pc("pc1").Start();
            using var pc2 = new Pc("pc2").Start();
            // The joiner confirms both that it joined the host's room as a non-master and that the
            // room then holds two players.
            Host(pc1, "r1");
            Join(pc2, "r1");
            pc2.WaitFor("join -> OK: joined 'r1' on 10.77.0.1:5055, master is the other player");
            pc2.WaitFor("players=2");
        }

        [Fact]
        public void Leave_RestartsTheNetworkAndPutsTheGameBack()
        {
            using var pc1 = new Pc("pc1").Start();
            using var pc2 = new Pc("pc2").Start();
            Host(pc1, "r1");
            Join(pc2, "r1");
            pc2.WaitFor("join -> OK");
            // BACK then LAN reopens the LAN page from wherever the join left the menu, so LEAVE
            // can be clicked.
            pc2.Send("click BACK");
            pc2.Send("click LAN");
            pc2.Send("click LEAVE");
            // Leaving goes through the game's own network restart; the menu is rebuilt, the LAN
            // page added again, the game's saved connection settings put back, the session ended
            // and the game set offline, in that order of log lines.
            pc2.WaitFor("asked the game to leave the room \\(NetworkRestart\\)");
            pc2.WaitFor("native menu: the menu was rebuilt, adding LAN again");
            pc2.WaitFor("restored the game's own settings: Server=\\(empty\\) Port=0 UseNameServer=True AppId=rounds-cloud-app-id");
            pc2.WaitFor("LAN session ended \\(the player asked to leave\\)");
            pc2.WaitFor("SetOfflineMode: the game is offline");
            // The host must also log this event line, showing it saw the other player go.
            pc1.WaitFor("ev 255 252=1");
        }

        [Fact]
        public void Recovery_EmptyNameIsRefusedAndFailedJoinsPutTheGameBack()
        {
            using var pc = new Pc("pc1").Start();
            // F8 opens the panel; typing nothing empties its room field, so the join is refused
            // before anything is changed and no settings snapshot is taken.
            pc.Send("key F8");
            pc.Send("type ");
            pc.Send("click Join LAN");
            pc.WaitFor("join lan -> FAILED: the room name is empty");
            Assert.DoesNotContain("saved the game's own settings", pc.Log);

            Host(pc, "r1");
            using var pc2 = new Pc("pc2").Start();
            // Joining a room name that nobody hosts is rejected by the server; the join then times
            // out, the session ends as failed and the game's settings are restored.
            Join(pc2, "nowhere");
            pc2.WaitFor("op 226 'nowhere' failed: no room named nowhere");
            pc2.WaitFor("join -> FAILED: join was sent, but no room opened", 30);
            pc2.WaitFor("LAN session ended \\(the LAN attempt failed\\)");
            Assert.Contains("restored the game's own settings", pc2.Log);

            // A failed attempt must not block a new one: the same PC then joins the real room.
            pc2.Send("click BACK");
            pc2.Send("click LAN");
            pc2.Send("type r1");
            pc2.Send("click JOIN");
            pc2.WaitFor("join -> OK");
            // The mark limits the next waits to lines written after the host quits, so nothing
            // from the earlier failed session can satisfy them.
            int mark = pc2.Mark;
            // Quitting the host takes the room away, and the joiner must notice this and end its
            // session on its own.
            pc.Quit();
            pc2.WaitFor("the LAN room is gone and the client is idle", 30, mark);
            pc2.WaitFor("LAN session ended \\(the LAN room ended\\)", 10, mark);
        }

        [Fact]
        public void Recovery_JoinWithNoHostFails()
        {
            // With no host on the network and no discovery result, the join dials the default
            // configured address, gets no answer and still restores the game's settings.
            using var pc = new Pc("pc2").Start();
            OpenLanPage(pc, "r1");
            pc.Send("click JOIN");
            pc.WaitFor("join -> FAILED: no answer from 127.0.0.1:5055", 30);
            pc.WaitFor("restored the game's own settings");
        }

        [Fact]
        public void Redirect_OnlyInASessionOrInTheOldMode()
        {
            // With the plugin disabled, the game's own connect tries to reach a name server that
            // does not exist, hosting fails, and no applied line is ever logged because nothing
            // was redirected.
            using (var off = new Pc("pc1", ("General.Enabled", "false")).Start())
            {
                off.Send("click ONLINE");
                OpenLanPage(off, "r1");
                off.Send("click HOST");
                off.WaitFor("ConnectUsingSettings: no name server can be reached here", 20);
                off.WaitFor("host -> FAILED", 30);
                Assert.DoesNotContain("applied (", off.Log);
            }
            // With RedirectGameConnects on, even a plain ONLINE click outside any LAN session is
            // redirected by the connect prefix, using the configured app id and the V16 protocol.
            using var always = new Pc("pc1", ("General.RedirectGameConnects", "true"), ("Server.AppIdRealtime", "lan-app"), ("Server.SerializationProtocol", "V16")).Start();
            always.WaitFor("redirect=every connect \\(0.7.0 mode\\)");
            always.Send("click ONLINE");
            always.WaitFor("applied \\(prefix BeforeConnect\\): Server=127.0.0.1 Port=5055 UseNameServer=false AppId=lan-app");
            always.WaitFor("connecting to the master at 127.0.0.1:5055 \\(GpBinaryV16\\)");
        }

        [Fact]
        public void LanPage_IsOnTheMainMenu()
        {
            using var pc = new Pc("pc1").Start();
            pc.WaitFor("native menu: added the 'LAN' page under UI_MainMenu/Canvas/ListSelector/Main");
            // The LAN entry must sit between LOCAL and QUIT, and the page shows the default room
            // name and its three buttons.
            Assert.Contains("[ONLINE]\n  [LOCAL]\n  [LAN]\n  [QUIT]", pc.Screen());
            pc.Send("click LAN");
            Assert.Contains("== menu page: LAN\n  NO HOST FOUND YET. ONE PC PRESSES HOST, THE OTHERS JOIN\n  ROOM NAME: [rounds-lan]\n  [HOST]\n  [JOIN]\n  [LEAVE]\n  SAME ROOM NAME ON EVERY PC", pc.Screen());
            // An empty entry after "r1" must not clear the room name, since hosting still uses
            // 'r1'.
            pc.Send("type r1");
            pc.Send("type ");
            pc.Send("click HOST");
            pc.WaitFor("native menu: host -> OK: room 'r1'");
        }

        [Fact]
        public void LanPage_WithoutUnboundLibThePanelComesBack()
        {
            using var pc = new Pc("pc1");
            // An empty BepInEx plugins folder is made before the start; the long wait covers the
            // time the plugin spends before it gives up on the menu page and falls back to the
            // panel.
            Directory.CreateDirectory(Path.Combine(pc.Folder, "BepInEx", "plugins"));
            pc.Start();
            pc.WaitFor("native menu unavailable, showing the panel instead", 150);
            Assert.Contains("Toggle this panel with F8", pc.Screen());
        }

        [Fact]
        public void Panel_F8ShowsItAndItsButtonsWork()
        {
            using var pc = new Pc("pc1").Start();
            // With the default style the panel is hidden at start and only F8 shows it.
            Assert.DoesNotContain("Toggle this panel", pc.Screen());
            pc.Send("key F8");
            var screen = pc.Screen();
            foreach (var line in new[] { "ROUNDS LAN Photon  0.8.0", "Toggle this panel with F8", "mode: auto    server: 127.0.0.1:5055", "listening for a host on udp/47777 ...",
                "[Apply now]  [Discover again]", "field: [rounds-lan]  [Host LAN]  [Join LAN]  [Leave]", "session: Idle", "10.77.0.1   (lan1)" })
                Assert.Contains(line, screen);
            // Apply now logs both that it did not apply, as no session is active, and that the
            // panel ran the apply.
            pc.Send("click Apply now");
            pc.WaitFor("not applying \\(ui\\): no LAN session is active");
            pc.WaitFor("settings applied from the panel");
            pc.Send("click Discover again");
            pc.WaitFor("discovery restarted");
            pc.Send("click Hide (F8)");
            pc.WaitFor("panel hidden");
            Assert.DoesNotContain("Toggle this panel", pc.Screen());
        }

        [Fact]
        public void Panel_OverlayStyleShowsAtStartAndTheCornerButtonBringsItBack()
        {
            // The overlay style shows the panel at start, and an unreadable toggle key falls back
            // to F8.
            using var pc = new Pc("pc1", ("Panel.Style", "overlay"), ("Panel.ToggleKey", "nokey")).Start();
            pc.WaitFor("could not parse ToggleKey 'nokey', using F8");
            Assert.Contains("Toggle this panel", pc.Screen());
            pc.Send("key F8");
            // After F8 the panel collapses to a single corner button, which must be the first line
            // under the panel header; the pause gives the game time to redraw.
            Thread.Sleep(300);
            Assert.Equal("  [LAN]", pc.Screen().Split('\n').SkipWhile(l => l != "== panel:").Skip(1).First());
            pc.Send("click LAN");
            pc.WaitFor("panel opened with the mouse");
        }

        [Fact]
        public void Lobby_LabelReadsTheRoomAndItsButtonCopiesIt()
        {
            using var pc = new Pc("pc1").Start();
            Host(pc, "r1");
            // After hosting, the private room page gets a label with the room name in capitals;
            // clicking it copies a line with the room and the host's LAN address to the clipboard.
            Assert.Contains("== menu page: PrivateRoom\n  [LAN ROOM: R1]", pc.Screen());
            pc.Send("click LAN ROOM: R1");
            pc.WaitFor("lobby: copied 'room r1 on 10.77.0.1'");
            Assert.Contains("== clipboard: room r1 on 10.77.0.1", pc.Screen());
        }

        [Fact]
        public void Diagnostics_FontsMenuAndRoomRequestsAreLogged()
        {
            using var pc = new Pc("pc1").Start();
            // The diagnostics log the types they inspect, the parameters of the room request with
            // the room name, the Photon debug level, the font chosen for the panel, and a dump of
            // every menu button and page with its path and click targets.
            pc.WaitFor("recon type: Photon.Pun.PhotonNetwork");
            Host(pc, "r1");
            pc.WaitFor("op 227 params: Dictionary`2\\{Byte:255 = str:\"r1\"\\}");
            pc.WaitFor("photon debug: ALL");
            pc.WaitFor("panel font: using the game's font 'MenuFont'", 30);
            pc.WaitFor("font system: TMPro.TMP_FontAsset is present, 1 loaded object");
            pc.WaitFor("button 'ONLINE'  path=UI_MainMenu/Canvas/ListSelector/Main/Group/Grid/Scroll View/Viewport/Content/ONLINE  label='ONLINE'  onClick persistent=1 targets=\\[UI_MainMenu \\(MainMenuHandler\\).Online\\]");
            pc.WaitFor("page 'LAN'  path=UI_MainMenu/Canvas/ListSelector/LAN");
        }

        [Fact]
        public void TestingAids_AutoHostRunsTheSelfTest()
        {
            // AutoHostRoom hosts 't1' one second after start and SelfTest then runs five steps in
            // order; each wait is sized for its step, the longer ones covering a switch between
            // rooms.
            using var pc = new Pc("pc1", ("Host.AutoHostRoom", "t1"), ("Host.AutoHostDelaySeconds", "1"), ("Host.SelfTest", "true")).Start();
            pc.WaitFor("autohost -> OK: room 't1'");
            pc.WaitFor("selftest 1 \\(Host again, same room\\) -> OK: already in 't1'", 20);
            pc.WaitFor("selftest 2 \\(Join, same room, on the host\\) -> OK: already in 't1'", 20);
            pc.WaitFor("selftest 3 \\(Host a different room\\) -> OK: room 't1-b'", 40);
            pc.WaitFor("selftest 4 \\(Host the first room again\\) -> OK: room 't1'", 40);
            pc.WaitFor("selftest 5 \\(still there 5 s later\\?\\): in room 't1'", 20);
        }

        [Fact]
        public void TestingAids_SelfTestAloneOpensTheLanPage()
        {
            // Without an auto-host room the self test only opens the LAN page.
            using var pc = new Pc("pc1", ("Host.AutoHostDelaySeconds", "1"), ("Host.SelfTest", "true")).Start();
            pc.WaitFor("selftest: LAN page open");
            Assert.Contains("== menu page: LAN", pc.Screen());
        }

        [Fact]
        public void Quit_StopsTheServerThisGameStarted()
        {
            using var pc = new Pc("pc1").Start();
            Host(pc, "r1");
            // Log is read after Quit, which waits for the output to be fully read, so the final
            // stop line is present.
            pc.Quit();
            Assert.Contains("stopped the LAN server this game started", pc.Log);
            // After a short pause for the server to exit, no process on the machine may have this
            // PC's folder in its command line; reading /proc ties this check to Linux.
            Thread.Sleep(500);
            Assert.DoesNotContain(System.Diagnostics.Process.GetProcesses(), p => File.Exists("/proc/" + p.Id + "/cmdline") && File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(pc.Folder));
        }
    }
}
