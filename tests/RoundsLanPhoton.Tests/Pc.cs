/*
 * Drives one game process per PC: Start launches the script with the PC name and folder, and every
 * line from standard output and error is appended to one locked list. WaitFor polls that list,
 * Screen sends a command and cuts its printed block out of it, and Send writes commands to
 * standard input. Settings are appended to the config file before Start, because the game reads
 * them at startup. The assembly attribute turns off parallel tests, since PCs started at the same
 * time would share ports and network addresses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RoundsLanPhoton.Tests
{
    /// One PC of the stand-in LAN: the stand-in game started through stubs/play.sh in its own game
    /// folder, driven by typed commands, its output read line by line.
    sealed class Pc : IDisposable
    {
        internal static readonly string Top = FindTop();
        readonly List<string> _lines = new List<string>();
        Process _process;
        internal readonly string Name, Folder;

        /// <summary>
        /// Walks up from the test binaries until the solution file is found; at the filesystem root
        /// the parent is null and Path.Combine throws.
        /// </summary>
        static string FindTop()
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "RoundsLanPhoton.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// A new game folder; settings are "Section.Key" = value, written before the start.
        internal Pc(string name, params (string key, string value)[] settings)
        {
            Name = name;
            // Eight hex digits of a new Guid keep folders apart across runs and across two PCs
            // with the same name.
            Folder = Path.Combine(Path.GetTempPath(), "lanphoton-" + name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Configure(settings);
        }

        internal string ConfigPath => Path.Combine(Folder, "BepInEx", "config", "galrelor.rounds.lanphoton.cfg");
        internal string Log => string.Join("\n", Lines());
        internal string[] Lines() { lock (_lines) return _lines.ToArray(); }

        /// <summary>
        /// Each setting becomes its own section header and key line, so ("Discovery.Mode", "host")
        /// appends "[Discovery]" then "Mode = host"; a key without a dot throws, and only the part
        /// after the first dot is used as the key.
        /// </summary>
        internal void Configure(params (string key, string value)[] settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.AppendAllLines(ConfigPath, settings.SelectMany(s => new[] { "[" + s.key.Split('.')[0] + "]", s.key.Split('.')[1] + " = " + s.value }));
        }

        internal Pc Start()
        {
            // Clearing the lines lets a restart be checked from the first line without matching
            // output from the previous run.
            lock (_lines) _lines.Clear();
            var info = new ProcessStartInfo(Path.Combine(Top, "stubs", "play.sh"))
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            info.ArgumentList.Add(Name);
            info.ArgumentList.Add(Folder);
            info.Environment["NOBUILD"] = "1";
            _process = Process.Start(info);
            // Both streams feed the same list in arrival order; null Data marks the end of a
            // stream and is skipped.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Returns only after the plugin loader has finished, so the plugin's own startup lines
            // follow.
            WaitFor("Chainloader startup complete");
            return this;
        }

        internal void Send(string command) { _process.StandardInput.WriteLine(command); _process.StandardInput.Flush(); }

        /// Waits for a line that matches the pattern, from line `from` on; fails with the output so far.
        internal string WaitFor(string pattern, int seconds = 30, int from = 0)
        {
            var re = new Regex(pattern);
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                var hit = Lines().Skip(from).FirstOrDefault(l => re.IsMatch(l));
                if (hit != null) return hit;
                Thread.Sleep(100);
            }
            throw new Xunit.Sdk.XunitException(Name + ": no line matching '" + pattern + "' in " + seconds + " s:\n" + string.Join("\n", Lines().Where(l => !l.StartsWith("        ")).TakeLast(60)));
        }

        /// What `screen` prints now, without its frame lines.
        internal string Screen()
        {
            // The count before sending keeps an older screen block's end line from ending the
            // wait; if no menu page line is printed, FindIndex gives -1 and Skip then keeps the
            // whole block.
            int from = Lines().Length;
            Send("screen");
            WaitFor("^== end", 10, from);
            var lines = Lines().Skip(from).ToList();
            int start = lines.FindIndex(l => l.StartsWith("== menu page"));
            return string.Join("\n", lines.Skip(start).TakeWhile(l => !l.StartsWith("== end")));
        }

        internal int Mark => Lines().Length;

        internal void Quit()
        {
            if (_process == null || _process.HasExited) return;
            Send("quit");
            // Waits up to 15 s for a clean exit and kills the whole process tree otherwise; the
            // second WaitForExit also waits until the redirected output has been fully read into
            // the list.
            if (!_process.WaitForExit(15000)) _process.Kill(true);
            _process.WaitForExit();
        }

        public void Dispose()
        {
            // Errors are swallowed so the folder is still removed, and a folder that cannot be
            // deleted does not fail the test.
            try { Quit(); } catch (Exception) { _process?.Kill(true); }
            try { Directory.Delete(Folder, true); } catch (Exception) { }
        }
    }
}
