/*
 * Finds a LAN host over UDP broadcast on one shared port. A beacon instance broadcasts its address
 * and Photon port every two seconds on each IPv4 subnet and answers queries directly. A listener
 * broadcasts queries and records the host address and port from each announce or reply. Start
 * binds the socket and runs Loop on a background thread, which alternates sending with draining
 * received datagrams through Handle. Stop clears the running flag, waits for the thread and closes
 * the socket. Finds are reported through the onFound callback and the Last* properties.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RoundsLanPhoton
{
    /// <summary>
    /// Finds the LAN host over UDP instead of making somebody type an address.
    ///
    /// The host's plugin announces itself ("beacon"); every other game listens
    /// ("listener"), and it also asks now and then, because a plugin that comes
    /// up a few seconds after the game still has to find the server.
    ///
    /// Works anywhere a game can open a socket:  no admin, no router, no
    /// proxy, no IT contact in between.
    /// </summary>
    public sealed class LanDiscovery : IDisposable
    {
        /// <summary>Protocol marker.  Starts both datagrams, and is how you
        /// recognise our datagrams among all the chatter on the network.</summary>
        public const string Magic = "ROUNDS-LAN-PHOTON1";
        /// <summary>
        /// A query is the magic followed by a question mark, while an announce is
        /// magic|address|port, so the two are told apart by exact comparison with this string.
        /// </summary>
        public const string Query = Magic + "?";
        /// <summary>Any free UDP port works, it is only a rendezvous point.
        /// Everyone uses the one in the config file.</summary>
        public const int DefaultPort = 47777;

        private readonly int _port;
        private readonly bool _beacon;
        private readonly int _photonPort;
        private readonly string _advertiseAddress;
        private readonly Action<string, int> _onFound;
        private readonly Action<string> _log;

        private UdpClient _client;
        private Thread _thread;
        /// <summary>
        /// Volatile because Stop clears it from another thread while Loop polls it.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Tick stamps of the last announce and the last query. Beacon and Ask compare them with
        /// the current time to pace their sends.
        /// </summary>
        private long _lastAnnounceTicks;
        private string _lastLoggedAddress;
        private long _lastQueryTicks;

        public string LastAddress { get; private set; }
        public int LastPort { get; private set; }
        public DateTime LastSeenUtc { get; private set; }
        public int BeaconsHeard { get; private set; }
        public bool IsBeacon { get { return _beacon; } }
        public bool IsRunning { get { return _running; } }

        /// <summary>
        /// Together with _lastLoggedAddress, this keeps repeated announces from the same host from
        /// being logged again. Only a change of address or port logs.
        /// </summary>
        private int _lastLoggedPort = -1;

        public LanDiscovery(int port, bool beacon, string advertiseAddress,
                            int photonPort, Action<string, int> onFound, Action<string> log)
        {
            // A port of zero or below falls back to DefaultPort, so an unset config value still
            // meets the others on the shared port.
            _port = port > 0 ? port : DefaultPort;
            _beacon = beacon;
            _advertiseAddress = advertiseAddress ?? "";
            _photonPort = photonPort;
            _onFound = onFound;
            // A null log becomes a no-op, so every later call can log without a null check.
            _log = log ?? (_ => { });
        }

        public void Start()
        {
            try
            {
                _client = new UdpClient();
                // ReuseAddress is set before Bind so that another socket on this machine can bind
                // the same port.
                _client.Client.SetSocketOption(SocketOptionLevel.Socket,
                    SocketOptionName.ReuseAddress, true);
                _client.EnableBroadcast = true;
                // Binding to IPAddress.Any on the fixed port is what lets broadcasts from other
                // machines arrive. Any failure here is logged and leaves the instance not running.
                _client.Client.Bind(new IPEndPoint(IPAddress.Any, _port));
                _running = true;
                _thread = new Thread(Loop) { IsBackground = true, Name = "RoundsLanDiscovery" };
                _thread.Start();
                _log("[LAN] discovery started (" + (_beacon ? "beacon" : "listener") + ") on udp/" + _port);
            }
            catch (Exception ex)
            {
                _log("[LAN] discovery could not start: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs until Stop clears _running. A disposed socket ends the loop, because Stop has
        /// closed it. A SocketException waits 250 ms and retries, and any other error is logged and
        /// retried after one second, so a passing network fault does not end discovery.
        /// </summary>
        private void Loop()
        {
            // Receive overwrites this endpoint with each sender's address, so one instance serves
            // every datagram.
            var any = new IPEndPoint(IPAddress.Any, 0);
            while (_running)
            {
                try
                {
                    if (_beacon) Beacon();
                    else Ask();
                    // drain incoming datagrams
                    while (_client.Available > 0)
                    {
                        // Receive blocks, which is why it is only called while Available reports
                        // queued data; the loop never waits on an empty socket.
                        byte[] data = _client.Receive(ref any);
                        Handle(data, any);
                    }
                    // This 100 ms pause sets how often received datagrams are drained. The send
                    // pacing lives in Beacon and Ask.
                    Thread.Sleep(100);
                }
                catch (ObjectDisposedException) { break; }
                catch (SocketException) { Thread.Sleep(250); }
                catch (Exception ex)
                {
                    _log("[LAN] discovery loop error: " + ex.Message);
                    Thread.Sleep(1000);
                }
            }
        }

        // -------------------------------------------------------------- beacon

        private void Beacon()
        {
            long now = DateTime.UtcNow.Ticks;
            // one second apart would be plenty, two is kinder to the network
            if (now - Interlocked.Read(ref _lastAnnounceTicks) < 2L * TimeSpan.TicksPerSecond) return;
            // The stamp is taken before sending, so the next announce is due two seconds from now
            // no matter how many sends succeed.
            Interlocked.Exchange(ref _lastAnnounceTicks, now);

            int sent = 0;
            foreach (var pair in InterfaceBroadcasts())
            {
                string msg = Magic + "|" + pair.Key + "|" + _photonPort;
                byte[] payload = Encoding.ASCII.GetBytes(msg);
                try
                {
                    _client.Send(payload, payload.Length,
                        new IPEndPoint(pair.Value, _port));
                    sent++;
                }
                catch { /* a subnet that refuses broadcasts is not an error here */ }
            }

            if (sent == 0)
            {
                // Enough of a network to run a plugin, too little to know your
                // own broadcast: send to the limited broadcast address instead.
                string msg = Magic + "|" + _advertiseAddress + "|" + _photonPort;
                byte[] payload = Encoding.ASCII.GetBytes(msg);
                try
                {
                    _client.Send(payload, payload.Length,
                        new IPEndPoint(IPAddress.Broadcast, _port));
                }
                catch (Exception ex)
                {
                    _log("[LAN] beacon send failed: " + ex.Message);
                }
            }
        }

        // ------------------------------------------------------- asking around

        // A listener asks on every subnet; a beacon that hears it answers directly.
        private void Ask()
        {
            long now = DateTime.UtcNow.Ticks;
            // Every 3 seconds while no host has answered, every 15 once one has.
            long period = TimeSpan.TicksPerSecond * (BeaconsHeard == 0 ? 3 : 15);
            // Example: with no beacon heard yet and the last query sent 2 s ago, 2 is less than 3,
            // so nothing is sent. After the first reply the gap grows to 15 s.
            if (now - _lastQueryTicks < period) return;
            _lastQueryTicks = now;

            byte[] payload = Encoding.ASCII.GetBytes(Query);
            int sent = 0;
            foreach (var pair in InterfaceBroadcasts())
            {
                try
                {
                    _client.Send(payload, payload.Length, new IPEndPoint(pair.Value, _port));
                    sent++;
                }
                catch { }
            }
            // As in Beacon, the limited broadcast address is used only when no per-interface send
            // succeeded.
            if (sent == 0)
            {
                try
                {
                    _client.Send(payload, payload.Length,
                        new IPEndPoint(IPAddress.Broadcast, _port));
                }
                catch { }
            }
        }

        /// <summary>
        /// The address a beacon should tell the asker about.  A beacon reached
        /// over loopback has to describe itself as 127.0.0.1, one reached over
        /// a subnet as something on that same subnet, or the asker gets nowhere.
        /// </summary>
        private string AddressFacing(IPAddress asker)
        {
            try
            {
                // An IPv6 asker gives 16 bytes and is rejected by the length check below, so it
                // gets the advertise address.
                byte[] a = asker.GetAddressBytes();
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork
                            || ua.IPv4Mask == null) continue;
                        byte[] self = ua.Address.GetAddressBytes();
                        byte[] mask = ua.IPv4Mask.GetAddressBytes();
                        if (a.Length != 4 || mask.Length != 4) continue;
                        // the asker's own subnet wins
                        bool same = true;
                        for (int i = 0; i < 4; i++)
                            if ((self[i] & mask[i]) != (a[i] & mask[i])) { same = false; break; }
                        if (same) return ua.Address.ToString();
                    }
                }
            }
            catch { }
            // Reached when no interface that is up shares the asker's subnet, or when the lookup
            // throws.
            return _advertiseAddress;
        }

        /// <summary>
        /// The broadcast address of every interface that looks like a subnet:
        /// Wi-Fi, Ethernet, and nothing without an address of its own.  Virtual
        /// adapters are still reached if they look like one, because that is
        /// exactly how people play Photon over "virtual LAN" software.
        /// </summary>
        private static List<KeyValuePair<string, IPAddress>> InterfaceBroadcasts()
        {
            // Each key is the interface's own address and each value its directed broadcast
            // address. If enumeration throws, whatever was collected so far is still returned.
            var res = new List<KeyValuePair<string, IPAddress>>();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (ua.IPv4Mask == null) continue;
                        string ip = ua.Address.ToString();
                        if (ip.StartsWith("169.254.")) continue; // no subnet of its own worth sending to
                        byte[] self = ua.Address.GetAddressBytes();
                        byte[] mask = ua.IPv4Mask.GetAddressBytes();
                        if (mask.Length != 4) continue;
                        byte[] bcast = new byte[4];
                        for (int i = 0; i < 4; i++)
                            bcast[i] = (byte)(self[i] | ~mask[i]);
                        res.Add(new KeyValuePair<string, IPAddress>(ip, new IPAddress(bcast)));
                    }
                }
            }
            catch { }
            return res;
        }

        // ---------------------------------------------------------- listening

        private void Handle(byte[] data, IPEndPoint from)
        {
            string text;
            try { text = Encoding.ASCII.GetString(data); }
            catch { return; }
            if (!text.StartsWith(Magic, StringComparison.Ordinal)) return;

            // ---- somebody is asking around, a beacon answers -------------
            if (text == Query)
            {
                // Only a beacon answers, and it replies by unicast to the asker's endpoint, giving
                // the address that faces that asker.
                if (!_beacon || from == null) return;
                string my = AddressFacing(from.Address);
                byte[] reply = Encoding.ASCII.GetBytes(Magic + "|" + my + "|" + _photonPort);
                try { _client.Send(reply, reply.Length, from); }
                catch (Exception ex) { _log("[LAN] could not answer " + from + ": " + ex.Message); }
                return;
            }
            // From here on the datagram is an announce or a reply, which only a listener records.
            if (_beacon) return; // a beacon does not listen to other beacons' answers

            string[] parts = text.Split('|');
            // Rejects text that only starts with the magic, such as the magic with more characters
            // before the first bar.
            if (parts[0] != Magic) return;
            // An announce without a port field keeps this instance's own configured Photon port.
            int port = _photonPort;
            string addr = "";
            if (parts.Length >= 2) addr = parts[1].Trim();
            if (parts.Length >= 3) int.TryParse(parts[2].Trim(), out port);

            // Prefer where the datagram came from over what it says: a host
            // whose NAT or VM does odd things to UDP still has a working
            // source address.
            string found = from != null && from.Address != null
                && !from.Address.Equals(IPAddress.Any) && !from.Address.Equals(IPAddress.None)
                ? from.Address.ToString() : addr;
            if (string.IsNullOrEmpty(found) || found == "127.0.0.1")
                found = addr; // same machine over loopback: the source is 127.0.0.1
            if (string.IsNullOrEmpty(found)) return;

            // Logs only when the host or port changes, so announces arriving every two seconds do
            // not flood the log.
            if (found != _lastLoggedAddress || port != _lastLoggedPort)
            {
                _lastLoggedAddress = found;
                _lastLoggedPort = port;
                _log(String.Format("[LAN] discovered Photon server at {0}:{1} (advertised {2})",
                    found, port, string.IsNullOrEmpty(addr) ? "self" : addr));
            }
            LastAddress = found;
            LastPort = port;
            LastSeenUtc = DateTime.UtcNow;
            // Counts every accepted announce or reply. Ask slows its queries once this is above
            // zero, and the panel shows it.
            BeaconsHeard++;
            if (_onFound != null) _onFound(found, port);
        }

        public void Stop()
        {
            // Clearing the flag first lets Loop exit on its next pass. The join waits up to 1.5 s,
            // and closing the socket afterwards makes any remaining socket call end the loop
            // through ObjectDisposedException.
            _running = false;
            try { if (_thread != null) _thread.Join(1500); } catch { }
            try { if (_client != null) _client.Close(); } catch { }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
