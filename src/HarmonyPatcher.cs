/*
 * Installs Harmony hooks on Photon methods that are found at run time by reflection, so that a
 * connect can be steered to a LAN server. PatchAll runs every installer on its own. Each installer
 * catches and logs its own failure and returns whether it hooked, so one missing method never
 * stops the rest. The connect entry points get BeforeConnect and AfterConnect, which push the LAN
 * values through Settings.Apply while Plugin.Redirecting is true. The other hooks force a
 * game-server connect, rewrite the redirect host, swap the serialization protocol and log room
 * requests. Each hook method is looked up by its name string, so renaming one breaks its lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RoundsLanPhoton
{
    internal static class HarmonyPatcher
    {
        /// <summary>
        /// Returns how many hooks were installed. A connect entry point counts once even though it
        /// gets both a prefix and a postfix.
        /// </summary>
        internal static int PatchAll()
        {
            // All patches share this one Harmony instance, identified by the plugin's Guid.
            var harmony = new Harmony(Plugin.Guid);
            int count = 0;
            foreach (var target in ConnectMethods())
                if (Patch(harmony, target)) count++;
            // Each of these single-target installers adds at most one to the count. They do not
            // depend on each other, so their order does not matter.
            if (PatchForceGameServer(harmony)) count++;
            if (PatchRedirectHost(harmony)) count++;
            if (PatchRoomOpDump(harmony)) count++;
            if (PatchProtocolSetter(harmony)) count++;
            Plugin.Log.LogInfo(string.Format("[LAN] patched {0} connect entry point(s)", count));
            return count;
        }

        private static bool PatchForceGameServer(Harmony harmony)
        {
            try
            {
                var photonType = PhotonReflection.PhotonNetworkType;
                if (photonType == null) return false;
                var networkingProp = photonType.GetProperty("NetworkingClient", BindingFlags.Public | BindingFlags.Static);
                // Prefers the declared type of PhotonNetwork's public static NetworkingClient
                // property, so the hook lands on the client class PhotonNetwork really exposes. It
                // falls back to a name lookup only when that property is absent.
                Type lb = networkingProp != null ? networkingProp.PropertyType : PhotonReflection.FindType("Photon.Realtime.LoadBalancingClient");
                if (lb == null)
                {
                    Plugin.Log.LogWarning("[LAN] no LoadBalancingClient type, cannot force game server");
                    return false;
                }
                MethodInfo target = null;
                // Takes the first overload named Connect, public or not, whose parameters are two
                // strings followed by any enum. Other Connect overloads are left alone.
                foreach (var m in lb.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (m.Name != "Connect") continue;
                    var p = m.GetParameters();
                    if (p.Length == 3 && p[0].ParameterType == typeof(string) && p[1].ParameterType == typeof(string) && p[2].ParameterType.IsEnum)
                    { target = m; break; }
                }
                if (target == null)
                {
                    Plugin.Log.LogWarning("[LAN] no Connect(string,string,enum) to patch");
                    return false;
                }
                // A prefix, so the connect itself sees the game server as its target.
                var pre = new HarmonyMethod(typeof(HarmonyPatcher).GetMethod("ForceGameServer",
                    BindingFlags.Static | BindingFlags.NonPublic));
                harmony.Patch(target, prefix: pre);
                Plugin.Log.LogInfo("[LAN] hooked " + Describe(target) + " to force ServerConnection.GameServer");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[LAN] could not force game server: " + ex.Message);
                return false;
            }
        }

        // Rewrites the address returned by ReplacePortWithAlternative so the game
        // server stays on the LAN address.
        private static bool PatchRedirectHost(Harmony harmony)
        {
            try
            {
                // Unlike PatchForceGameServer, this looks the client type up only by name and
                // ignores PhotonNetwork.NetworkingClient.
                var lb = PhotonReflection.FindType("Photon.Realtime.LoadBalancingClient");
                if (lb == null) return false;
                var target = lb.GetMethod("ReplacePortWithAlternative",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (target == null)
                {
                    Plugin.Log.LogWarning("[LAN] no ReplacePortWithAlternative to patch");
                    return false;
                }
                var post = new HarmonyMethod(typeof(HarmonyPatcher).GetMethod("RedirectHost",
                    BindingFlags.Static | BindingFlags.NonPublic));
                // A postfix, because the value to rewrite only exists once the original method has
                // returned it.
                harmony.Patch(target, postfix: post);
                Plugin.Log.LogInfo("[LAN] hooked " + Describe(target) + " to keep the game server on the LAN address");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[LAN] could not hook the redirect: " + ex.Message);
                return false;
            }
        }

        // Picks the enum name that carries the wanted protocol's two-digit code
        // (16 or 18), so the match does not depend on the full name.
        internal static string WantedProtocolName(Type enumType)
        {
            // A configured value containing "16", such as "V16", gives code "16". Anything else,
            // including a null config entry, gives "18". FirstOrDefault returns the first enum
            // name containing that code, or null when none does, and callers treat null as "leave
            // the protocol alone".
            var code = (Plugin.Protocol != null ? Plugin.Protocol.Value : "V18").Contains("16") ? "16" : "18";
            return Enum.GetNames(enumType).FirstOrDefault(n => n.Contains(code));
        }

        private static bool PatchProtocolSetter(Harmony harmony)
        {
            try
            {
                var lb = PhotonReflection.FindType("Photon.Realtime.LoadBalancingClient");
                // GetProperty and GetSetMethod here see public members only. Without a public
                // setter nothing is hooked and the method returns false.
                var prop = lb != null ? lb.GetProperty("SerializationProtocol") : null;
                var setter = prop == null ? null : prop.GetSetMethod();
                if (setter == null) return false;
                var pre = new HarmonyMethod(typeof(HarmonyPatcher).GetMethod("ProtocolPrefix",
                    BindingFlags.Static | BindingFlags.NonPublic));
                harmony.Patch(setter, prefix: pre);
                Plugin.Log.LogInfo("[LAN] hooked LoadBalancingClient.SerializationProtocol setter (wanted: " + Plugin.Protocol.Value + ")");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[LAN] could not hook the protocol setter: " + ex.Message);
                return false;
            }
        }

        // Replaces whatever protocol the game assigns with the wanted one.
        private static void ProtocolPrefix(object[] __args)
        {
            // A property setter's only argument is the new value. Any other shape is left
            // untouched.
            if (!Plugin.Enabled.Value || __args == null || __args.Length != 1 || __args[0] == null) return;
            try
            {
                var enumType = __args[0].GetType();
                var want = WantedProtocolName(enumType);
                // Writing to __args[0] in a Harmony prefix changes the value the original setter
                // receives. The parse is skipped when the value already has the wanted name, and
                // any parse error is swallowed so the game's value goes through.
                if (want != null && __args[0].ToString() != want)
                    __args[0] = Enum.Parse(enumType, want);
            }
            catch { }
        }

        // Logs the game's room operations with their parameters. Read-only: nothing
        // is changed on the wire.
        private static bool PatchRoomOpDump(Harmony harmony)
        {
            try
            {
                var peerType = PhotonReflection.FindType("ExitGames.Client.Photon.PhotonPeer");
                if (peerType == null) return false;
                MethodInfo send = null;
                foreach (var m in peerType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (m.Name != "SendOperation") continue;
                    var p = m.GetParameters();
                    // The first public three-parameter SendOperation whose first parameter is a
                    // byte and whose second takes a dictionary is hooked. The third parameter's
                    // type is not checked.
                    if (p.Length == 3 && p[0].ParameterType == typeof(byte)
                        && typeof(System.Collections.IDictionary).IsAssignableFrom(p[1].ParameterType))
                    { send = m; break; }
                }
                if (send == null) return false;
                // Harmony binds DumpRoomOp's parameters to the original's by name, so
                // operationCode and operationParameters must keep those names.
                harmony.Patch(send, prefix: new HarmonyMethod(typeof(HarmonyPatcher).GetMethod("DumpRoomOp",
                    BindingFlags.Static | BindingFlags.NonPublic)));
                Plugin.Log.LogInfo("[LAN] hooked " + Describe(send) + " to log room requests");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[LAN] room request logging unavailable: " + ex.Message);
                return false;
            }
        }

        // Only the two operations that create or join a room are printed; everything
        // else goes through untouched.
        private static void DumpRoomOp(byte operationCode, object operationParameters)
        {
            // Every other operation code returns here, before any string is built, which keeps the
            // hook cheap on the send path.
            if (operationCode != 227 && operationCode != 226) return;
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.Append("[LAN] op ").Append(operationCode).Append(" params: ");
                DumpValue(sb, operationParameters, 0);
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[LAN] dump failed: " + ex.Message);
            }
        }

        private static void DumpValue(System.Text.StringBuilder sb, object v, int depth)
        {
            // Recursion stops below six levels of nesting. A value reached at depth 7 prints only
            // "...".
            if (depth > 6) { sb.Append("..."); return; }
            if (v == null) { sb.Append("null"); return; }
            var t = v.GetType();
            // Byte arrays are checked before the general array case so they print as hex. Only the
            // first 64 bytes are shown, but the full length is printed: a 100-byte array gives
            // "byte[100]:" followed by 128 hex digits.
            if (v is byte[] bytes)
            {
                sb.Append("byte[").Append(bytes.Length).Append("]:");
                for (int i = 0; i < bytes.Length && i < 64; i++) sb.Append(bytes[i].ToString("x2"));
                return;
            }
            if (v is string s) { sb.Append("str:\"").Append(s).Append('"'); return; }
            // Each entry prints its key as type name and value, then its value recursed one level
            // deeper. A null key prints "null".
            if (v is System.Collections.IDictionary dict)
            {
                sb.Append(t.Name).Append('{');
                bool first = true;
                foreach (System.Collections.DictionaryEntry e in dict)
                {
                    if (!first) sb.Append(", ");
                    first = false;
                    sb.Append(e.Key == null ? "null" : e.Key.GetType().Name + ":" + e.Key).Append(" = ");
                    DumpValue(sb, e.Value, depth + 1);
                }
                sb.Append('}');
                return;
            }
            // Other arrays print their element type and length, then at most the first 32
            // elements.
            if (t.IsArray)
            {
                var arr = (Array)v;
                sb.Append(t.GetElementType().Name).Append("[").Append(arr.Length).Append("][");
                for (int i = 0; i < arr.Length && i < 32; i++) { if (i > 0) sb.Append(", "); DumpValue(sb, arr.GetValue(i), depth + 1); }
                sb.Append(']');
                return;
            }
            if (t.IsPrimitive || t.IsEnum) { sb.Append(t.Name).Append(':').Append(v); return; }
            // Anything that is not primitive, enum, string, array or dictionary falls through to
            // its full type name and its ToString.
            sb.Append("CUSTOM ").Append(t.FullName).Append(':').Append(v);
        }

        // Postfix on ReplacePortWithAlternative. Keeps the scheme and whatever follows
        // the last ':' and replaces the host with the LAN address.
        private static void RedirectHost(ref string __result)
        {
            // Does nothing when LAN mode is disabled or there is no address to rewrite.
            if (!Plugin.Enabled.Value || string.IsNullOrEmpty(__result)) return;
            try
            {
                string result = __result;
                int split = result.LastIndexOf(':');
                // A value with no ':' gives split -1 and an empty suffix, which leaves the result
                // unchanged below.
                var suffix = split > 0 ? result.Substring(split + 1) : "";
                var scheme = "";
                int schemeEnd = result.IndexOf("://", System.StringComparison.Ordinal);
                if (schemeEnd > 0) scheme = result.Substring(0, schemeEnd + 3);
                // When the last ':' is the one inside "://", the suffix starts with "//" and
                // contains '/', so a value with no port is left as it is.
                if (suffix.Length == 0 || suffix.Contains("/")) return;
                __result = scheme + Plugin.Address.Value + ":" + suffix;
                // Logs only a real change. An address already pointing at the LAN server stays
                // quiet.
                if (__result != result)
                    Plugin.Log.LogInfo("[LAN] game server " + result + " -> " + __result);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[LAN] redirect rewrite failed: " + ex.Message);
            }
        }

        private static void ForceGameServer(object[] __args)
        {
            // Gated on Plugin.ForceGameServer alone, not on Plugin.Enabled or an active session.
            if (!Plugin.ForceGameServer) return;
            try
            {
                // The third argument is replaced with its enum's member named GameServer. If that
                // enum has no such member, Enum.Parse throws, the failure is logged, and the
                // original argument goes through.
                if (__args != null && __args.Length == 3 && __args[2] != null && __args[2].GetType().IsEnum)
                    __args[2] = Enum.Parse(__args[2].GetType(), "GameServer");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[LAN] force game server failed: " + ex.Message);
            }
        }

        private static IEnumerable<MethodBase> ConnectMethods()
        {
            // Target selection lives in ConnectTargets.Build, which receives both resolved Photon
            // types. Either type can be null when it was not found.
            var list = ConnectTargets.Build(PhotonReflection.PhotonNetworkType,
                                            PhotonReflection.AppSettingsType);
            foreach (var m in list)
                Plugin.Log.LogInfo("[LAN] hook target: " + Describe(m));
            return list;
        }

        private static bool Patch(Harmony harmony, MethodBase target)
        {
            try
            {
                var pre = new HarmonyMethod(typeof(HarmonyPatcher).GetMethod("BeforeConnect", BindingFlags.Static | BindingFlags.NonPublic));
                var post = new HarmonyMethod(typeof(HarmonyPatcher).GetMethod("AfterConnect", BindingFlags.Static | BindingFlags.NonPublic));
                // Every connect entry point gets both hooks, so a single connect runs
                // BeforeConnect before the game's code and AfterConnect after it.
                harmony.Patch(target, prefix: pre, postfix: post);
                Plugin.Log.LogInfo("[LAN] hooked " + Describe(target));
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(string.Format("[LAN] failed to hook {0}: {1}", Describe(target), ex.Message));
                return false;
            }
        }

        private static string Describe(MethodBase m)
        {
            // Uses short type names without namespaces. A method taking a string and an int prints
            // as "(String, Int32)".
            var args = string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name).ToArray());
            return m.DeclaringType.FullName + "." + m.Name + "(" + args + ")";
        }

        // Runs on every hooked call while a session is active, so it must be cheap and
        // must never throw.
        private static void BeforeConnect(object[] __args)
        {
            // Outside a LAN session this is one flag check and an early return. __args is not
            // used.
            if (!Plugin.Redirecting) return;
            try { Settings.Apply("prefix BeforeConnect"); }
            catch (Exception ex) { Plugin.Log.LogError("[LAN] prefix failed: " + ex); }
        }

        private static void AfterConnect(object[] __args)
        {
            if (!Plugin.Redirecting) return;
            try
            {
                var serverSettings = PhotonReflection.GetStatic(PhotonReflection.PhotonNetworkType, "PhotonServerSettings");
                var appSettings = serverSettings == null ? null : PhotonReflection.Get(serverSettings, "AppSettings");
                if (appSettings != null)
                {
                    // These are the values as the connect left them, logged before the quiet
                    // re-apply below writes ours back.
                    Plugin.Log.LogInfo(string.Format(
                        "[LAN] after connect: Server={0} Port={1} UseNameServer={2}",
                        PhotonReflection.Get(appSettings, "Server"),
                        PhotonReflection.Get(appSettings, "Port"),
                        PhotonReflection.Get(appSettings, "UseNameServer")));
                    // The game may rewrite these during the connect; put ours back.
                    Settings.Apply("postfix AfterConnect", false);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[LAN] postfix failed: " + ex);
            }
        }
    }
}
