/*
 * Logs the method signatures of loaded types whose full names contain any of the given filters,
 * case-insensitively, for finding hook targets. It walks every loaded assembly and skips type
 * names that start with '<' or contain "<>". It stops after 40 matching types and lists at most 40
 * of each type's own methods.
 */
using System;
using System.Linq;
using System.Reflection;

namespace RoundsLanPhoton
{
    internal static class Recon
    {
        private const int MaxTypes = 40;
        private const int MaxMethodsPerType = 40;

        internal static void Run(string[] filters)
        {
            // Blank filters are dropped and the rest are trimmed. If none remain, no type can
            // match and the run reports 0 types.
            var needles = filters.Where(f => !string.IsNullOrWhiteSpace(f))
                                 .Select(f => f.Trim()).ToArray();
            Plugin.Log.LogInfo("[LAN] recon: looking for " + string.Join(", ", needles.ToArray()));

            int dumped = 0;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex)
                { types = ex.Types.Where(t => t != null).ToArray(); }
                catch { continue; }

                foreach (var type in types)
                {
                    if (type == null) continue;
                    var full = type.FullName ?? type.Name;
                    if (!needles.Any(w => full.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
                        continue;
                    if (type.Name.StartsWith("<") || full.Contains("<>")) continue;
                    // The cap is checked on the 41st match, which ends the whole run early. That
                    // path logs "done" without the count line.
                    if (dumped >= MaxTypes)
                    {
                        Plugin.Log.LogInfo("[LAN] recon: type cap reached (" + MaxTypes + "), stopping the dump");
                        Plugin.Log.LogInfo("[LAN] recon: done");
                        return;
                    }
                    dumped++;
                    Plugin.Log.LogInfo("[LAN] recon type: " + full);
                    MethodInfo[] methods;
                    try
                    {
                        // DeclaredOnly keeps inherited methods out of the listing.
                        methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic |
                                                  BindingFlags.Static | BindingFlags.Instance |
                                                  BindingFlags.DeclaredOnly);
                    }
                    catch { continue; }
                    foreach (var m in methods.Take(MaxMethodsPerType))
                    {
                        try
                        {
                            Plugin.Log.LogInfo("        " + (m.IsStatic ? "static " : "")
                                + m.ReturnType.Name + " " + m.Name + "("
                                + string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name).ToArray()) + ")");
                        }
                        catch { }
                    }
                }
            }
            Plugin.Log.LogInfo("[LAN] recon: " + dumped + " type(s) dumped");
            Plugin.Log.LogInfo("[LAN] recon: done");
        }
    }
}
