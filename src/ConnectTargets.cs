/*
 * Collects the static methods of a Photon network type that a connect can go through. Wanted lists
 * method names with exact parameter signatures. Build first resolves each of those with GetMethod,
 * then sweeps every public and non-public static method whose name starts with Connect or equals
 * Reconnect and has at most four parameters. The result has no duplicates, lists exact matches
 * first in Wanted order, and is empty for a null type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace RoundsLanPhoton
{
    /// <summary>
    /// One place where the list of connect entry points is kept, so that a
    /// method that turns up later in an unusual build is the same edit in one
    /// file and not a wall of try/catch blocks.
    /// </summary>
    internal sealed class TargetSpec
    {
        internal readonly string Name;
        internal readonly Type[] Args;
        internal TargetSpec(string name, params Type[] args)
        {
            Name = name;
            // A null args array becomes Type.EmptyTypes, so the lookup in Build matches only the
            // parameterless overload of that name instead of failing.
            Args = args ?? Type.EmptyTypes;
        }
        public override string ToString()
        {
            // Renders the spec as a signature, for example ConnectToMaster(String, Int32, String),
            // using the short type names.
            return Name + "(" + string.Join(", ", Array.ConvertAll(Args, a => a.Name)) + ")";
        }
    }

    internal static class ConnectTargets
    {
        /// <summary>
        /// Everything a connect can be dispatched through, tightest first.
        /// </summary>
        internal static List<TargetSpec> Wanted(Type appSettingsType)
        {
            var specs = new List<TargetSpec>
            {
                new TargetSpec("ConnectUsingSettings"),
                new TargetSpec("ConnectToMaster", typeof(string), typeof(int), typeof(string)),
                new TargetSpec("ConnectToRegion", typeof(string)),
                new TargetSpec("ConnectToBestCloudServer"),
                new TargetSpec("Reconnect"),
                new TargetSpec("ReconnectAndRejoin"),
            };
            // only present in some Photon builds, and only worth attaching when
            // it is there
            if (appSettingsType != null)
                specs.Add(new TargetSpec("ConnectUsingSettings", appSettingsType, typeof(bool)));
            return specs;
        }

        internal static List<MethodBase> Build(Type photonNetwork, Type appSettingsType = null)
        {
            const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            var res = new List<MethodBase>();
            if (photonNetwork == null) return res;

            // exact names, the ones the game is known to call
            foreach (TargetSpec ts in Wanted(appSettingsType))
            {
                try
                {
                    // Exact parameter types select a single overload. A lookup that throws skips
                    // only that one spec and leaves the rest of the list intact.
                    MethodInfo m = photonNetwork.GetMethod(ts.Name, F, null, ts.Args, null);
                    if (m != null && !res.Contains(m)) res.Add(m);
                }
                catch (Exception) { }
            }

            // anything else on the connect path with at most four parameters
            try
            {
                foreach (MethodInfo m in photonNetwork.GetMethods(F))
                {
                    if (m.IsAbstract || m.ContainsGenericParameters) continue;
                    // ReconnectAndRejoin does not pass this name filter, so it only gets in
                    // through the exact list above.
                    if (!(m.Name.StartsWith("Connect") || m.Name == "Reconnect")) continue;
                    if (m.GetParameters().Length > 4) continue;
                    if (!res.Contains(m)) res.Add(m);
                }
            }
            catch (Exception) { }

            return res;
        }
    }
}
