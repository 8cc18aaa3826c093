/*
 * Draws the plugin's IMGUI settings panel and supplies the font it uses. Draw runs on each GUI
 * pass with the plugin instance. It builds styles once through EnsureStyles and swaps in whatever
 * font GameFont returns. It then lays out status from the plugin's config entries and discovery
 * instance, along with buttons that apply settings, restart discovery, host, join or leave a LAN
 * room, and hide the panel. GameFont keeps a found game font for good but repeats its search at
 * most every five seconds until then. ReportFontSystem only logs which text system is loaded.
 */
using System;
using UnityEngine;

namespace RoundsLanPhoton
{
    internal static class Overlay
    {
        // Styles are taken from the game once a menu is on screen, and refreshed
        // whenever they turn out to be missing their font.  A plugin that ships
        // its own bold Arial ignores whatever face the game is drawing in, which
        // is why the panel used to stick out.
        private static GUIStyle _title, _label, _small;
        /// <summary>
        /// Set before building, so the styles are created only once. Draw patches their font later
        /// instead of rebuilding them.
        /// </summary>
        private static bool _stylesReady;

        private static Font _gameFont;
        private static bool _fontSearched;
        /// <summary>
        /// With _fontSearched, this throttles GameFont: after a search that found no game font, the
        /// next search waits more than five seconds of real time.
        /// </summary>
        private static float _lastFontTry;

