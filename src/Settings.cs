/*
 * Apply runs only during a LAN session. It finds PhotonNetwork.PhotonServerSettings.AppSettings,
 * saves the game's values on the first call, then writes the LAN server, port, no name server,
 * empty region, an optional pinned app id and the wanted serialization protocol. Restore writes
 * the saved values back and clears the snapshot, so the next session saves fresh values.
 */
using System;
using System.Reflection;

namespace RoundsLanPhoton
{
    // Points the game's Photon AppSettings at the LAN server while a session is
    // active, and writes the game's own values back once it is over.
    internal static class Settings
    {
        /// <summary>
        /// why only labels the log lines. verbose false hides the not-active and applied messages,
        /// but warnings are still logged.
        /// </summary>
        internal static void Apply(string why, bool verbose = true)
        {
            if (!Plugin.Redirecting)
            {
                if (verbose) Plugin.Log.LogInfo("[LAN] not applying (" + why + "): no LAN session is active");
                return;
            }
            var photonType = PhotonReflection.PhotonNetworkType;
            if (photonType == null)
            {
                Plugin.Log.LogWarning("[LAN] PhotonNetwork type not found; nothing to patch (" + why + ")");
                return;
            }
            var serverSettings = PhotonReflection.GetStatic(photonType, "PhotonServerSettings");
            var appSettings = serverSettings == null ? null : PhotonReflection.Get(serverSettings, "AppSettings");
            if (appSettings == null)
            {
                Plugin.Log.LogWarning("[LAN] AppSettings object not found (" + why + ")");
                return;
            }

            // Save what the game had the first time we get here. It is the only record
            // of these values left once we have written over them.
            Capture(appSettings);

            // Each Set result is kept only for the summary log. A failed write does not stop the
            // ones after it.
            bool okServer = PhotonReflection.Set(appSettings, "Server", Plugin.Address.Value);
            bool okPort = PhotonReflection.Set(appSettings, "Port", Plugin.Port.Value);
            // Connect straight to our server instead of going through a name server.
            bool okLookup = PhotonReflection.Set(appSettings, "UseNameServer", false);
            // Do not ask for a region at all.
            bool okRegion = PhotonReflection.Set(appSettings, "FixedRegion", "");

            // Only touch the app id when the user pinned one; otherwise the game's own
            // value stays.
            bool okAppId = true;
            if (!string.IsNullOrEmpty(Plugin.AppId.Value))
            {
                okAppId = PhotonReflection.Set(appSettings, "AppIdRealtime", Plugin.AppId.Value);
            }

            // Match the server's serialization protocol.
            try
            {
                // The protocol is set through the client's public setter, which also passes
                // through ProtocolPrefix when that hook is installed. Both use WantedProtocolName,
                // so they agree.
                var networking = PhotonReflection.GetStatic(photonType, "NetworkingClient");
                var prop = networking == null ? null : networking.GetType().GetProperty("SerializationProtocol");
                var enumType = prop == null ? null : prop.PropertyType;
                var want = enumType == null ? null : HarmonyPatcher.WantedProtocolName(enumType);
                if (want != null)
                {
                    prop.SetValue(networking, Enum.Parse(enumType, want), null);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[LAN] protocol set failed: " + ex.Message);
            }

            if (verbose)
                Plugin.Log.LogInfo(string.Format(
                    "[LAN] applied ({0}): Server={1} Port={2} UseNameServer=false AppId={3} sets={4}{5}{6}{7}{8}",
                    why, Plugin.Address.Value, Plugin.Port.Value,
                    string.IsNullOrEmpty(Plugin.AppId.Value) ? "(game default)" : Plugin.AppId.Value,
                    okServer, okPort, okLookup, okRegion, okAppId));
        }

        // Record the game's own settings before we write over them, once per session.
        private static void Capture(object appSettings)
        {
            // Once captured, later calls keep the first snapshot until Restore clears it.
            if (Plugin.Snapshot.Captured) return;
            try
            {
                var server = PhotonReflection.Get(appSettings, "Server") as string;
                var appId = PhotonReflection.Get(appSettings, "AppIdRealtime") as string;
                var region = PhotonReflection.Get(appSettings, "FixedRegion") as string;
                object port = PhotonReflection.Get(appSettings, "Port");
                object nameServer = PhotonReflection.Get(appSettings, "UseNameServer");
                // UseNameServer is saved as true only when the member holds a boolean true. A
                // missing or unconvertible port is saved as 0.
                if (Plugin.Snapshot.Take(server, ToInt(port), nameServer is bool b && b, appId, region))
                    Plugin.Log.LogInfo("[LAN] saved the game's own settings for later: " + Plugin.Snapshot.Summary());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[LAN] could not save the game's settings: " + ex.Message);
            }
        }

        internal static void Restore()
        {
            if (!Plugin.Snapshot.Captured)
            {
                Plugin.Log.LogInfo("[LAN] nothing to restore: the game's settings were never replaced");
                return;
            }
            try
            {
                var photonType = PhotonReflection.PhotonNetworkType;
                var serverSettings = photonType == null ? null : PhotonReflection.GetStatic(photonType, "PhotonServerSettings");
                var appSettings = serverSettings == null ? null : PhotonReflection.Get(serverSettings, "AppSettings");
                if (appSettings == null)
                {
                    Plugin.Log.LogWarning("[LAN] AppSettings is gone; cannot write the saved values back");
                    return;
                }
                PhotonReflection.Set(appSettings, "Server", Plugin.Snapshot.Server);
                PhotonReflection.Set(appSettings, "Port", Plugin.Snapshot.Port);
                PhotonReflection.Set(appSettings, "UseNameServer", Plugin.Snapshot.UseNameServer);
                // A saved null region is written back as an empty string.
                PhotonReflection.Set(appSettings, "FixedRegion", Plugin.Snapshot.FixedRegion ?? "");
                // An empty saved app id is not written, so the member keeps whatever it currently
                // holds.
                if (!string.IsNullOrEmpty(Plugin.Snapshot.AppIdRealtime))
                    PhotonReflection.Set(appSettings, "AppIdRealtime", Plugin.Snapshot.AppIdRealtime);
                Plugin.Log.LogInfo("[LAN] restored the game's own settings: " + Plugin.Snapshot.Summary());
                // Cleared only after every write has run. If an exception is thrown, the snapshot
                // stays captured and a later Restore can try again.
                Plugin.Snapshot.Clear();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[LAN] restore failed: " + ex.Message);
            }
        }

        private static int ToInt(object value)
        {
            // Null or unconvertible values give 0 instead of throwing.
            try { return value == null ? 0 : Convert.ToInt32(value); }
            catch { return 0; }
        }
    }
}
