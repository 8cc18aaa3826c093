// Stand-in for the game's Photon client (Photon.Realtime, Photon.Pun): the load-balancing client that
// dials the master named in AppSettings, is sent on to the game server for a room, and the static
// PhotonNetwork face the game and the plugin use. Written from the plugin's calls; not the real library.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class AppSettings
    {
        public string AppIdRealtime = "";
        public string FixedRegion = "";
        public bool UseNameServer = true;
        public string Server = "";
        public int Port;
    }

    public enum ServerConnection { MasterServer, GameServer, NameServer }

    public enum ClientState
    {
        PeerCreated = 0, ConnectingToGameServer = 2, Joining = 5, Joined = 9,
        ConnectingToMasterServer = 12, Disconnected = 14, ConnectedToMasterServer = 15,
    }

    public class RoomOptions
    {
        public byte MaxPlayers { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsOpen { get; set; } = true;
        public bool CleanupCacheOnLeave { get; set; } = true;
    }

    public class TypedLobby
    {
        public static readonly TypedLobby Default = new TypedLobby();
    }

    public class Room
    {
        public string Name { get; internal set; }
        public int PlayerCount { get; internal set; }
        public int MasterClientId { get; internal set; }
    }

    public class LoadBalancingPeer : PhotonPeer { }

    public class LoadBalancingClient
    {
        // Parameter keys of the datagrams, shared with the stand-in server.
        internal const byte RoomName = 255, Address = 230, AppId = 220, Protocol = 221, Actor = 254, Master = 253, Players = 252, Error = 240;
        internal const byte OpHello = 230, OpCreate = 227, OpJoin = 226, OpLeaveRoom = 254, EvPlayers = 255;

        SerializationProtocol _protocol = SerializationProtocol.GpBinaryV18;
        byte _roomOp;
        string _roomName, _appId;

        public LoadBalancingPeer LoadBalancingPeer { get; } = new LoadBalancingPeer();
        public ClientState State { get; private set; } = ClientState.PeerCreated;
        public ServerConnection Server { get; private set; }
        public string ServerAddress => LoadBalancingPeer.ServerAddress;
        public string GameServerAddress { get; private set; }
        internal Room CurrentRoom { get; private set; }
        internal int LocalActor { get; private set; }

        public SerializationProtocol SerializationProtocol
        {
            get => _protocol;
            [MethodImpl(MethodImplOptions.NoInlining)] set => _protocol = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Connect(string serverAddress, string appId, ServerConnection serverType)
        {
            _appId = appId;
            if (!LoadBalancingPeer.Connect(serverAddress)) { State = ClientState.Disconnected; return false; }
            Server = serverType;
            State = serverType == ServerConnection.GameServer ? ClientState.ConnectingToGameServer : ClientState.ConnectingToMasterServer;
            return Send(OpHello, AppId, appId ?? "", Protocol, SerializationProtocol);
        }

        /// The address the master gave for the game server, on the transport's port. UDP is the
        /// only transport here, so its own port stays.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string ReplacePortWithAlternative(string address) => address;

        bool Send(byte code, params object[] pairs)
        {
            var parameters = new Dictionary<byte, object>();
            for (int i = 0; i + 1 < pairs.Length; i += 2) parameters[(byte)pairs[i]] = pairs[i + 1];
            return LoadBalancingPeer.SendOperation(code, parameters, SendOptions.SendReliable);
        }

        /// Create (227) or join (226) goes to the master first, which names the game server.
        internal bool OpRoom(byte code, string roomName)
        {
            if (State != ClientState.ConnectedToMasterServer || string.IsNullOrEmpty(roomName)) return false;
            _roomOp = code;
            _roomName = roomName;
            State = ClientState.Joining;
            return Send(code, RoomName, roomName);
        }

        internal bool OpLeave()
        {
            if (CurrentRoom == null) return false;
            Send(OpLeaveRoom, RoomName, CurrentRoom.Name);
            Disconnect();
            return true;
        }

        internal void Disconnect()
        {
            LoadBalancingPeer.Disconnect();
            CurrentRoom = null;
            State = ClientState.Disconnected;
        }

        /// Handles what came in; called every frame by PhotonHandler.
        internal void Service()
        {
            if (LoadBalancingPeer.PeerState == PeerStateValue.Disconnected) return;
            var messages = LoadBalancingPeer.Service();
            if (messages == null) { Disconnect(); return; }
            foreach (var m in messages) Handle(m);
        }

        /// <summary>
        /// Replies only change State, CurrentRoom and LocalActor. No PUN callbacks such as
        /// OnJoinedRoom or OnCreateRoomFailed are raised, so callers have to poll these properties.
        /// </summary>
        void Handle(Message m)
        {
            m.Parameters.TryGetValue(Error, out var error);
            if (m.Kind == "ev" && m.Code == EvPlayers && CurrentRoom != null)
            {
                CurrentRoom.PlayerCount = int.Parse(m.Parameters[Players]);
                CurrentRoom.MasterClientId = int.Parse(m.Parameters[Master]);
            }
            else if (m.Kind != "re") return;
            else if (m.Code == OpHello && Server == ServerConnection.MasterServer) State = ClientState.ConnectedToMasterServer;
            else if (m.Code == OpHello) { State = ClientState.Joining; Send(_roomOp, RoomName, _roomName); }
            else if (m.ReturnCode != 0)
            {
                Debug.LogWarning("[Photon] op " + m.Code + " '" + _roomName + "' failed: " + error);
                if (Server == ServerConnection.MasterServer) State = ClientState.ConnectedToMasterServer;
                else Disconnect();
            }
            else if (Server == ServerConnection.MasterServer)
            {
                GameServerAddress = ReplacePortWithAlternative(m.Parameters[Address]);
                Connect(GameServerAddress, _appId, ServerConnection.GameServer);
            }
            else
            {
                LocalActor = int.Parse(m.Parameters[Actor]);
                CurrentRoom = new Room { Name = _roomName, PlayerCount = int.Parse(m.Parameters[Players]), MasterClientId = int.Parse(m.Parameters[Master]) };
                State = ClientState.Joined;
            }
        }
    }
}

namespace Photon.Pun
{
    public class ServerSettings
    {
        public AppSettings AppSettings = new AppSettings();
    }

    /// Runs the client's incoming messages from the frame loop.
    public class PhotonHandler : MonoBehaviour
    {
        void Update() => PhotonNetwork.NetworkingClient.Service();
    }

    public static class PhotonNetwork
    {
        static bool _offline;

        static PhotonNetwork()
        {
            var go = new GameObject("PhotonMono");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<PhotonHandler>();
        }

        public static ServerSettings PhotonServerSettings { get; } = new ServerSettings();
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        /// Offline play counts as connected, with no server behind it.
        public static bool OfflineMode
        {
            get => _offline;
            set
            {
                // Switching offline mode on drops a live connection here and raises no callbacks,
                // while PUN refuses the switch with a logged error when already connected.
                if (value && NetworkingClient.LoadBalancingPeer.PeerState != PeerStateValue.Disconnected) NetworkingClient.Disconnect();
                _offline = value;
            }
        }

        public static bool IsConnected => _offline || NetworkingClient.LoadBalancingPeer.PeerState == PeerStateValue.Connected;
        public static bool IsConnectedAndReady => _offline || NetworkingClient.State == ClientState.ConnectedToMasterServer || NetworkingClient.State == ClientState.Joined;
        /// <summary>
        /// While offline this stub never has a room, so InRoom is false and no room can be made.
        /// PUN creates a local offline room on CreateRoom.
        /// </summary>
        public static Room CurrentRoom => _offline ? null : NetworkingClient.CurrentRoom;
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => _offline || (InRoom && CurrentRoom.MasterClientId == NetworkingClient.LocalActor);

        /// Dials the master server that AppSettings name, read when the call runs. A name server
        /// (the cloud) can't be reached from here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ConnectUsingSettings()
        {
            var settings = PhotonServerSettings.AppSettings;
            // With UseNameServer set, this stub logs a warning and returns false. PUN instead
            // dials the Photon Cloud name server and goes on to the master of the chosen region.
            if (settings.UseNameServer)
            {
                Debug.LogWarning("[Photon] ConnectUsingSettings: no name server can be reached here (region '" + settings.FixedRegion + "'); staying disconnected");
                return false;
            }
            // Dialling a master directly, the client speaks GpBinaryV16.
            NetworkingClient.SerializationProtocol = SerializationProtocol.GpBinaryV16;
            Debug.Log("[Photon] connecting to the master at " + settings.Server + ":" + settings.Port + " (" + NetworkingClient.SerializationProtocol + ")");
            return NetworkingClient.Connect(settings.Server + ":" + settings.Port, settings.AppIdRealtime, ServerConnection.MasterServer);
        }

        public static void Disconnect() => NetworkingClient.Disconnect();
        /// <summary>
        /// Leaving a room here disconnects altogether and ignores becomeInactive. PUN returns the
        /// client to the master server after it leaves.
        /// </summary>
        public static bool LeaveRoom(bool becomeInactive) => NetworkingClient.OpLeave();
        /// <summary>
        /// The room options, lobby and expected users are ignored, and a null or empty name fails
        /// in OpRoom, whereas PUN lets the server pick a name when none is given.
        /// </summary>
        public static bool CreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby, string[] expectedUsers) => NetworkingClient.OpRoom(LoadBalancingClient.OpCreate, roomName);
        public static bool JoinRoom(string roomName, string[] expectedUsers) => NetworkingClient.OpRoom(LoadBalancingClient.OpJoin, roomName);
    }
}