        /// <summary>
        /// The face the game's own UI is drawn in; until one of it has been
        /// seen, the engine's own, or null.  Loading tries again a few seconds
        /// after the last attempt instead of giving up for good after a very
        /// early call.
        /// </summary>
        internal static Font GameFont()
        {
            bool have = _gameFont != null;
            bool retryDue = (Time.realtimeSinceStartup - _lastFontTry) > 5f;
            // Example: a search at 2 s that found nothing makes a call at 4 s return the cached
            // null, while a call at 7.5 s searches again. Once _gameFont is set, no search runs
            // again.
            if (have || (_fontSearched && !retryDue)) return _gameFont;

            _fontSearched = true;
            _lastFontTry = Time.realtimeSinceStartup;
            try
            {
                Font fallback = null;
                // FindObjectsOfTypeAll also sees loaded fonts that are in no scene. The first font
                // not named like Arial or LegacyRuntime wins.
                foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
                {
                    if (f == null) continue;
                    string name = f.name ?? "";
                    if (name.Length == 0) continue;

                    // The engine's own fonts are never what the menus are drawn
                    // in; everything else is, give or take variants of it.
                    if (name.IndexOf("Arial", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("LegacyRuntime", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Only the first engine-named font is kept. It is returned for this call
                        // but not cached, so the search repeats later.
                        if (fallback == null) fallback = f;
                        continue;
                    }
                    _gameFont = f;
                    Plugin.Log.LogInfo("[LAN] panel font: using the game's font '" + name + "'");
                    break;
                }
                // The engine's font is only a stand-in until the game's turns up, so it is not kept.
                if (_gameFont == null && fallback != null) return fallback;
                if (_gameFont == null)
                    Plugin.Log.LogInfo("[LAN] panel font: nothing suitable loaded yet, will look again");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogInfo("[LAN] panel font lookup failed: " + ex.Message);
            }
            return _gameFont;
        }

        /// <summary>
        /// Which UI system the game font lookup will come back empty because of.
        /// The game may be on TextMeshPro rather than IMGUI/UGUI Fonts, and then
        /// no Font asset ever loads at all, so both are worth checking once.
        /// </summary>
        internal static void ReportFontSystem()
        {
            try
            {
                // Each type is tried under two assembly names. Type.GetType returns null when the
                // name does not resolve, and that type is skipped.
                string[] typeNames = {
                    "TMPro.TMP_FontAsset, Unity.TextMeshPro",
                    "TMPro.TMP_FontAsset, TextMeshPro",
                    "TMPro.TextMeshProUGUI, Unity.TextMeshPro",
                    "TMPro.TextMeshProUGUI, TextMeshPro",
                };
                foreach (string tn in typeNames)
                {
                    Type t = Type.GetType(tn);
                    if (t == null) continue;
                    UnityEngine.Object[] found = Resources.FindObjectsOfTypeAll(t);
                    Plugin.Log.LogInfo("[LAN] font system: " + tn.Split(',')[0]
                        + " is present, " + (found == null ? 0 : found.Length) + " loaded object(s)");
                    if (found != null)
                    {
                        int n = 0;
                        foreach (UnityEngine.Object o in found)
                        {
                            if (o == null) continue;
                            Plugin.Log.LogInfo("[LAN]   font asset: " + o.name);
                            // Logs at most three asset names, to keep the log short.
                            if (++n >= 3) break;
                        }
                    }
                    // Stops at the first type that resolves, so at most one type's assets are
                    // reported.
                    return;
                }
                Plugin.Log.LogInfo("[LAN] font system: no TextMeshPro types loaded, the game is on Unity UI / IMGUI");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogInfo("[LAN] font system probe failed: " + ex.Message);
            }
        }

        internal static void EnsureStyles()
        {
            if (_stylesReady) return;
            _stylesReady = true;
            // The styles copy GUI.skin.label, which is only usable during an OnGUI pass, so
            // EnsureStyles must be reached from Draw.
            _title = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold };
            _label = new GUIStyle(GUI.skin.label) { fontSize = 12 };
            _small = new GUIStyle(GUI.skin.label) { fontSize = 10, wordWrap = true };
            Font gf = GameFont();
            if (gf != null)
            {
                _title.font = gf;
                _label.font = gf;
                _small.font = gf;
            }
        }

        internal static void Draw(Plugin plugin)
        {
            EnsureStyles();
            // If the game's face was still loading when the panel first opened,
            // the styles lack it; switch once it turns up.
            Font gf = GameFont();
            // Runs on every pass but assigns only when GameFont returns a font other than the one
            // the styles hold, for example when the game's font appears after the engine's was
            // set.
            if (gf != null && _title.font != gf)
            {
                _title.font = gf;
                _label.font = gf;
                _small.font = gf;
            }
            const float h = 380f;
            float left = 20f, top = 20f;
            // width can be changed in the config file
            float width = Mathf.Clamp(Plugin.UiWidth.Value, 320f, 900f);
            GUILayout.BeginArea(new Rect(left, top, width, h), GUI.skin.box);
            GUILayout.Label("ROUNDS LAN Photon  " + plugin.PluginVersionString, _title);
            GUILayout.Label("Toggle this panel with " + Plugin.UiToggleKey.Value, _small);
            GUILayout.Space(4);

            // A null mode counts as auto, and case and surrounding spaces in the config value are
            // ignored. A mode other than auto or host shows no discovery line.
            string mode = (Plugin.DiscoveryMode.Value ?? "auto").Trim().ToLowerInvariant();
            GUILayout.Label("mode: " + mode + "    server: " + Plugin.Address.Value + ":" + Plugin.Port.Value, _label);

            LanDiscovery d = plugin.Discovery;
            if (mode == "auto")
            {
                if (d != null && d.BeaconsHeard > 0)
                {
                    // Seconds since the last accepted announce, shown rounded, so 4.6 shows as 5s
                    // ago.
                    double age = (DateTime.UtcNow - d.LastSeenUtc).TotalSeconds;
                    GUILayout.Label(String.Format("host found: {0}:{1}  ({2:0}s ago, {3} announces)",
                        d.LastAddress, d.LastPort, age, d.BeaconsHeard), _label);
                }
                else
                {
                    GUILayout.Label("listening for a host on udp/" + Plugin.DiscoveryPort.Value + " ...", _label);
                }
            }
            else if (mode == "host")
            {
                GUILayout.Label("this machine advertises itself at " + plugin.AdvertisedAddress()
                    + ":" + Plugin.Port.Value, _label);
                GUILayout.Label("tell the others nothing: their games find it by themselves.", _small);
            }
            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Apply now", GUILayout.Width(110)))
            {
                Settings.Apply("ui", true);
                plugin.LogLine("settings applied from the panel");
            }
            if (GUILayout.Button("Discover again", GUILayout.Width(130)))
            {
                plugin.RestartDiscovery();
            }
            GUILayout.EndHorizontal();
            GUILayout.Label("server: " + Plugin.Address.Value + ":" + Plugin.Port.Value
                + "   (discovery: " + Plugin.DiscoveryMode.Value + ")", _small);

            GUILayout.Space(6);
            GUILayout.Label("LAN room (goes straight to the server, no Steam lobby)", _label);
            GUILayout.BeginHorizontal();
            Plugin.LanRoomName = GUILayout.TextField(Plugin.LanRoomName ?? "rounds-lan", GUILayout.Width(190));
            // The button is drawn before LanBusy is checked, so it still shows while busy. The
            // check only drops the click, which keeps a second host or join from starting.
            if (GUILayout.Button("Host LAN", GUILayout.Width(90)) && !Plugin.LanBusy)
            {
                Plugin.LanBusy = true;
                Plugin.LanStatus = "connecting ...";
                LanRooms.Host(Plugin.LanRoomName, delegate(bool? ok, string msg)
                {
                    // A null result means progress: the message is shown as is and the busy flag
                    // stays set. True or false ends the attempt, clears the flag and adds an OK or
                    // FAILED prefix.
                    Plugin.LanBusy = ok == null;
                    Plugin.LanStatus = ok == null ? msg : (ok.Value ? "OK: " : "FAILED: ") + msg;
                    plugin.LogLine("host lan -> " + Plugin.LanStatus);
                });
            }
            if (GUILayout.Button("Join LAN", GUILayout.Width(90)) && !Plugin.LanBusy)
            {
                Plugin.LanBusy = true;
                Plugin.LanStatus = "connecting ...";
                LanRooms.Join(Plugin.LanRoomName, delegate(bool? ok, string msg)
                {
                    Plugin.LanBusy = ok == null;
                    Plugin.LanStatus = ok == null ? msg : (ok.Value ? "OK: " : "FAILED: ") + msg;
                    plugin.LogLine("join lan -> " + Plugin.LanStatus);
                });
            }
            // Leave is also ignored while a host or join is in progress.
            if (GUILayout.Button("Leave", GUILayout.Width(60)) && !Plugin.LanBusy)
            {
                plugin.LeaveLan();
            }
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(Plugin.LanStatus))
                GUILayout.Label(Plugin.LanStatus, _small);
            GUILayout.Label("session: " + Plugin.Session.Phase
                + (string.IsNullOrEmpty(Plugin.Session.RoomName) ? "" : " '" + Plugin.Session.RoomName + "'")
                + "   (Leave ends it and puts the game's own network settings back)", _small);
            GUILayout.Label("Everyone types the same room name. The host clicks Host LAN, the others Join LAN.", _small);

            GUILayout.Space(2);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Hide (" + Plugin.UiToggleKey.Value + ")", GUILayout.Width(110)))
            {
                plugin.SetPanelVisible(false);
            }
            GUILayout.Label("or click the LAN button in the corner to bring it back", _small);
            GUILayout.EndHorizontal();

            GUILayout.Space(2);
            GUILayout.Label("This machine's addresses (give one to a friend only in manual mode):", _small);
            foreach (string a in plugin.LocalAddresses())
                GUILayout.Label("   " + a, _small);

            GUILayout.Space(2);
            GUILayout.Label("Config: BepInEx/config/" + Plugin.Guid + ".cfg", _small);
            GUILayout.EndArea();
        }
    }
}
