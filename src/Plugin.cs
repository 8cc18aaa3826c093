/*
 * Points the game's Photon networking at a LAN server through BepInEx, and puts the game back on
 * its own settings when LAN play ends. Awake binds the config entries and installs Harmony
 * patches. It then starts UDP discovery as a listener, as a beacon or not at all, installs the
 * native menu page and schedules timed callbacks by method name. A repeating EnforceTick reads
 * PhotonNetwork state by reflection and passes it to the shared LanSession, which decides whether
 * the LAN settings are applied again or a recovery begins. A recovery leaves any open room through
 * the CoLeaveLan coroutine before FinishRecovery disconnects, switches to offline mode and
 * restores the saved settings. Static config entries and flags are shared with other classes, and
 * the static Instance lets static recovery code start coroutines.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace RoundsLanPhoton
{
    [BepInPlugin(Guid, "ROUNDS LAN Photon", PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "galrelor.rounds.lanphoton";
        public const string PluginVersion = "0.8.0";

        /// <summary>
        /// Stays null until AwakeCore runs, which is why the static recovery helpers check it
        /// before logging.
        /// </summary>
        internal static ManualLogSource Log;

        // Set while leaving a LAN room.
        internal static bool LanBusy = false;

        // Whether the plugin's Photon settings are in effect right now: during a
        // LAN session, or always in 0.7.0 mode (RedirectGameConnects).
        internal static bool Redirecting
        {
            // The null checks keep this false before AwakeCore has bound the entries. Once they
            // are bound, it is true only when the master switch is on and either the session is
            // redirecting or RedirectGameConnects is set.
            get { return Enabled != null && Enabled.Value && (Session.Redirecting || (RedirectGameConnects != null && RedirectGameConnects.Value)); }
        }

        internal static ConfigEntry<bool> RedirectGameConnects; // 0.7.0 only; see ForceGameServer

        // ---------------------------------------------------------------- config
        internal static ConfigEntry<bool>   Enabled;
        internal static ConfigEntry<string> Address;
        internal static ConfigEntry<int>    Port;
        internal static ConfigEntry<string> AppId;
        internal static ConfigEntry<bool>   ForceBinaryV16;
        internal static ConfigEntry<string> Protocol;
        internal static ConfigEntry<float>  EnforceSeconds;
        internal static ConfigEntry<bool>   ReconDump;
        internal static ConfigEntry<string> ReconTypes;

        // Discovery (auto). All clients listen on DiscoveryPort, the host sends
        // a beacon on it. See LanDiscovery.
        internal static ConfigEntry<string> DiscoveryMode;
        /// <summary>
        /// Every LanDiscovery built in this class uses this port, whether it listens or sends the
        /// beacon.
        /// </summary>
        internal static ConfigEntry<int>    DiscoveryPort;
        /// <summary>
        /// Used only in auto mode, as the delay before DiscoveryWatchdog checks whether a server
        /// was found.
        /// </summary>
        internal static ConfigEntry<float>   DiscoveryTimeout;
        /// <summary>
        /// When empty, AdvertisedAddress and host-mode discovery fall back to LocalAddress.
        /// BecomeHost ignores it and uses LocalServer.BestLanAddress.
        /// </summary>
        internal static ConfigEntry<string> AdvertiseAddress;
        /// <summary>
        /// Null when discovery mode is manual, off or none, and briefly while RestartDiscovery or
        /// BecomeHost replaces the instance.
        /// </summary>
        internal LanDiscovery Discovery { get { return _discovery; } }

        internal string PluginVersionString { get { return PluginVersion; } }

        // ---- panel (GUI) --------------------------------------------------
        internal static ConfigEntry<bool>   UiEnabled;
        /// <summary>
        /// AwakeCore parses this once into _toggleKey, so changing it while the game runs does not
        /// change the key.
        /// </summary>
        internal static ConfigEntry<string> UiToggleKey;
        internal static ConfigEntry<float>  UiWidth;
        internal static ConfigEntry<bool>   UiShowOnStart;
        internal static ConfigEntry<bool>   UiShowButton;
        internal static ConfigEntry<string> UiStyle;
        internal static bool NativeStyle
        {
            // Anything other than "overlay" (trimmed, any case) counts as native. For example "
            // Overlay " gives false, while "native" or a typo gives true. It is also true before
            // the entry is bound.
            get { return UiStyle != null ? !string.Equals((UiStyle.Value ?? "").Trim(), "overlay", StringComparison.OrdinalIgnoreCase) : true; }
        }

        // Native-menu path (see LanMenuPage). Default is the game's own main
        // menu; the overlay panel stays available with Panel.Style = overlay.
        internal void NativeMenuUnavailable()
        {
            // In overlay style, AwakeCore already set the panel's visibility from ShowOnStart, so
            // only native style needs this fallback.
            if (!NativeStyle) { return; }
            _uiVisible = UiShowOnStart.Value; // fall back to the panel on its own
            LogLine("native menu unavailable, showing the panel instead");
        }
        internal void SetPanelVisible(bool visible)
        {
            _uiVisible = visible;
            LogLine("panel " + (visible ? "shown" : "hidden"));
        }

        // Reports which font the game's menu uses and what font machinery is in
        // memory. Run late so it sees the game's menu, not our rebuild.
        public void FontReport()
        {
            // Each probe has its own try, so a failure in the font report does not stop the menu
            // probe from running.
            try { Overlay.GameFont(); Overlay.ReportFontSystem(); }
            catch (Exception e) { Log.LogWarning("[LAN] font report failed: " + e.Message); }
            try { MenuProbe.Run(); }
            catch (Exception e) { Log.LogWarning("[LAN] menu probe failed: " + e.Message); }
        }

        // ---- host mode (match/RoundsLan) ----------------------------------
        internal static ConfigEntry<string> ServerPath;
        /// <summary>
        /// When non-empty, AwakeCore schedules AutoHostTick and returns early, so the SelfTest
        /// LAN-page check is not scheduled.
        /// </summary>
        internal static ConfigEntry<string> AutoHost;
        internal static ConfigEntry<float>  AutoHostDelay;
        internal static ConfigEntry<bool>   SelfTest;

        internal static bool ForceGameServer = false;                 // 0.7.0 fallback only
        /// <summary>
        /// AutoHostTick overwrites this with the AutoHostRoom name before it hosts.
        /// </summary>
        internal static string LanRoomName = "rounds-lan";             // the room host and joiner share
        internal static string LanStatus = "";                         // shown in the panel
        /// <summary>
        /// One shared instance. EnforceTick reads Redirecting and RestorePending and feeds Observe,
        /// CoLeaveLan calls Left, and FinishRecovery calls Restored.
        /// </summary>
        internal static readonly LanSession Session = new LanSession(); // one attempt at a time
        internal static readonly SettingsSnapshot Snapshot = new SettingsSnapshot();
        /// <summary>
        /// Written by AwakeCore, the key toggles, the corner button, NativeMenuUnavailable and
        /// SetPanelVisible. OnGUI draws the Overlay only while it is true.
        /// </summary>
        private bool _uiVisible;

        // ---- auto host testing (config: Host.*; off unless AutoHostRoom set) --
        internal static Plugin Instance;

        /// <summary>
        /// Stays F8 when ToggleKey cannot be parsed.
        /// </summary>
        private KeyCode _toggleKey = KeyCode.F8;
        /// <summary>
        /// Becomes true the first time legacy GetKeyDown throws. From then on, OnGUI handles the
        /// toggle key, so each press is still handled in one place only.
        /// </summary>
        private bool _inputWarned;
        /// <summary>
        /// Only the first OnGUI exception is logged; later ones are swallowed so a failure that
        /// repeats every frame does not flood the log.
        /// </summary>
        private bool _guiWarned;
        /// <summary>
        /// Realtime of the previous redirecting tick. Zero means there was none, so the first dt is
        /// 0.
        /// </summary>
        private float _lastEnforceTick;

        // ---------------------------------------------------------- startup
        private void Awake()
        {
            // Set before AwakeCore so static code can reach the component even if startup throws.
            Instance = this;
            try
            {
                AwakeCore();
            }
            catch (Exception e)
            {
                // Any exception from AwakeCore is caught here, so the plugin stays loaded but
                // skips the rest of startup.
                Log.LogError("[LAN] startup failed, the plugin is inert until this is fixed: " + e);
            }
        }

        private void AwakeCore()
        {
            // Must come first: every later step, and the catch in Awake, logs through Log.
            Log = Logger;
            // Each Bind returns the value already in the config file, or writes the default given
            // here.
            Enabled = Config.Bind<bool>("General", "Enabled", true, "Master switch. When off, the plugin loads and logs but changes nothing.");
            RedirectGameConnects = Config.Bind<bool>("General", "RedirectGameConnects", false, "Off (recommended): only a LAN Host or Join rewrites Photon, so the game's own ONLINE screen keeps working. On: 0.7.0 behaviour, every connect the game makes is redirected, which leaves the game hanging on its loading screen when no LAN server is running.");
            Address = Config.Bind<string>("Server", "Address", "127.0.0.1", "IP or hostname of the Photon server on your LAN.");
            Port = Config.Bind<int>("Server", "Port", 5055, "Photon server master port. The on-premises default is 5055.");
            AppId = Config.Bind<string>("Server", "AppIdRealtime", "", "Leave empty to keep whatever AppId the game sets. Set it only if your Photon application requires a specific one.");
            ForceBinaryV16 = Config.Bind<bool>("Server", "ForceGpBinaryV16", false, "Obsolete since 0.5.0 and ignored: SerializationProtocol below decides.");
            Protocol = Config.Bind<string>("Server", "SerializationProtocol", "V18", "V18 (default) or V16. PUN forces V16 whenever it dials a master server directly, but RoundsWithFriends sends a custom-type array in player properties, and the LAN server only parses that correctly in V18. Measured: V16 left the host stuck in Joining.");
            EnforceSeconds = Config.Bind<float>("Tuning", "EnforceEverySeconds", 1f, "Re-apply the settings this often while the plugin is enabled. 0 disables the loop.");
            ReconDump = Config.Bind<bool>("Tuning", "ReconDump", true, "On startup, write the networking API of the game (type and method names) into the BepInEx log. This is what lets us hook deeper paths, including the Steam lobby.");
            ReconTypes = Config.Bind<string>("Tuning", "ReconTypeFilters", "iLandfall.Network,NetworkConnectionHandler,Lobby,PhotonNetwork,ServerSettings,MenuPage,MainMenu,OnlineMenu,LocalMenu,MenuButton,MenuScreen", "Comma-separated substrings of type names to dump when ReconDump is on. The menu entries are what a native LAN section has to be built from.");
            DiscoveryMode = Config.Bind<string>("Discovery", "Mode", "auto", "auto = find the Photon server on the LAN by itself (recommended); host = this machine runs the Photon server and advertises it to the others; manual = use the Address below and do no discovery.");
            DiscoveryPort = Config.Bind<int>("Discovery", "Port", LanDiscovery.DefaultPort, "UDP port used for discovery. Must be the same on every machine.");
            DiscoveryTimeout = Config.Bind<float>("Discovery", "TimeoutSeconds", 15f, "In auto mode, how long to listen for the host before falling back to the Address below.");
            AdvertiseAddress = Config.Bind<string>("Discovery", "AdvertiseAddress", "", "Host mode only, leave blank to advertise this machine's own LAN address.");
            UiEnabled = Config.Bind<bool>("Panel", "Enabled", true, "The in-game LAN panel (drawn over the game by this plugin).");
            UiToggleKey = Config.Bind<string>("Panel", "ToggleKey", "F8", "Key that shows and hides the panel.");
            UiWidth = Config.Bind<float>("Panel", "Width", 460f, "Panel width in pixels.");
            UiShowOnStart = Config.Bind<bool>("Panel", "ShowOnStart", true, "Show the panel as soon as the game starts. On by default so the panel proves itself without depending on a key press; set it to false once you are happy.");
            UiStyle = Config.Bind<string>("Panel", "Style", "native", "native (default): LAN lives in the game's own main menu, beside ONLINE, and this debug panel stays hidden until F8. overlay: the old behaviour, panel and corner button as below. If the native page cannot be added, the panel comes back by itself.");
            UiShowButton = Config.Bind<bool>("Panel", "ShowButton", true, "Draw a small LAN button in the corner while the panel is hidden, so it can be opened with the mouse even if the keyboard toggle does not work on this machine.");
            ServerPath = Config.Bind<string>("Host", "ServerPath", "", "Where the LAN server (luxon_server.exe) lives on the hosting PC. Empty = %LOCALAPPDATA%\\RoundsLan\\luxon\\luxon_server.exe, which is where Setup-Host.ps1 puts it.");
            AutoHost = Config.Bind<string>("Host", "AutoHostRoom", "", "Testing aid: when set, this PC hosts a LAN room with this name by itself shortly after the main menu loads, exactly as if Host had been clicked. Leave empty for normal play.");
            SelfTest = Config.Bind<bool>("Host", "SelfTest", false, "Testing only. After AutoHostRoom opens, presses Host again, Join on the same room, then Host on a second room, and logs each result as '[LAN] selftest'. Leave off.");
            AutoHostDelay = Config.Bind<float>("Host", "AutoHostDelaySeconds", 30f, "How long after start the AutoHostRoom fires, so the menu and Photon are up first.");

            // Corrects the port before it is logged, advertised or passed to discovery.
            DefaultPortIfUnset();
            // PatchAll returns the number of patches, and only that number is logged.
            int patches = HarmonyPatcher.PatchAll();
            Log.LogInfo(string.Format("[LAN] ROUNDS LAN Photon {0} | enabled={1} server={2}:{3} | redirect={4} | harmony patches={5}",
                PluginVersion, Enabled.Value, Address.Value, Port.Value,
                RedirectGameConnects.Value ? "every connect (0.7.0 mode)" : "only a LAN host or join", patches));

            // The filter list is split on commas only, so spaces around entries are passed to
            // Recon as they are.
            if (ReconDump.Value) { Recon.Run(ReconTypes.Value.Split(new char[] { ',' })); }

            // In native style the panel starts hidden whatever ShowOnStart says;
            // NativeMenuUnavailable can show it later.
            _uiVisible = !NativeStyle && UiShowOnStart.Value;
            try
            {
                // Case-insensitive after trimming, so "f8" and " F8 " both give KeyCode.F8.
                _toggleKey = (KeyCode)Enum.Parse(typeof(KeyCode), UiToggleKey.Value.Trim(), true);
            }
            catch
            {
                Log.LogWarning("[LAN] could not parse ToggleKey '" + UiToggleKey.Value + "', using F8");
            }
            Log.LogInfo(string.Format("[LAN] panel: enabled={0} visible={1} key={2} | config file: {3}",
                UiEnabled.Value, _uiVisible, UiToggleKey.Value, Config.ConfigFilePath ?? "(unknown)"));

            // The following calls schedule work by method-name string through
            // MonoBehaviour.Invoke, so the target methods must keep exactly these names.
            StartDiscovery();
            LanMenuPage.Install(this);
            // Waits 20 seconds so the probes see the game's menu once it exists.
            Invoke("FontReport", 20f);
            // First run after 5 seconds, then every EnforceSeconds. The interval is read once
            // here, and a value of 0 or less never starts the loop.
            if (EnforceSeconds.Value > 0f) { InvokeRepeating("EnforceTick", 5f, EnforceSeconds.Value); }

            if (!string.IsNullOrEmpty(AutoHost.Value))
            {
                Log.LogInfo("[LAN] AutoHostRoom='" + AutoHost.Value + "': hosting by itself in " + AutoHostDelay.Value.ToString() + "s");
                Invoke("AutoHostTick", AutoHostDelay.Value);
                // With AutoHostRoom set, the self test starts from the hosting callback instead,
                // so only one of the two paths is scheduled.
                return;
            }
            if (SelfTest.Value)
            {
                Log.LogInfo("[LAN] SelfTest without AutoHostRoom: opening the LAN page in " + AutoHostDelay.Value.ToString() + "s");
                Invoke("SelfTestOpenLanPage", AutoHostDelay.Value);
            }
        }

        // ---------------------------------------------------------- auto host / self test
        public void AutoHostTick()
        {
            // The shared room name is set before hosting, so other code that reads LanRoomName
            // sees the room being opened.
            LanRoomName = AutoHost.Value;
            LanRooms.Host(AutoHost.Value, (ok, msg) =>
            {
                // ok is a nullable result: true gives "OK: ", false gives "FAILED: ", and null (a
                // progress message) gets no prefix.
                LanStatus = (ok == true ? "OK: " : ok == false ? "FAILED: " : "") + msg;
                Log.LogInfo("[LAN] autohost -> " + LanStatus);
                // The self-test chain starts only after a successful host, 5 seconds later.
                if (ok == true && SelfTest.Value) { Invoke("SelfTestStep1", 5f); }
            });
        }

        private void SelfTestCall(string step, bool host, string room, string next)
        {
            // The "none" and "-" fallbacks below cover lookups that yield null, such as when there
            // is no current room.
            object current = PhotonReflection.GetStatic(PhotonReflection.PhotonNetworkType, "CurrentRoom");
            Log.LogInfo("[LAN] selftest " + step + ": " + (host ? "Host" : "Join") + " '" + room
                + "'  (before: in room '" + (PhotonReflection.Get(current, "Name", false) ?? "none")
                + "', players " + (PhotonReflection.Get(current, "PlayerCount", false) ?? "-") + ")");
            LanRooms.Report report = (ok, msg) =>
            {
                Log.LogInfo("[LAN] selftest " + step + " -> " + (ok == true ? "OK: " : ok == false ? "FAILED: " : "... ") + msg);
                // Only a final result (ok has a value) moves on; progress reports do not. Steps 1
                // to 5 run 5 seconds apart, and a null next ends the chain.
                if (ok.HasValue && next != null) { Invoke(next, 5f); }
            };
            if (host)
            {
                LanRooms.Host(room, report);
                return;
            }
            LanRooms.Join(room, report);
        }

        public void SelfTestStep1()
        {
            SelfTestCall("1 (Host again, same room)", true, AutoHost.Value, "SelfTestStep2");
        }

        public void SelfTestStep2()
        {
            SelfTestCall("2 (Join, same room, on the host)", false, AutoHost.Value, "SelfTestStep3");
        }

        public void SelfTestStep3()
        {
            // The second room name is the first one with "-b" appended: "test" becomes "test-b".
            SelfTestCall("3 (Host a different room)", true, AutoHost.Value + "-b", "SelfTestStep4");
        }

        public void SelfTestStep4()
        {
            SelfTestCall("4 (Host the first room again)", true, AutoHost.Value, "SelfTestStep5");
        }

        public void SelfTestOpenLanPage()
        {
            // Logs whether OpenForTest opened the native page, and whether the overlay panel is
            // also showing.
            Log.LogInfo("[LAN] selftest: LAN page " + (LanMenuPage.OpenForTest() ? "open" : "NOT open") + ", overlay visible=" + _uiVisible.ToString());
        }

        public void SelfTestStep5()
        {
            object current = PhotonReflection.GetStatic(PhotonReflection.PhotonNetworkType, "CurrentRoom");
            // The last step only checks that the room is still joined 5 seconds after step 4.
            Log.LogInfo("[LAN] selftest 5 (still there 5 s later?): in room '" + (PhotonReflection.Get(current, "Name", false) ?? "none") + "'");
        }

        // ---- addresses ------------------------------------------------------
        internal string AdvertisedAddress()
        {
            string a = AdvertiseAddress.Value;
            // A non-empty config value is returned as it is, without checking it.
            if (!string.IsNullOrEmpty(a)) return a;
            return LocalAddress();
        }

        /// <summary>
        /// Returns every usable IPv4 address on an up, non-loopback interface, each followed by the
        /// interface name in brackets, for display.
        /// </summary>
        internal List<string> LocalAddresses()
        {
            List<string> list = new List<string>();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        string s = ip.Address.ToString();
                        // Skips link-local 169.254.x.x addresses, which are self-assigned when no
                        // DHCP server answers.
                        if (s.StartsWith("169.254.")) continue;
                        list.Add(s + "   (" + ni.Name + ")");
                    }
                }
            }
            catch { }
            // Never returns an empty list: when nothing qualifies or enumeration throws, it holds
            // one placeholder line.
            if (list.Count == 0) list.Add("(no IPv4 address found)");
            return list;
        }

        internal void RestartDiscovery()
        {
            // Stops and drops the old instance before StartDiscovery builds a new one from the
            // current config.
            try { if (_discovery != null) { _discovery.Stop(); _discovery = null; } } catch { }
            // Cleared so the watchdog scheduled by a new auto-mode start warns again if nothing
            // answers.
            _serverFound = false;
            StartDiscovery();
            LogLine("discovery restarted");
        }
        // ----------------------------------------------------------------

        private void Update()
        {
            // With the panel disabled, neither the key toggle nor the drawing runs.
            if (!UiEnabled.Value) { return; }
            // Legacy: GetKeyDown throws InvalidOperationException when the host
            // runs the experimental Input System. Fall back to OnGUI events then.
            try
            {
                if (Input.GetKeyDown(_toggleKey))
                {
                    // Each key press flips visibility. OnGUI does not also flip it, because its
                    // key handling needs _inputWarned.
                    _uiVisible = !_uiVisible;
                    LogLine("panel " + (_uiVisible ? "shown" : "hidden"));
                }
            }
            catch (Exception e)
            {
                // Warns once. Setting the flag also hands toggling over to OnGUI's event check.
                if (!_inputWarned)
                {
                    _inputWarned = true;
                    Log.LogWarning("[LAN] legacy keyboard API unavailable (" + e.GetType().Name + "); use the LAN button in the corner or Panel.ShowOnStart = true");
                }
            }
        }

        private void OnGUI()
        {
            if (!UiEnabled.Value) { return; }
            try
            {
                // The corner button (54 by 22 pixels, 62 pixels from the right edge and 8 from the
                // top) shows only while the panel is hidden, ShowButton is on, and the native page
                // is not serving as the entry point.
                if (!_uiVisible && UiShowButton.Value && !(NativeStyle && LanMenuPage.Installed))
                {
                    // Safety net: keyboard Input above may be unusable on some
                    // hosts, so always offer a clickable way to open the panel.
                    if (GUI.Button(new Rect(Screen.width - 62f, 8f, 54f, 22f), "LAN"))
                    {
                        _uiVisible = true;
                        LogLine("panel opened with the mouse");
                    }
                }

                // Event-based toggle for hosts on the experimental input system, where the legacy
                // keyboard API threw in Update; otherwise Update has already toggled on this key press.
                Event e = Event.current;
                // Active only after legacy input failed. e.Use marks the key event as consumed for
                // the IMGUI code that handles it later.
                if (_inputWarned && e != null && e.type == EventType.KeyDown && e.keyCode == _toggleKey)
                {
                    _uiVisible = !_uiVisible;
                    LogLine("panel " + (_uiVisible ? "shown" : "hidden") + " by " + _toggleKey.ToString());
                    e.Use();
                }

                // Overlay.Draw runs inside the same try, so a failure while drawing is reported
                // once through _guiWarned.
                if (_uiVisible) { Overlay.Draw(this); }
            }
            catch (Exception ex)
            {
                if (!_guiWarned)
                {
                    _guiWarned = true;
                    Log.LogWarning("[LAN] panel draw failed: " + ex);
                }
            }
        }

        // ---------------------------------------------------- discovery wiring
        private LanDiscovery _discovery;
        /// <summary>
        /// Set by OnServerFound, cleared by RestartDiscovery, and read by DiscoveryWatchdog.
        /// </summary>
        private bool _serverFound;

        internal bool BecomeHost()
        {
            bool was = Address.Value != "127.0.0.1";
            if (was)
            {
                Address.Value = "127.0.0.1";
            }
            // Worked out before the early return, but only used when a new beacon is built.
            string advert = LocalServer.BestLanAddress();
            // A beacon that is already running is kept as it is, so the address it sends is not
            // updated here.
            if (_discovery != null && _discovery.IsBeacon && _discovery.IsRunning) { return was; }
            try { if (_discovery != null) { _discovery.Stop(); _discovery = null; } } catch { }
            // Built with the same arguments as StartDiscovery's host mode: beacon flag set and no
            // found-server callback.
            _discovery = new LanDiscovery(DiscoveryPort.Value, true, advert, Port.Value, null, s => Log.LogInfo(s));
            _discovery.Start();
            Log.LogInfo("[LAN] hosting: this PC is the server, advertised as " + advert + ":" + Port.Value);
            return was;
        }
        private void StartDiscovery()
        {
            // A null mode counts as auto, and the value is trimmed and lower-cased. Any value
            // other than manual, off, none or host falls through to the auto listener below.
            string mode = (DiscoveryMode.Value ?? "auto").Trim().ToLowerInvariant();
            if (mode == "manual" || mode == "off" || mode == "none")
            {
                Log.LogInfo("[LAN] discovery off; every client uses " + Address.Value + ":" + Port.Value);
                return;
            }
            if (mode == "host")
            {
                string advert = AdvertiseAddress.Value;
                if (string.IsNullOrEmpty(advert)) { advert = LocalAddress(); }
                _discovery = new LanDiscovery(DiscoveryPort.Value, true, advert, Port.Value, null, s => Log.LogInfo(s));
                _discovery.Start();
                Log.LogInfo("[LAN] this machine advertises itself as the Photon server: " + advert + ":" + Port.Value);
                return;
            }
            _discovery = new LanDiscovery(DiscoveryPort.Value, false, "", Port.Value, OnServerFound, s => Log.LogInfo(s));
            _discovery.Start();
            // The watchdog is scheduled only in listening mode; a beacon has nothing to wait for.
            Invoke("DiscoveryWatchdog", DiscoveryTimeout.Value);
        }
        private void OnServerFound(string address, int port)
        {
            // Hearing the same server again only marks it found and writes nothing to the config.
            if (address == Address.Value && port == Port.Value) { _serverFound = true; return; }
            // Assigning .Value updates the live entries, which Settings and the log lines read
            // from then on.
            Address.Value = address;
            Port.Value = port;
            _serverFound = true;
            Log.LogInfo("[LAN] using the discovered server " + address + ":" + port + " (written to the config file too)");
        }
        public void DiscoveryWatchdog()
        {
            if (_serverFound) { return; }
            // Only warns: the listener keeps running, and a server found later is still applied
            // through OnServerFound.
            Log.LogWarning("[LAN] no Photon server answered on udp/" + DiscoveryPort.Value + " within " + DiscoveryTimeout.Value + "s. Still listening, and falling back to " + Address.Value + ":" + Port.Value + " for now. If the host is up, check that both machines are on the same network and that Windows Firewall allows udp/" + DiscoveryPort.Value + " inbound.");
        }

        /// <summary>
        /// Uses the same filters as LocalAddresses but returns the first match only, whose order
        /// depends on the operating system. It returns an empty string when nothing qualifies or
        /// enumeration throws.
        /// </summary>
        private static string LocalAddress()
        {
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) { continue; }
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) { continue; }
                    foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily != AddressFamily.InterNetwork)
                        {
                            continue;
                        }
                        string a = ip.Address.ToString();
                        if (a.StartsWith("169.254."))
                        {
                            continue;
                        }
                        return a;
                    }
                }
            }
            catch { }
            return "";
        }

        private void DefaultPortIfUnset()
        {
            // A port of zero or less becomes 5055; any positive value is kept, even if no server
            // uses it.
            if (Port.Value <= 0) { Port.Value = 5055; }
        }

        // ---------------------------------------------------------- cleanup
        private void OnDestroy()
        {
            // Stops discovery and then the local server, each separately, so a failure to stop
            // discovery does not prevent stopping the server.
            try { if (_discovery != null) { _discovery.Stop(); } } catch { }
            LocalServer.StopIfOurs();
        }

        private void OnApplicationQuit()
        {
            // Also stops the server on quit, in case the component is not destroyed first.
            LocalServer.StopIfOurs();
        }
        // ----------------------------------------------------------------

        internal void LogLine(string message)
        {
            Log.LogInfo("[LAN] " + message);
        }

        // ---------------------------------------------------------------- logic
        public void EnforceTick()
        {
            // Does nothing when the master switch is off, or before the entry is bound.
            if (Enabled == null || !Enabled.Value) { return; }
            try
            {
                Type pn = PhotonReflection.PhotonNetworkType;
                // Offline mode hides InRoom, so a solo offline game does not count as being in a
                // room.
                bool offline = pn != null && GetBool(pn, "OfflineMode");
                bool inRoom = pn != null && GetBool(pn, "InRoom") && !offline;
                bool connecting = pn != null && ClientConnecting(pn);
                if (Session.Redirecting)
                {
                    float now = Time.realtimeSinceStartup;
                    // Seconds since the previous redirecting tick: ticks at 10.0 and 11.0 give dt
                    // = 1.0, and the first tick gives 0.
                    float dt = _lastEnforceTick > 0f ? now - _lastEnforceTick : 0f;
                    _lastEnforceTick = now;
                    // The session combines elapsed time, room state and connecting state to decide
                    // whether the LAN room is gone for good.
                    LanWatch step = Session.Observe(dt, inRoom, connecting);
                    if (step == LanWatch.Restore)
                    {
                        Log.LogInfo("[LAN] the LAN room is gone and the client is idle: putting the game's own Photon settings back");
                        RecoverNow("the LAN room ended");
                    }
                    else if (!inRoom || connecting)
                    {
                        // Settings are applied again only while not sitting in a room, or while
                        // still connecting.
                        Settings.Apply("enforcer", false); // never fights a live LAN room
                    }
                }
                else if (Session.RestorePending)
                {
                    // The session has stopped redirecting but still owes a restore, so recovery
                    // runs on this tick.
                    RecoverNow("a LAN attempt ended");
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("[LAN] enforcement tick failed: " + e.Message);
            }
        }


        // Connected, online, and not yet in a room.
        private static bool ClientConnecting(Type pn)
        {
            if (!GetBool(pn, "IsConnected")) { return false; }
            if (GetBool(pn, "OfflineMode")) { return false; }
            // Connecting means connected, online and not yet in a room.
            return !GetBool(pn, "InRoom");
        }

        private static bool GetBool(Type t, string name)
        {
            object v = PhotonReflection.GetStatic(t, name);
            // A null, non-bool or missing property reads as false.
            return v is bool && (bool)v;
        }


        /// <summary>
        /// If an online room is open, recovery goes through CoLeaveLan, which calls FinishRecovery
        /// once the room is gone. Otherwise it finishes at once.
        /// </summary>
        internal static void RecoverNow(string why)
        {
            try
            {
                Type pn = PhotonReflection.PhotonNetworkType;
                // Still in an online room: leave it before putting the game back.
                if (pn != null && GetBool(pn, "InRoom") && !GetBool(pn, "OfflineMode"))
                {
                    if (Instance != null && !_leaving) { Instance.StartCoroutine(Instance.CoLeaveLan(why)); return; }
                    // With no component to run a coroutine, the room is left directly by calling
                    // the static LeaveRoom(false).
                    if (Instance == null) { CallStaticBool(pn, "LeaveRoom", new Type[] { typeof(bool) }, new object[] { false }); }
                }
                FinishRecovery(why);
            }
            catch (Exception e)
            {
                if (Log != null) { Log.LogWarning("[LAN] recovery failed: " + e.Message); }
            }
        }

        // The tail of a recovery: drop the transport and put the game back. Kept apart
        // so the leave path can finish once the room has really gone.
        private static void FinishRecovery(string why)
        {
            try
            {
                Type pn = PhotonReflection.PhotonNetworkType;
                if (pn != null)
                {
                    // Disconnects only from a live online connection, then switches to offline
                    // mode.
                    if (GetBool(pn, "IsConnected") && !GetBool(pn, "OfflineMode"))
                    {
                        CallStaticBool(pn, "Disconnect", Type.EmptyTypes, null);
                    }
                    SetOffline(pn);
                }
                // Give the game's ONLINE screen back what was there.
                Settings.Restore();
                // Reported to the session only after Settings.Restore has run, so the status
                // reflects settings that are already back.
                Session.Restored();
                LanStatus = "LAN session ended (" + why + "): the game is back on its own settings";
                if (Log != null) { Log.LogInfo("[LAN] " + LanStatus); }
            }
            catch (Exception e)
            {
                if (Log != null) { Log.LogWarning("[LAN] recovery failed: " + e.Message); }
            }
        }

        private static void SetOffline(Type pn)
        {
            // Prefer the game's own offline-mode switch; fall back to setting
            // PhotonNetwork.OfflineMode directly.
            try
            {
                // The type is looked up by name. FindObjectOfType also needs a live instance in
                // the scene for the game's own switch to be used.
                Type so = PhotonReflection.FindType("SetOfflineMode");
                if (so != null)
                {
                    UnityEngine.Object o = UnityEngine.Object.FindObjectOfType(so);
                    MethodInfo m = so.GetMethod("SetOffline", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    // Returns on success, so the fallback assignment runs only when the type,
                    // instance or method is missing, or when the call throws.
                    if (o != null && m != null) { m.Invoke(o, null); return; }
                }
            }
            catch (Exception e)
            {
                if (Log != null) { Log.LogWarning("[LAN] the game's SetOfflineMode was not usable: " + e.Message); }
            }
            try
            {
                if (pn != null) { PhotonReflection.Set(pn, "OfflineMode", true, true); }
            }
            catch { }
        }

        /// <summary>
        /// Looks up a public static method by exact parameter types and invokes it. It returns null
        /// when the method is missing or the call throws (the exception is logged), otherwise
        /// whatever the method returned.
        /// </summary>
        private static object CallStaticBool(Type t, string name, Type[] types, object[] args)
        {
            try
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, types, null);
                if (m == null) { return null; }
                return m.Invoke(null, args);
            }
            catch (Exception e)
            {
                if (Log != null) { Log.LogWarning("[LAN] " + name + " failed: " + e.Message); }
                return null;
            }
        }

        // ------------------------------------------------------------ panel actions
        // Leave LAN. Restarts through the game only when a LAN room is actually open.
        private static bool _leaving;

        public void LeaveLan()
        {
            // Needs the live component, because StartCoroutine runs on it.
            if (Instance == null) { return; }
            StartCoroutine(CoLeaveLan("the player asked to leave"));
        }

        private IEnumerator CoLeaveLan(string why)
        {
            _leaving = true;
            // Both flags are raised before any yield, so RecoverNow does not start a second leave
            // and other code can see that a leave is in progress.
            LanBusy = true; // Settings must defer until the room is gone
            try
            {
                Type pn = PhotonReflection.PhotonNetworkType;
                if (pn != null && GetBool(pn, "InRoom") && !GetBool(pn, "OfflineMode"))
                {
                    // Unity runs the nested enumerator to completion before this coroutine
                    // continues.
                    yield return LanRooms.GameRestart(pn);
                }
                // Session.Left runs whether or not a room was open.
                Session.Left();
            }
            finally
            {
                // The finally clears both flags even when the body throws.
                _leaving = false;
                LanBusy = false;
            }
            // Runs after the flags are cleared and outside the try, so a recovery failure is
            // logged by FinishRecovery itself.
            FinishRecovery(why);
        }
    }
}
