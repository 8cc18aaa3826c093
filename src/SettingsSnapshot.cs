/*
 * Holds a single copy of the game's connection values. Take fills it only while it is empty and
 * Clear empties it, so the first capture of a session survives every later Apply until the values
 * are restored.
 */
using System.Globalization;

namespace RoundsLanPhoton
{
    // The game's own connection settings, saved before the first redirect.
    internal sealed class SettingsSnapshot
    {
        internal bool Captured;
        internal string Server;
        internal int Port;
        internal bool UseNameServer;
        internal string AppIdRealtime;
        internal string FixedRegion;

        internal bool Take(string server, int port, bool useNameServer, string appIdRealtime, string fixedRegion)
        {
            // A second Take before Clear returns false and leaves the saved values as they are.
            if (Captured) return false;
            Server = server;
            Port = port;
            UseNameServer = useNameServer;
            AppIdRealtime = appIdRealtime;
            FixedRegion = fixedRegion;
            Captured = true;
            return true;
        }

        internal void Clear()
        {
            // Resets every field, so the next Take records fresh values.
            Captured = false;
            Server = null;
            AppIdRealtime = null;
            FixedRegion = null;
            Port = 0;
            UseNameServer = false;
        }

        internal string Summary()
        {
            // The summary leaves out FixedRegion.
            if (!Captured) return "(nothing to restore)";
            return "Server=" + (string.IsNullOrEmpty(Server) ? "(empty)" : Server)
                + " Port=" + Port.ToString(CultureInfo.InvariantCulture)
                + " UseNameServer=" + UseNameServer
                + " AppId=" + (string.IsNullOrEmpty(AppIdRealtime) ? "(game default)" : AppIdRealtime);
        }
    }
}
