/*
 * Tests the plugin's session, snapshot, settings, patch and discovery rules inside the test
 * process. The static constructor binds the plugin's config entries to a fresh temporary file and
 * applies the Harmony patches once per process; the instance constructor, run before each test,
 * resets the static session, snapshot, config values and the game's settings, since the patches
 * and Settings read and write that same shared state. Tests in this assembly never run in
 * parallel, so that reset is enough.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Xunit;

namespace RoundsLanPhoton.Tests
{
    /// The rules the jobs rest on, run in this process against the plugin's own classes and hooks.
    public class RuleTests
    {
        /// <summary>
        /// The game's own Photon settings object, which Settings.Apply overwrites and
        /// Settings.Restore puts back.
        /// </summary>
        static readonly AppSettings Game = PhotonNetwork.PhotonServerSettings.AppSettings;

        static RuleTests()
        {
            Plugin.Log = new ManualLogSource("test");
            var cfg = new ConfigFile(Path.Combine(Path.GetTempPath(), "lanphoton-rules-" + Guid.NewGuid().ToString("N") + ".cfg"), new BepInPlugin("test", "test", "1"));
            Plugin.Enabled = cfg.Bind("General", "Enabled", true, "");
            Plugin.RedirectGameConnects = cfg.Bind("General", "RedirectGameConnects", false, "");
            // This address and port are the values later tests expect the redirects to write.
            Plugin.Address = cfg.Bind("Server", "Address", "10.77.0.9", "");
            Plugin.Port = cfg.Bind("Server", "Port", 5055, "");
            Plugin.AppId = cfg.Bind("Server", "AppIdRealtime", "", "");
            Plugin.Protocol = cfg.Bind("Server", "SerializationProtocol", "V18", "");
            HarmonyPatcher.PatchAll();
        }

        public RuleTests()
        {
            Plugin.Session.Reset();
            Plugin.Snapshot.Clear();
            Plugin.Enabled.Value = true;
            Plugin.AppId.Value = "";
            Plugin.Protocol.Value = "V18";
            Game.Server = "";
            Game.Port = 0;
            Game.UseNameServer = true;
            Game.FixedRegion = "eu";
            Game.AppIdRealtime = "cloud";
        }

        [Fact]
        public void Session_RestoresAfterEightSecondsOutsideARoomOnly()
        {
            // Trace: the second BeginDial is refused but its room name is kept, and Opened(null)
            // falls back to it. Time outside a room counts only after Opened: 20 s before it gives
            // nothing, then 7.5 s, a 0.1 s tick in a room that resets the count, 7.5 s again, and
            // a further 0.5 s that reaches 8 s and asks for a restore.
            var s = new LanSession();
            Assert.True(s.BeginDial("r1"));
            Assert.False(s.BeginDial("r2"));
            Assert.Equal(LanWatch.None, s.Observe(20f, false, false));
            s.Opened(null);
            Assert.Equal("r2", s.RoomName);
            Assert.Equal(LanWatch.None, s.Observe(7.5f, false, false));
            Assert.Equal(LanWatch.None, s.Observe(0.1f, false, true));
            Assert.Equal(LanWatch.None, s.Observe(7.5f, false, false));
            Assert.Equal(LanWatch.Restore, s.Observe(0.5f, false, false));
            Assert.True(s.RestorePending);
            s.Restored();
            Assert.False(s.Redirecting);
            Assert.False(s.RestorePending);
        }

        [Fact]
        public void Session_FailedAndLeftAskForARestore()
        {
            var s = new LanSession();
            s.BeginDial("r1");
            // Failed ends the redirect, asks for a restore and counts one failure; a successful
            // Opened sets the count back to zero, and Left clears the room and asks for a restore
            // again.
            s.Failed();
            Assert.False(s.Redirecting);
            Assert.True(s.RestorePending);
            Assert.Equal(1, s.Failures);
            Assert.True(s.BeginDial("r1"));
            s.Opened("r1");
            Assert.Equal(0, s.Failures);
            s.Left();
            Assert.Null(s.RoomName);
            Assert.True(s.RestorePending);
        }

        [Fact]
        public void Snapshot_KeepsTheFirstValuesUntilCleared()
        {
            var s = new SettingsSnapshot();
            Assert.Equal("(nothing to restore)", s.Summary());
            // The first Take stores the values and returns true; a second one is ignored until
            // Clear, so the game's original values survive repeated applies. A null app id shows
            // as the game default.
            Assert.True(s.Take("", 0, true, null, "eu"));
            Assert.False(s.Take("10.0.0.1", 5055, false, "lan", ""));
            Assert.Equal("Server=(empty) Port=0 UseNameServer=True AppId=(game default)", s.Summary());
            s.Clear();
            Assert.True(s.Take("10.0.0.1", 5055, false, "lan", ""));
        }

        [Fact]
        public void Settings_ApplyWritesOnlyDuringASessionAndRestorePutsTheGameBack()
        {
            // Outside a session Apply changes nothing and takes no snapshot.
            Settings.Apply("test");
            Assert.True(Game.UseNameServer);
            Assert.False(Plugin.Snapshot.Captured);

            Plugin.Session.BeginDial("r1");
            Settings.Apply("test");
            // A change made by the game between applies is overwritten again, while the snapshot
            // keeps the original empty server from the first apply.
            Game.Server = "changed by the game";
            Settings.Apply("test");
            // In a session the LAN address and port are written, the name server is switched off
            // and the region emptied, while the game's app id stays as long as the configured one
            // is empty.
            Assert.Equal(("10.77.0.9", 5055, false, "", "cloud"), (Game.Server, Game.Port, Game.UseNameServer, Game.FixedRegion, Game.AppIdRealtime));
            Assert.Equal("", Plugin.Snapshot.Server);

            Plugin.AppId.Value = "lan-app";
            Settings.Apply("test");
            Assert.Equal("lan-app", Game.AppIdRealtime);

            Settings.Restore();
            // Restore puts back every saved value, including the region, and clears the snapshot
            // so the next session captures afresh.
            Assert.Equal(("", 0, true, "eu", "cloud"), (Game.Server, Game.Port, Game.UseNameServer, Game.FixedRegion, Game.AppIdRealtime));
            Assert.False(Plugin.Snapshot.Captured);
        }

        [Fact]
        public void Settings_DisabledPluginChangesNothingEvenInASession()
        {
            Plugin.Enabled.Value = false;
            Plugin.Session.BeginDial("r1");
            Settings.Apply("test");
            Assert.True(Game.UseNameServer);
            Assert.Equal("", Game.Server);
        }

        [Fact]
        public void RedirectHost_KeepsTheGameServerOnTheLanAddress()
        {
            var client = new LoadBalancingClient();
            // With no session begun, the patched method swaps only the host for the configured LAN
            // address and keeps the scheme and port; an address without a port, one with a path,
            // and any address with the plugin disabled pass through unchanged.
            Assert.Equal("10.77.0.9:5056", client.ReplacePortWithAlternative("192.0.2.7:5056"));
            Assert.Equal("wss://10.77.0.9:19091", client.ReplacePortWithAlternative("wss://gs.example:19091"));
            Assert.Equal("gameserver", client.ReplacePortWithAlternative("gameserver"));
            Assert.Equal("ws://gs.example:80/path", client.ReplacePortWithAlternative("ws://gs.example:80/path"));
            Plugin.Enabled.Value = false;
            Assert.Equal("192.0.2.7:5056", client.ReplacePortWithAlternative("192.0.2.7:5056"));
        }

        [Fact]
        public void Protocol_TheConfiguredOneWinsOverWhatTheClientSets()
        {
            var client = new LoadBalancingClient();
            client.SerializationProtocol = SerializationProtocol.GpBinaryV16;
            // The patched setter ignores the value assigned and uses the configured protocol, and
            // a name that matches no protocol falls back to V18.
            Assert.Equal(SerializationProtocol.GpBinaryV18, client.SerializationProtocol);
            Plugin.Protocol.Value = "V16";
            client.SerializationProtocol = SerializationProtocol.GpBinaryV18;
            Assert.Equal(SerializationProtocol.GpBinaryV16, client.SerializationProtocol);
            Plugin.Protocol.Value = "anything else";
            Assert.Equal("GpBinaryV18", HarmonyPatcher.WantedProtocolName(typeof(SerializationProtocol)));
        }

        [Fact]
        public void Discovery_ABeaconIsHeardAndAnswersQueries()
        {
            // Broadcasts need the lan1 interface, which exists only when the tests run inside the
            // test network script.
            Assert.True(Directory.Exists("/sys/class/net/lan1"), "discovery broadcasts: run the tests inside the stand-in LAN (stubs/lan.sh pc1)");
            // Test ports are kept away from the default discovery port so a running game cannot
            // answer.
            const int port = 47901;
            string found = null;
            using var beacon = new LanDiscovery(port, true, "10.77.0.1", 5055, null, null);
            using var listener = new LanDiscovery(port + 1, false, "", 5055, (a, p) => found = a + ":" + p, null);
            beacon.Start();
            listener.Start();
            using var asker = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            asker.Client.ReceiveTimeout = 3000;
            Send(asker, LanDiscovery.Query, port);
            var from = new IPEndPoint(IPAddress.Any, 0);
            // The answer to a query sent over loopback names the loopback address rather than the
            // advertised one, as asserted.
            Assert.Equal("ROUNDS-LAN-PHOTON1|127.0.0.1|5055", Encoding.ASCII.GetString(asker.Receive(ref from)));

            // A message without the magic prefix is ignored, so only the second counts as a
            // beacon; the loop waits up to 5 s for the callback.
            Send(asker, "not ours|10.77.0.5|1", port + 1);
            Send(asker, LanDiscovery.Magic + "|10.77.0.5|5056", port + 1);
            for (int i = 0; i < 50 && found == null; i++) Thread.Sleep(100);
            Assert.Equal("10.77.0.5:5056", found);
            Assert.Equal(1, listener.BeaconsHeard);
        }

        static void Send(UdpClient client, string text, int port)
        {
            var data = Encoding.ASCII.GetBytes(text);
            client.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port));
        }
    }
}
