using System;
using System.IO;

namespace RoundsLanPhoton;

/// Installs the server copy that ships with the mod package onto a PC that does not have it
/// yet. LocalServer calls this only when the server is missing at its install location.
internal static class ServerInstall
{
    internal const string ExeName = "luxon_server.exe";

    /// Where the package copy may be, in order of preference: a subfolder of the mod folder,
    /// a luxon folder, or flat next to the assembly.
    internal static string[] BundledCandidates(string assemblyDir)
    {
        // An empty folder yields no candidates, so FindBundled returns null.
        if (string.IsNullOrEmpty(assemblyDir)) return Array.Empty<string>();
        return new[]
        {
            Path.Combine(assemblyDir, "RoundsLanPhoton", "luxon", ExeName),
            Path.Combine(assemblyDir, "luxon", ExeName),
            Path.Combine(assemblyDir, ExeName),
        };
    }

    internal static string FindBundled(string assemblyDir)
    {
        // The first candidate that exists wins.
        foreach (var p in BundledCandidates(assemblyDir))
        {
            try { if (File.Exists(p)) return p; }
            catch { }
        }
        return null;
    }

    /// Copies the bundled server to the install location.
    internal static bool Install(string bundled, string target, out string status)
    {
        status = "";
        if (string.IsNullOrEmpty(bundled)) { status = "no bundled server to install"; return false; }
        if (string.IsNullOrEmpty(target)) { status = "no install path for the server"; return false; }
        try
        {
            if (!File.Exists(bundled)) { status = "bundled server missing: " + bundled; return false; }
            string dir = Path.GetDirectoryName(target);
            // Creates missing parent folders and does nothing if they exist. The copy below
            // overwrites an older exe at the target.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Copy, never move, so the package keeps its own copy.
            File.Copy(bundled, target, true);
            status = "installed the bundled server to " + target;
            return true;
        }
        catch (Exception e)
        {
            status = "could not install the bundled server: " + e.Message;
            return false;
        }
    }
}
