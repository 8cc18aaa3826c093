/*
 * Finds or installs the server program, writes its config.yml with this PC's LAN address, then
 * starts it through cmd and later kills it. Ensure is the entry point: it skips all of this when
 * Running reports a luxon_server process or a listener on the master port. When the exe is
 * missing, Ensure installs the bundled copy through ServerInstall, writes the config using
 * BestLanAddress, and launches the server. _started and _weStarted carry state from Ensure to
 * StopIfOurs, so a server this game did not launch is left alone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace RoundsLanPhoton;

/// Installs, configures, starts and stops the local game server on the hosting PC. The
/// config.yml next to the exe is written before every start: Name ws :5058 and udp :27000,
/// Master on the configured port and udp :27001, Game ws :5056 and udp :27002.
internal static class LocalServer
{
    /// <summary>
    /// The cmd.exe wrapper from the last launch, not the server itself. It is null before any
    /// launch and after StopIfOurs.
    /// </summary>
    static Process _started;
    /// <summary>
    /// Set only after Process.Start succeeds, so a server that was already running when Ensure was
    /// called is never stopped here.
    /// </summary>
    static bool _weStarted;

    internal static string DefaultPath()
    {
        // If LOCALAPPDATA is unset, the combined path is relative:
        // RoundsLan\luxon\luxon_server.exe under the current working directory.
        string la = Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? "";
        return Path.Combine(la, "RoundsLan", "luxon", "luxon_server.exe");
    }

    static string AssemblyDir()
    {
        try { return Path.GetDirectoryName(typeof(LocalServer).Assembly.Location) ?? ""; }
        catch { return ""; }
    }

    internal static string ExePath()
    {
        string p = Plugin.ServerPath != null ? Plugin.ServerPath.Value : "";
        // The setting may hold variables such as %LOCALAPPDATA%, which are expanded here. A null
        // config entry or an empty setting falls back to DefaultPath.
        if (!string.IsNullOrEmpty(p)) return Environment.ExpandEnvironmentVariables(p);
        return DefaultPath();
    }

    internal static bool Running()
    {
        // GetProcessesByName takes the image name without .exe. If it throws, the port check below
        // still decides.
        try { if (Process.GetProcessesByName("luxon_server").Length > 0) return true; }
        catch { }
        // Any listener on the master port counts as a running server, whatever program owns it.
        return PortTaken(Plugin.Port.Value);
    }

    /// Whether anything is already listening on a port, over UDP or TCP (the master's ws port).
    static bool PortTaken(int port)
    {
        try
        {
            var props = IPGlobalProperties.GetIPGlobalProperties();
            foreach (var l in props.GetActiveUdpListeners().Concat(props.GetActiveTcpListeners()))
                if (l.Port == port) return true;
        }
        catch { }
        return false;
    }

    internal static bool Ensure(out string status)
    {
        status = "";
        // This early return leaves config.yml untouched, so the server keeps advertising the
        // address written at its last start.
        if (Running()) { status = "server already running on this PC"; return true; }

        string exe = ExePath();
        if (!File.Exists(exe))
        {
            // The mod package carries a copy of the server; install it once when the
            // server is missing.
            string bundled = ServerInstall.FindBundled(AssemblyDir());
            // A failed copy is only logged. The File.Exists check below decides whether Ensure
            // fails.
            if (bundled != null)
            {
                if (ServerInstall.Install(bundled, exe, out string note)) Plugin.Log.LogInfo($"[LAN] {note}");
                else Plugin.Log.LogWarning($"[LAN] {note}");
            }
        }
        if (!File.Exists(exe))
        {
            status = "server not installed: " + exe + " is missing, and the package carried no copy. Reinstall the mod, or run Setup-Host.ps1 once";
            return false;
        }

        string dir = Path.GetDirectoryName(exe);
        // The advertised address and every port in config.yml are rewritten on each start.
        // Anything edited into that file by hand is lost here, by design.
        string lan = BestLanAddress();
        try
        {
            // UTF8Encoding(false) writes the file without a byte order mark.
            File.WriteAllText(Path.Combine(dir, "config.yml"), ConfigYaml(lan, Plugin.Port.Value), new UTF8Encoding(false));
        }
        catch (Exception e)
        {
            status = "could not write the server config: " + e.Message;
            return false;
        }

        // Started through cmd /c so the server's output is redirected into luxon.log.
        try
        {
            // cmd /c strips the outer quotes, so a path with spaces still works, e.g. cmd /c
            // ""C:\My Games\luxon_server.exe" > luxon.log 2>&1". luxon.log is written to the
            // working directory, the exe's folder.
            _started = Process.Start(new ProcessStartInfo("cmd.exe", "/c \"\"" + exe + "\" > luxon.log 2>&1\"")
            {
                WorkingDirectory = dir, UseShellExecute = false, CreateNoWindow = true
            });
            _weStarted = true;
        }
        catch (Exception e)
        {
            status = "could not start the server: " + e.Message;
            return false;
        }

        // The pid shown belongs to the cmd wrapper, not to the server process.
        Plugin.Log.LogInfo($"[LAN] started the LAN server (pid {(_started != null ? _started.Id.ToString() : "?")}), advertised to friends as {lan}:{Plugin.Port.Value}");
        status = "server started on this PC (" + lan + ")";
        return true;
    }

    /// Stops the server if this game started it. Every luxon_server process is killed by its
    /// image name, as well as the started process.
    internal static void StopIfOurs()
    {
        if (!_weStarted) return;
        try
        {
            // Matching by image name also kills a luxon_server started outside this game, as long
            // as this game launched one too.
            foreach (var p in Process.GetProcessesByName("luxon_server")) { try { p.Kill(); } catch { } }
            if (_started != null && !_started.HasExited) _started.Kill();
            Plugin.Log.LogInfo("[LAN] stopped the LAN server this game started");
        }
        catch { }
        // Reset even when killing threw, so a second call does nothing.
        _started = null;
        _weStarted = false;
    }

    static string ConfigYaml(string lan, int masterPort)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# Written by RoundsLanPhoton on every host start. Edits are overwritten.");
        sb.AppendLine("Servers:");
        sb.AppendLine("  NameServer:");
        sb.AppendLine("    - port: 5058");
        sb.AppendLine("      external_address: " + lan + ":5058");
        sb.AppendLine("    - port: 27000");
        sb.AppendLine("      external_address: " + lan + ":27000");
        sb.AppendLine("  MasterServer:");
        sb.AppendLine("    - port: " + masterPort);
        sb.AppendLine("      external_address: " + lan + ":" + masterPort);
        sb.AppendLine("    - port: 27001");
        sb.AppendLine("      external_address: " + lan + ":27001");
        sb.AppendLine("  GameServer:");
        sb.AppendLine("    - port: 5056");
        sb.AppendLine("      external_address: " + lan + ":5056");
        sb.AppendLine("    - port: 27002");
        sb.AppendLine("      external_address: " + lan + ":27002");
        sb.AppendLine("EnableIPv6: false");
        sb.AppendLine("MaxConnections: 32");
        sb.AppendLine("MaxGamePeers: 0");
        sb.AppendLine("TickTimeBudget: 2000");
        sb.AppendLine("HTTP:");
        sb.AppendLine("  enabled: true");
        sb.AppendLine("  address: 127.0.0.1");
        sb.AppendLine("  port: 5088");
        return sb.ToString();
    }

    internal static string BestLanAddress()
    {
        string fallback = "";
        try
        {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces().Where(ni =>
                         ni.OperationalStatus == OperationalStatus.Up &&
                         ni.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                         ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                         !LooksVirtual(ni)))
            {
                var props = ni.GetIPProperties();
                bool hasGw = props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
                foreach (var ua in props.UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    string ip = ua.Address.ToString();
                    // Link-local and loopback addresses cannot be reached from other PCs.
                    if (ip.StartsWith("169.254.") || ip.StartsWith("127.")) continue;
                    if (hasGw && IsPrivate(ip)) return ip;
                    // Only the first such address is kept, in the order the interfaces are
                    // enumerated.
                    if (fallback == "") fallback = ip;
                }
            }
        }
        catch { }
        return fallback != "" ? fallback : "127.0.0.1";
    }

    static bool LooksVirtual(NetworkInterface ni)
    {
        // Description and name are lowercased and matched together. For example, "vEthernet (WSL)"
        // matches both "vethernet" and "wsl".
        string d = (ni.Description + " " + ni.Name).ToLowerInvariant();
        return d.Contains("hyper-v") || d.Contains("vethernet") || d.Contains("virtual") ||
               d.Contains("vmware") || d.Contains("virtualbox") || d.Contains("tailscale") ||
               d.Contains("zerotier") || d.Contains("wireguard") || d.Contains("tap-") ||
               d.Contains("vpn") || d.Contains("hamachi") || d.Contains("wsl");
    }

    static bool IsPrivate(string ip)
    {
        if (ip.StartsWith("192.168.") || ip.StartsWith("10.")) return true;
        if (ip.StartsWith("172."))
        {
            string[] p = ip.Split('.');
            if (p.Length > 1 && int.TryParse(p[1], out int b)) return b >= 16 && b <= 31;
        }
        return false;
    }
}
