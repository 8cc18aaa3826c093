// Stand-in for the game's Photon client, transport part (ExitGames.Client.Photon): a peer that talks
// UDP to one server, in a plain text datagram format that the stand-in LAN server (stubs/luxon_server.exe)
// reads. Written from the plugin's calls; not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public enum DebugLevel { OFF, ERROR, WARNING, INFO, ALL }
    public enum PeerStateValue { Disconnected, Connecting, Connected }
    public enum SerializationProtocol { GpBinaryV16, GpBinaryV18 }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }

    /// One datagram from the server: "re CODE RETURNCODE" or "ev CODE", then key=value lines.
    public sealed class Message
    {
        public string Kind;
        public byte Code;
        public int ReturnCode;
        public readonly Dictionary<byte, string> Parameters = new Dictionary<byte, string>();

        internal static Message Parse(string text)
        {
            var lines = text.Split('\n');
            var head = lines[0].Split(' ');
            var m = new Message { Kind = head[0], Code = head.Length > 1 ? byte.Parse(head[1]) : (byte)0, ReturnCode = head.Length > 2 ? int.Parse(head[2]) : 0 };
            foreach (var line in lines.Skip(1).Where(l => l.Contains("=")))
                m.Parameters[byte.Parse(line.Substring(0, line.IndexOf('=')))] = line.Substring(line.IndexOf('=') + 1);
            return m;
        }
    }

    public class PhotonPeer
    {
        /// <summary>
        /// Five seconds of silence drops the peer here, a fixed value. PhotonPeer's
        /// DisconnectTimeout is a settable number of milliseconds, ten seconds by default.
        /// </summary>
        public const float DisconnectTimeoutSeconds = 5f;
        Socket _socket;
        float _lastReceive, _lastPing;

        public PeerStateValue PeerState { get; private set; }
        public DebugLevel DebugOut { get; set; } = DebugLevel.ERROR;
        public string ServerAddress { get; private set; }

        /// Opens the UDP channel to "ip:port". Only an IP address is dialled: no name lookups.
        internal bool Connect(string address)
        {
            Disconnect();
            int colon = address.LastIndexOf(':');
            if (colon < 0 || !IPAddress.TryParse(address.Substring(0, colon), out var ip) || !int.TryParse(address.Substring(colon + 1), out var port))
            {
                Debug.LogWarning("[Photon] not an ip:port address: " + address);
                return false;
            }
            _socket = new Socket(ip.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            _socket.Connect(new IPEndPoint(ip, port));
            ServerAddress = address;
            PeerState = PeerStateValue.Connecting;
            _lastReceive = _lastPing = Time.realtimeSinceStartup;
            return true;
        }

        internal void Disconnect()
        {
            _socket?.Close();
            _socket = null;
            PeerState = PeerStateValue.Disconnected;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool SendOperation(byte operationCode, Dictionary<byte, object> operationParameters, SendOptions sendOptions)
        {
            var text = new StringBuilder("op " + operationCode);
            foreach (var p in operationParameters) text.Append('\n').Append(p.Key).Append('=').Append(p.Value);
            if (DebugOut == DebugLevel.ALL) Debug.Log("[Photon] send op " + operationCode + " to " + ServerAddress + ": " + string.Join(", ", operationParameters.Select(p => p.Key + "=" + p.Value)));
            return Send(text.ToString());
        }

        bool Send(string text)
        {
            if (_socket == null) return false;
            try { _socket.Send(Encoding.UTF8.GetBytes(text)); return true; }
            catch (SocketException) { return false; }
        }

        /// Reads what has come in; null once the server is gone (refused, or silent past the timeout).
        internal List<Message> Service()
        {
            var list = new List<Message>();
            if (_socket == null) return list;
            float now = Time.realtimeSinceStartup;
            try
            {
                var buffer = new byte[8192];
                while (_socket.Poll(0, SelectMode.SelectRead))
                {
                    int n = _socket.Receive(buffer);
                    _lastReceive = now;
                    PeerState = PeerStateValue.Connected;
                    var text = Encoding.UTF8.GetString(buffer, 0, n);
                    if (text == "pong") continue;
                    if (DebugOut == DebugLevel.ALL) Debug.Log("[Photon] received from " + ServerAddress + ": " + text.Replace('\n', ' '));
                    list.Add(Message.Parse(text));
                }
            }
            catch (SocketException e)
            {
                Debug.LogWarning("[Photon] " + ServerAddress + ": " + e.SocketErrorCode);
                return null;
            }
            if (now - _lastReceive > DisconnectTimeoutSeconds)
            {
                Debug.LogWarning("[Photon] " + ServerAddress + " stopped answering (timeout)");
                return null;
            }
            if (now - _lastPing >= 1f) { _lastPing = now; Send("ping"); }
            return list;
        }
    }
}
