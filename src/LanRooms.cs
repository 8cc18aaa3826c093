/*
 * Hosts or joins a named Photon room on a LAN server by driving PhotonNetwork entirely through
 * reflection, inside a coroutine started on the plugin's instance. Host and Join both lead into
 * CoRoom. CoRoom leaves any room already open through the game's own restart, starts the local
 * server when hosting, connects, and calls CreateRoom or JoinRoom, retrying once after waiting for
 * the master server. It then waits for InRoom and reports through the caller's Report delegate.
 * Once in a room, the optional Rounds With Friends private room page is opened, and its invite
 * label and button are rewritten; the text the button copies is kept in a static field.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace RoundsLanPhoton
{
    internal static class LanRooms
    {
        /// <summary>Host a LAN game: become master locally, then create and reveal the room.</summary>
        internal static void Host(string roomName, Report report)
        {
            Start("CreateRoom", roomName, report);
        }

        /// <summary>Join the other player's LAN game by room name.</summary>
        internal static void Join(string roomName, Report report)
        {
            Start("JoinRoom", roomName, report);
        }

        /// <summary>
        /// With no plugin instance to run the coroutine on, this fails at once through report, not
        /// through Fail, so no recovery is queued. Otherwise the attempt runs over many frames and
        /// report may be called several times before the final true or false.
        /// </summary>
        private static void Start(string kind, string roomName, Report report)
        {
            if (Plugin.Instance == null)
            {
                report(false, "the plugin is not ready");
                return;
            }
            Plugin.Instance.StartCoroutine(CoRoom(kind, roomName, report));
        }

        /// <summary>A LAN attempt failed: make sure the game's own settings are put back.</summary>
        private static void Fail(Report report, string why)
        {
            // The steps run in this order: the session is marked failed, the caller is told, and
            // only then is recovery queued. Recovery runs half a second later on the plugin's
            // coroutine, and is skipped when there is no plugin instance.
            Plugin.Log.LogWarning("[LAN] " + why);
            Plugin.Session.Failed();
            report(false, why + " The game's own settings are being put back.");
            if (Plugin.Instance != null) { Plugin.Instance.StartCoroutine(RecoverSoon()); }
        }

        /// <summary>
        /// WaitForSecondsRealtime ignores Time.timeScale, so the 0.5 s delay also passes while the
        /// game is paused.
        /// </summary>
        private static IEnumerator RecoverSoon()
        {
            yield return new WaitForSecondsRealtime(0.5f);
            Plugin.RecoverNow("the LAN attempt failed");
        }

        /// <summary>
        /// kind must be exactly "CreateRoom" to host; any other value takes the join path. Every
        /// wait below adds Time.unscaledDeltaTime and yields one frame, so each limit is in real
        /// seconds.
        /// </summary>
        private static IEnumerator CoRoom(string kind, string roomName, Report report)
        {
            string what = kind == "CreateRoom" ? "host" : "join";
            if (string.IsNullOrEmpty(roomName))
            {
                // This is reported directly, not through Fail: BeginDial has not run yet, so there
                // is nothing to put back.
                report(false, "the room name is empty");
                yield break;
            }
            Type pn = PhotonReflection.PhotonNetworkType;
            if (pn == null) { Fail(report, "PhotonNetwork not found"); yield break; }

            // The session counts as dialling for the whole attempt.
            Plugin.Session.BeginDial(roomName);

            // A game that is already open is left and rejoined as a LAN room; staying in the
            // one already open is only done if it is this same room.
            if (GetBool(pn, "InRoom"))
            {
                // current is null if CurrentRoom or its Name cannot be read; the comparison below
                // then fails and the room is left.
                string current = PhotonReflection.Get(PhotonReflection.GetStatic(pn, "CurrentRoom"), "Name", false) as string;
                bool amMaster = GetBool(pn, "IsMasterClient");
                // A joiner stays whenever the name matches. A host stays only if it is already
                // master client; otherwise it leaves and goes on to create the room.
                if (current == roomName && (kind == "JoinRoom" || amMaster))
                {
                    Plugin.Session.Opened(roomName);
                    OpenPrivateRoom();
                    DecorateLobby(roomName);
                    report(true, "already in '" + roomName + "' on " + Endpoint()
                        + (amMaster ? ", you are the master" : ", master is the other player"));
                    yield break;
                }
                report(null, "leaving '" + current + "' first ...");
                // The room is left through the game's own network layer, so that the game's
                // state and PhotonNetwork's stay in step.
                yield return GameRestart(pn);
                // Still being in a room after GameRestart's own waits (up to 10 + 10 + 1.5 s, or
                // 12 s on its LeaveRoom path) means the leave did not take.
                if (GetBool(pn, "InRoom"))
                {
                    Fail(report, "could not leave '" + current + "' (state " + StateName(pn) + ")");
                    yield break;
                }
            }

            // A host starts its local LAN server only after BecomeHost.
            if (kind == "CreateRoom")
            {
                // retarget is whatever BecomeHost returns, and it is used only below, to decide
                // whether an existing connection must be dropped.
                bool retarget = Plugin.Instance.BecomeHost();
                string reason;
                // On success, Ensure's out reason is a progress message, and it is passed on with
                // a null ok.
                if (!LocalServer.Ensure(out reason)) { Fail(report, reason); yield break; }
                report(null, reason);

                // Polls for up to 8 real seconds for the server to report itself running.
                float up = 0f;
                while (!LocalServer.Running() && up < 8f)
                {
                    up += Time.unscaledDeltaTime;
                    yield return null;
                }
                if (!LocalServer.Running()) { Fail(report, "the LAN server did not start (see the game log)"); yield break; }

                // A client still connected to the public master must come down before it
                // connects again with the redirected settings.
                if (retarget && GetBool(pn, "IsConnected") && !GetBool(pn, "OfflineMode"))
                {
                    // The disconnect is awaited for at most 5 s; after that the code carries on
                    // whether or not IsConnected has dropped.
                    CallStatic(pn, "Disconnect", Type.EmptyTypes, null);
                    float gone = 0f;
                    while (GetBool(pn, "IsConnected") && gone < 5f) { gone += Time.unscaledDeltaTime; yield return null; }
                }
            }
            // Offline mode is cleared for hosts and joiners alike. SetStatic swallows any failure,
            // so a property that cannot be written leaves the mode as it was.
            SetStatic(pn, "OfflineMode", false);

            // ConnectUsingSettings is called only when the client is not already ready, then
            // IsReady is polled for up to 12 s. The check after this block covers both a timeout
            // and a client that was ready all along.
            if (!IsReady(pn))
            {
                report(null, "connecting to " + Endpoint() + " ...");
                CallStatic(pn, "ConnectUsingSettings", Type.EmptyTypes, null);
                float waited = 0f;
                while (!IsReady(pn) && waited < 12f) { waited += Time.unscaledDeltaTime; yield return null; }
            }
            if (!IsReady(pn))
            {
                Fail(report, "no answer from " + Endpoint() + ". Is the server running on that machine, and is udp reachable?");
                yield break;
            }
            // Photon's DebugOut is raised to ALL only once connected, so the room request and the
            // wait for the room below are logged in full.
            SetPhotonLog(pn);

            // The RWF page is opened before the room request. A false result only skips the
            // message and does not stop the attempt.
            if (OpenPrivateRoom())
            {
                report(null, "opened the private room page");
            }

            // A refused first CreateRoom/JoinRoom is retried once, after waiting for the
            // master server.
            object result;
            string why;
            // A false return from InvokeRoom means the call could not be made at all (a missing
            // type or signature, or an exception), and that is fatal. A call that was made but
            // returned anything other than true counts as a refusal and gets one retry, after
            // WaitForMaster has waited up to 8 s.
            if (!InvokeRoom(kind, pn, roomName, out result, out why)) { Fail(report, why); yield break; }
            if ((result as bool?) != true)
            {
                Plugin.Log.LogInfo("[LAN] " + kind + " refused in state " + StateName(pn)
                    + "; waiting for the master server and retrying once");
                yield return WaitForMaster(pn, 8f);
                if (!InvokeRoom(kind, pn, roomName, out result, out why)) { Fail(report, why); yield break; }
                if ((result as bool?) != true) { Fail(report, kind + " was refused twice (see the game log)"); yield break; }
            }

            // Waits up to 20 real seconds for InRoom. The client's state is logged only when its
            // text changes, so each transition appears once instead of once a frame.
            float opened = 0f;
            string lastSeen = "";
            while (!GetBool(pn, "InRoom") && opened < 20f)
            {
                string now = ClientState(pn);
                if (now != lastSeen) { Plugin.Log.LogInfo("[LAN] state " + now); lastSeen = now; }
                opened += Time.unscaledDeltaTime;
                yield return null;
            }
            if (!GetBool(pn, "InRoom")) { Fail(report, what + " was sent, but no room opened (see the game log)"); yield break; }
            Plugin.Log.LogInfo("[LAN] private room page open=" + PrivateRoomOpen()
                + " players=" + PhotonReflection.Get(PhotonReflection.GetStatic(pn, "CurrentRoom"), "PlayerCount", false));

            bool master = GetBool(pn, "IsMasterClient");
            string landed = null;
            // If the name cannot be read, landed stays null, and that counts as being in the
            // requested room.
            try { landed = PhotonReflection.Get(PhotonReflection.GetStatic(pn, "CurrentRoom"), "Name", false) as string; }
            catch { }
            // Example: asking for "alpha" but landing in "beta" sets landedOtherRoom. The session,
            // the lobby label and the report then all use "beta", and the report adds " (you asked
            // for 'alpha')".
            bool landedOtherRoom = !string.IsNullOrEmpty(landed) && landed != roomName;
            if (landedOtherRoom)
            {
                Plugin.Log.LogWarning("[LAN] the server put this player in room '" + landed
                    + "' although '" + roomName + "' was asked for. With one room on the host"
                    + " this goes unnoticed; with two it joins the wrong one.");
            }
            // The game's own screens want the room's real name.
            Plugin.Session.Opened(landedOtherRoom ? landed : roomName);
            DecorateLobby(landedOtherRoom ? landed : roomName);
            report(true, (kind == "CreateRoom" ? "room '" : "joined '") + (landedOtherRoom ? landed : roomName) + "' on " + Endpoint()
                + (master ? ", you are the master" : ", master is the other player")
                + (landedOtherRoom ? " (you asked for '" + roomName + "')" : ""));
        }

        /// <summary>RWF's private room page, null if Rounds With Friends is not installed.</summary>
        private static Type PrivateRoomType()
        {
            return PhotonReflection.FindType("RWF.PrivateRoomHandler");
        }

        /// <summary>
        /// Null both when RWF is absent and when its static instance is not set yet; callers treat
        /// the two cases alike.
        /// </summary>
        private static object PrivateRoomInstance()
        {
            Type t = PrivateRoomType();
            return t == null ? null : PhotonReflection.GetStatic(t, "instance");
        }

        /// <summary>
        /// Change what the private room page says, once it is known which room was reached:
        /// the invite label shows the LAN room, and its button copies the room and the
        /// address to reach it.
        ///
        /// Everything is reflected: RWF is optional.
        /// </summary>
        internal static void DecorateLobby(string roomName)
        {
            // Each early return leaves the page as it was without a log line. Any exception, for
            // example from a changed RWF layout, is caught and logged as a warning.
            try
            {
                object handler = PrivateRoomInstance();
                if (handler == null) { return; }
                Component label = PhotonReflection.Get(handler, "inviteText", false) as Component;
                if (label == null) { return; }

                string shown = Plugin.Address.Value == "127.0.0.1"
                    ? LocalServer.BestLanAddress() : Plugin.Address.Value;
                // The line is kept in a static field because the click handler takes no arguments
                // and reads the field when the button is pressed.
                _lobbyLine = "room " + roomName + " on " + shown;
                SetTmp(label, "LAN ROOM: " + roomName.ToUpperInvariant());

                // The button is on this label or one above it: rewire it to the line shown.
                Type tButton = PhotonReflection.FindType("UnityEngine.UI.Button");
                Component button = null;
                Transform t = label.transform;
                // Walks from the label up through each parent until a UnityEngine.UI.Button is
                // found. If that type cannot be found, button stays null and the loop climbs to
                // the root without a match.
                while (t != null && button == null)
                {
                    button = tButton != null ? t.GetComponent(tButton) as Component : null;
                    t = t.parent;
                }
                if (button == null) { return; }
                object unityEvent = PhotonReflection.Get(button, "onClick", false);
                if (unityEvent == null) { return; }
                // RemoveAllListeners clears only the listeners added at run time; persistent ones
                // set in the editor are not affected. Repeated calls therefore leave a single copy
                // handler.
                unityEvent.GetType().GetMethod("RemoveAllListeners").Invoke(unityEvent, null);
                MethodInfo add = unityEvent.GetType().GetMethod("AddListener");
                // The delegate is built for whatever parameter type AddListener takes and is bound
                // to the private static CopyLobbyLine, so that method must stay parameterless and
                // return void.
                Delegate action = Delegate.CreateDelegate(add.GetParameters()[0].ParameterType,
                    typeof(LanRooms).GetMethod("CopyLobbyLine", BindingFlags.Static | BindingFlags.NonPublic));
                add.Invoke(unityEvent, new object[] { action });
                Plugin.Log.LogInfo("[LAN] lobby: INVITE is now 'LAN ROOM: " + roomName + "' (click copies '" + _lobbyLine + "')");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[LAN] lobby label failed: " + ex.Message); }
        }

        /// <summary>
        /// The text the rewired invite button copies; it stays empty until DecorateLobby reaches a
        /// label.
        /// </summary>
        private static string _lobbyLine = "";

        private static void CopyLobbyLine()
        {
            try
            {
                // Clipboard errors are swallowed, so a failed copy leaves no log line.
                GUIUtility.systemCopyBuffer = _lobbyLine;
                Plugin.Log.LogInfo("[LAN] lobby: copied '" + _lobbyLine + "'");
            }
            catch { }
        }

        /// <summary>
        /// Sets a public instance property named text by reflection, so any label type with such a
        /// property works; an object without one is left unchanged.
        /// </summary>
        private static void SetTmp(object tmp, string s)
        {
            PropertyInfo p = tmp.GetType().GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
            if (p != null) { p.SetValue(tmp, s, null); }
        }

        /// <summary>
        /// Show RWF's private room page by calling its Open(); false if Rounds With Friends
        /// is not installed, its page is not there yet, or the call failed.
        /// </summary>
        internal static bool OpenPrivateRoom()
        {
            try
            {
                Type t = PrivateRoomType();
                if (t == null) { Plugin.Log.LogInfo("[LAN] Rounds With Friends is not installed: no private room page to open"); return false; }
                object handler = PhotonReflection.GetStatic(t, "instance");
                if (handler == null) { Plugin.Log.LogWarning("[LAN] RWF is loaded but its private room page is not in the menu yet"); return false; }
                // Only a parameterless Open is accepted, whether public or not.
                MethodInfo open = t.GetMethod("Open", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (open == null) { Plugin.Log.LogWarning("[LAN] RWF PrivateRoomHandler.Open() not found"); return false; }
                open.Invoke(handler, null);
                Plugin.Log.LogInfo("[LAN] opened RWF's private room page");
                return true;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[LAN] could not open the private room page: " + ex.Message); }
            return false;
        }

        /// <summary>
        /// Returns "True" or "False" from the page's IsOpen, "no-page" when there is no page, and
        /// "?" when IsOpen is not a bool or reading it throws.
        /// </summary>
        internal static string PrivateRoomOpen()
        {
            try
            {
                object handler = PrivateRoomInstance();
                if (handler == null) { return "no-page"; }
                object isOpen = PhotonReflection.Get(handler, "IsOpen", false);
                return isOpen is bool ? ((bool)isOpen).ToString() : "?";
            }
            catch { return "?"; }
        }

        /// <summary>
        /// DebugOut is taken from the LoadBalancingPeer when there is one, and from the client
        /// itself otherwise. The value is parsed from the name ALL, so an enum without that member
        /// throws and is logged as a warning.
        /// </summary>
        private static void SetPhotonLog(Type pn)
        {
            try
            {
                object client = PhotonReflection.GetStatic(pn, "NetworkingClient");
                if (client == null) { return; }
                object peer = PhotonReflection.Get(client, "LoadBalancingPeer", false);
                PropertyInfo p = (peer != null ? peer.GetType() : client.GetType())
                    .GetProperty("DebugOut", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (p == null || !p.CanWrite) { Plugin.Log.LogWarning("[LAN] no DebugOut to set"); return; }
                p.SetValue(peer ?? client, Enum.Parse(p.PropertyType, "ALL"), null);
                Plugin.Log.LogInfo("[LAN] photon debug: ALL");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[LAN] photon log level failed: " + ex.Message); }
        }

        /// <summary>
        /// Builds a one-line trace of the client for CoRoom's wait loop. An exception anywhere
        /// yields "trace failed: " plus its message instead of reaching the loop.
        /// </summary>
        private static string ClientState(Type pn)
        {
            try
            {
                object client = PhotonReflection.GetStatic(pn, "NetworkingClient");
                string s = "Ready=" + GetBool(pn, "InRoom");
                if (client != null)
                {
                    s += " State=" + PhotonReflection.Get(client, "State", false)
                       + " Server=" + PhotonReflection.Get(client, "Server", false)
                       + " Addr=" + PhotonReflection.Get(client, "ServerAddress", false)
                       + " Game=" + PhotonReflection.Get(client, "GameServerAddress", false)
                       + " Peer=" + PhotonReflection.Get(PhotonReflection.Get(client, "LoadBalancingPeer", false), "PeerState", false);
                }
                return s + " Conn=" + GetBool(pn, "IsConnected") + " Ready=" + GetBool(pn, "IsConnectedAndReady");
            }
            catch (Exception ex) { return "trace failed: " + ex.Message; }
        }

        /// <summary>
        /// Leave the current game the way the game does, through
        /// NetworkConnectionHandler.NetworkRestart, and wait until it is out and the scene
        /// has reloaded. Without the handler, PhotonNetwork.LeaveRoom is used instead.
        /// </summary>
        internal static IEnumerator GameRestart(Type pn)
        {
            // If the handler type, its static instance or a public parameterless NetworkRestart is
            // missing, the LeaveRoom path is taken instead.
            object handler = null;
            MethodInfo restart = null;
            Type tHandler = PhotonReflection.FindType("NetworkConnectionHandler");
            if (tHandler != null)
            {
                handler = PhotonReflection.GetStatic(tHandler, "instance");
                restart = tHandler.GetMethod("NetworkRestart", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            }
            if (handler == null || restart == null)
            {
                Plugin.Log.LogWarning("[LAN] NetworkConnectionHandler.NetworkRestart not found; leaving with LeaveRoom");
                // The fallback leaves with LeaveRoom(false), then waits up to 12 s for the master
                // server, connecting again once if the client ends up disconnected.
                CallStatic(pn, "LeaveRoom", new[] { typeof(bool) }, new object[] { false });
                yield return WaitForMaster(pn, 12f);
                yield break;
            }

            // The restart reloads the scene, which resets timeSinceLevelLoad.
            float before = Time.timeSinceLevelLoad;
            restart.Invoke(handler, null);
            Plugin.Log.LogInfo("[LAN] asked the game to leave the room (NetworkRestart)");

            // First phase: up to 10 s until the client is out of the room and disconnected, or
            // offline. Second phase: up to 10 s until timeSinceLevelLoad drops below the value
            // taken before the restart, which marks the reload. Either limit just ends the wait;
            // the caller checks InRoom afterwards.
            float t0 = 0f;
            while (t0 < 10f && !LeftEverything(pn)) { t0 += Time.unscaledDeltaTime; yield return null; }
            float t1 = 0f;
            while (Time.timeSinceLevelLoad >= before && t1 < 10f) { t1 += Time.unscaledDeltaTime; yield return null; }
            // the scene has reloaded: let the new level and its scripts run their Start/Awake
            yield return new WaitForSecondsRealtime(1.5f);
            // The logged time is t0 + t1 and leaves out the fixed 1.5 s pause.
            Plugin.Log.LogInfo("[LAN] game restarted its network (" + (t0 + t1).ToString("0.0") + " s), state " + StateName(pn));
        }

        /// <summary>The client's State as a number, or -1 if it cannot be read.</summary>
        private static int StateValue(Type pn)
        {
            // Convert.ToInt32 turns the State enum into its number. A missing client or State, or
            // any failure, gives -1, which matches none of the states tested in OnMaster and
            // WaitForMaster.
            try
            {
                object client = PhotonReflection.GetStatic(pn, "NetworkingClient");
                object s = client == null ? null : PhotonReflection.Get(client, "State", false);
                return s == null ? -1 : Convert.ToInt32(s);
            }
            catch { return -1; }
        }

        /// <summary>
        /// Gives the state's name followed by its number in parentheses. Unlike StateValue it has
        /// no try/catch, so an exception from these reads reaches the caller.
        /// </summary>
        private static string StateName(Type pn)
        {
            object client = PhotonReflection.GetStatic(pn, "NetworkingClient");
            object s = client == null ? null : PhotonReflection.Get(client, "State", false);
            return s == null ? "unknown" : s + " (" + StateValue(pn) + ")";
        }

        /// <summary>
        /// The client is on the master server (state 15 or 4) and ready: the state from
        /// which CreateRoom and JoinRoom are tried again.
        /// </summary>
        private static bool OnMaster(Type pn)
        {
            // An unreadable state (-1) fails this check even when the client is ready.
            int s = StateValue(pn);
            return (s == 15 || s == 4) && IsReady(pn);
        }

        /// <summary>Wait until PUN reports a live master connection, or the limit passes.</summary>
        private static IEnumerator WaitForMaster(Type pn, float limit)
        {
            float t = 0f;
            bool redialled = false;
            // The redial happens at most once per call, even if the client drops back to state 14
            // later; after that the loop only waits out the limit.
            while (!OnMaster(pn) && t < limit)
            {
                // A leave can leave the PUN client at Disconnected with nothing dialling:
                // connect again, once.
                if (!redialled && StateValue(pn) == 14)
                {
                    redialled = true;
                    Plugin.Log.LogInfo("[LAN] client is disconnected after the leave; connecting again");
                    CallStatic(pn, "ConnectUsingSettings", Type.EmptyTypes, null);
                }
                t += Time.unscaledDeltaTime;
                yield return null;
            }
        }

        /// <summary>Out of the room and disconnected, or in offline mode.</summary>
        private static bool LeftEverything(Type pn)
        {
            // Offline mode counts as already out, so the restart's first wait ends at once in that
            // mode.
            if (GetBool(pn, "OfflineMode")) { return true; }
            return !GetBool(pn, "InRoom") && !GetBool(pn, "IsConnected");
        }

        private static string Endpoint()
        {
            // The configured address and port joined by a colon; the raw address is shown, even
            // when it is loopback.
            return Plugin.Address.Value + ":" + Plugin.Port.Value;
        }

        private static bool IsReady(Type pn)
        {
            // Falls back to IsConnected when IsConnectedAndReady cannot be read as a bool.
            object v = PhotonReflection.GetStatic(pn, "IsConnectedAndReady");
            return v is bool ? (bool)v : GetBool(pn, "IsConnected");
        }

        private static bool InvokeRoom(string kind, Type pn, string roomName, out object result, out string why)
        {
            result = null;
            why = "";
            // The options are built on both paths but passed only to CreateRoom: at most 16
            // players, not listed in lobbies, open, and with a leaving player's cached events
            // cleaned up. Each is set through TrySet, so a missing property is skipped silently.
            Type tOptions = PhotonReflection.FindType("Photon.Realtime.RoomOptions");
            Type tLobby = PhotonReflection.FindType("Photon.Realtime.TypedLobby");
            if (tOptions == null || tLobby == null) { why = "RoomOptions or TypedLobby not found"; return false; }

            object options = Activator.CreateInstance(tOptions);
            TrySet(options, "MaxPlayers", (byte)16);
            TrySet(options, "IsVisible", false);
            TrySet(options, "IsOpen", true);
            TrySet(options, "CleanupCacheOnLeave", true);
            // Uses TypedLobby.Default when it can be read, and a new TypedLobby otherwise.
            object lobby = PhotonReflection.GetStatic(tLobby, "Default");
            if (lobby == null) { lobby = Activator.CreateInstance(tLobby); }

            MethodInfo m;
            object[] args;
            if (kind == "CreateRoom")
            {
                // Only the exact overloads CreateRoom(string, RoomOptions, TypedLobby, string[])
                // and JoinRoom(string, string[]) are looked up; the string[] argument is passed as
                // null on both paths.
                m = pn.GetMethod("CreateRoom", new[] { typeof(string), tOptions, tLobby, typeof(string[]) });
                args = new[] { (object)roomName, options, lobby, null };
            }
            else
            {
                m = pn.GetMethod("JoinRoom", new[] { typeof(string), typeof(string[]) });
                args = new[] { (object)roomName, null };
            }
            if (m == null) { why = kind + " signature not found"; return false; }

            // True here only means the call completed; result holds its return value, which CoRoom
            // checks for true. A TargetInvocationException is unwrapped, so why names the
            // exception thrown by the invoked method.
            try { result = m.Invoke(null, args); return true; }
            catch (Exception ex) { TargetInvocationException tie = ex as TargetInvocationException; Exception inner = tie != null && tie.InnerException != null ? tie.InnerException : ex; why = kind + " threw " + inner.GetType().Name + ": " + inner.Message; return false; }
        }

        /// <summary>
        /// Anything other than a real true, including null or a value that is not a bool, reads as
        /// false.
        /// </summary>
        private static bool GetBool(Type t, string name)
        {
            object v = PhotonReflection.GetStatic(t, name);
            return (v as bool?) == true;
        }

        /// <summary>
        /// Only public static properties that can be written are set; any error is swallowed.
        /// </summary>
        private static void SetStatic(Type t, string name, object value)
        {
            try
            {
                PropertyInfo p = t.GetProperty(name, BindingFlags.Static | BindingFlags.Public);
                if (p != null && p.CanWrite) { p.SetValue(null, value, null); }
            }
            catch { }
        }

        /// <summary>
        /// Returns null alike when the method is missing, when it throws, and when it returns null
        /// or void, so callers cannot tell these cases apart.
        /// </summary>
        private static object CallStatic(Type t, string name, Type[] types, object[] args)
        {
            try
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Static | BindingFlags.Public, null, types, null);
                return m == null ? null : m.Invoke(null, args);
            }
            catch { return null; }
        }

        /// <summary>
        /// Looks up a public instance property. A missing or read-only property is skipped, and a
        /// value of the wrong type throws inside the try and is swallowed.
        /// </summary>
        private static void TrySet(object target, string property, object value)
        {
            try
            {
                PropertyInfo p = target.GetType().GetProperty(property);
                if (p != null && p.CanWrite) { p.SetValue(target, value, null); }
            }
            catch { }
        }

        /// <summary>
        /// ok is null for progress messages, true on success and false on failure; progress calls
        /// can come before either.
        /// </summary>
        internal delegate void Report(bool? ok, string message);
    }
}
