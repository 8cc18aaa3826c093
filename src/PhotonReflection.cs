/*
 * Finds Photon types by name among the loaded assemblies and reads or writes their members by
 * name, so the plugin needs no compile-time reference to Photon. The two central types are looked
 * up once, lazily, on first access to PhotonNetworkType, and the outcome is cached even when it is
 * null. Get and Set swallow reflection errors and return null or false instead. Set converts the
 * given value to the member's type before writing it.
 */
using System;
using System.Reflection;

namespace RoundsLanPhoton
{
    internal static class PhotonReflection
    {
        private static Type _photonNetwork;
        private static Type _appSettings;
        private static bool _resolved;

        internal static Type PhotonNetworkType
        {
            get
            {
                if (!_resolved)
                {
                    // The flag is set before the lookups, so a type that was not found is never
                    // searched for again, even if its assembly loads later.
                    _resolved = true;
                    // Tries each name in order and keeps the first type found.
                    _photonNetwork = FindType("Photon.Pun.PhotonNetwork")
                        ?? FindType("PhotonNetwork")
                        ?? FindType("Photon.Pun.PhotonHandler");
                    _appSettings = FindType("Photon.Realtime.AppSettings")
                        ?? FindType("ExitGames.Client.Photon.AppSettings");
                    Plugin.Log.LogInfo(string.Format(
                        "[LAN] resolved PhotonNetwork={0} AppSettings={1}",
                        _photonNetwork == null ? "NOT FOUND" : _photonNetwork.Assembly.GetName().Name,
                        _appSettings == null ? "NOT FOUND" : _appSettings.Assembly.GetName().Name));
                }
                return _photonNetwork;
            }
        }

        internal static Type AppSettingsType
        {
            get
            {
                // Reading PhotonNetworkType fills _appSettings as a side effect, so both
                // properties always come from the same resolution pass.
                var _ = PhotonNetworkType;
                return _appSettings;
            }
        }

        internal static Type FindType(string fullName)
        {
            // The first loaded assembly that defines the name wins. Assemblies that throw while
            // being searched are skipped.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    var type = assembly.GetType(fullName, false);
                    if (type != null) return type;
                }
                catch { }
            }
            // When no loaded assembly has the type, the name's prefix selects an assembly to load
            // and search. Names with any other prefix, such as plain "PhotonNetwork", end with
            // null.
            var assemblyName =
                fullName.StartsWith("Photon.Pun") ? "PhotonUnityNetworking"
                : fullName.StartsWith("Photon.Realtime") ? "PhotonRealtime"
                : fullName.StartsWith("ExitGames") ? "Photon3Unity3D"
                : null;
            if (assemblyName != null)
            {
                try { return Assembly.Load(assemblyName).GetType(fullName, false); }
                catch { }
            }
            return null;
        }

        internal static object GetStatic(object target, string name) => Get(target, name, true);

        internal static object Get(object target, string name, bool isStatic = false)
        {
            if (target == null) return null;
            // With isStatic set, target must be the Type itself, not an instance.
            var type = isStatic ? (Type)target : target.GetType();
            try
            {
                var prop = type.GetProperty(name,
                    BindingFlags.Public | BindingFlags.NonPublic | (isStatic ? BindingFlags.Static : BindingFlags.Instance));
                // A readable property is tried first and a field second, so a write-only property
                // falls through to a field of the same name.
                if (prop != null && prop.CanRead) return prop.GetValue(isStatic ? null : target, null);
                var field = type.GetField(name,
                    BindingFlags.Public | BindingFlags.NonPublic | (isStatic ? BindingFlags.Static : BindingFlags.Instance));
                if (field != null) return field.GetValue(isStatic ? null : target);
            }
            catch { }
            return null;
        }

        internal static bool Set(object target, string name, object value, bool isStatic = false)
        {
            if (target == null) return false;
            var type = isStatic ? (Type)target : target.GetType();
            try
            {
                // Set checks the field first and the property second, the reverse of Get's order.
                var field = type.GetField(name,
                    BindingFlags.Public | BindingFlags.NonPublic | (isStatic ? BindingFlags.Static : BindingFlags.Instance));
                if (field != null)
                {
                    field.SetValue(isStatic ? null : target, Coerce(field.FieldType, value));
                    return true;
                }
                var prop = type.GetProperty(name,
                    BindingFlags.Public | BindingFlags.NonPublic | (isStatic ? BindingFlags.Static : BindingFlags.Instance));
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(isStatic ? null : target, Coerce(prop.PropertyType, value), null);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(string.Format("[LAN] could not set {0}: {1}", name, ex.Message));
            }
            return false;
        }

        // Convert the value to the member's type where the two differ; enum members
        // may be given by name. Values that cannot be converted are passed as they are.
        private static object Coerce(Type target, object value)
        {
            if (value == null) return null;
            if (target.IsInstanceOfType(value)) return value;
            // Enum names are matched case-insensitively. An unknown name throws here, and Set
            // catches that, logs it and returns false.
            if (target.IsEnum && value is string)
                return Enum.Parse(target, (string)value, true);
            // Handles numeric and other IConvertible changes, such as an int given to a member of
            // another numeric type.
            try { return Convert.ChangeType(value, target); }
            catch { return value; }
        }
    }
}
