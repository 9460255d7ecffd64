/*
 * Resolves game assemblies, types and members by name at run time and turns reflected values into
 * plain strings, integers, booleans and counts. Positive lookups are kept for the life of the
 * process. Each failed lookup is recorded in one shared miss table for two seconds, so a type that
 * cannot be loaded yet is retried later instead of being remembered as absent. All cache access is
 * serialised on one lock: Assembly loads while holding it, and Find releases it around its
 * assembly lookup and GetType call. Every helper returns null instead of throwing, so callers can
 * chain lookups and test only the final value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace CustomLobbyCode.Previous
{
    /// <summary>
    /// Same-process, read-only access to the game's managed assemblies: assemblies by simple
    /// name, types via GetType, members public-only with FlattenHierarchy on the statics
    /// (network classes from SNet_ASM, rundown and blocks from Modules-ASM).
    /// </summary>
    internal static class Reflect
    {
        private const string SNetAssembly = "SNet_ASM";
        private const string ModulesAssembly = "Modules-ASM";
        private static readonly Dictionary<string, Assembly> AssemblyCache =
            new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Type> TypeCache =
            new Dictionary<string, Type>(StringComparer.Ordinal);
        /// <summary>
        /// Holds both bare assembly names and "assembly|type" keys, each mapped to the UTC time
        /// before which its lookup returns null without another attempt.
        /// </summary>
        private static readonly Dictionary<string, DateTime> MissUntilUtc =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private static readonly object Gate = new object();
        private static readonly TimeSpan MissRetry = TimeSpan.FromSeconds(2);

        public static Assembly Assembly(string simpleName)
        {
            lock (Gate)
            {
                Assembly cached;
                if (AssemblyCache.TryGetValue(simpleName, out cached)) return cached;
                DateTime retryAfter;
                // The positive cache is checked first, so a name that has loaded once never
                // returns null afterwards.
                if (MissUntilUtc.TryGetValue(simpleName, out retryAfter) && DateTime.UtcNow < retryAfter) return null;
                Assembly loaded = null;
                // Load throws for a missing name, which lands in the miss path. Only a
                // non-null result is cached; a miss is retried after the 2 s miss window.
                try { loaded = System.Reflection.Assembly.Load(simpleName); }
                catch (Exception) { loaded = null; }
                if (loaded != null)
                {
                    AssemblyCache[simpleName] = loaded;
                    MissUntilUtc.Remove(simpleName);
                    return loaded;
                }
                MissUntilUtc[simpleName] = DateTime.UtcNow + MissRetry;
                return null;
            }
        }

        private static Type Find(string assemblyName, string typeName)
        {
            // The separator keeps type keys such as "SNet_ASM|SNetwork.SNet" apart from the bare
            // assembly names stored in the same miss table.
            string key = assemblyName + "|" + typeName;
            lock (Gate)
            {
                Type cached;
                if (TypeCache.TryGetValue(key, out cached)) return cached;
                // Type negatives use the same 2 s miss window as Assembly negatives.
                DateTime retryAfter;
                if (MissUntilUtc.TryGetValue(key, out retryAfter) && DateTime.UtcNow < retryAfter) return null;
            }
            // The lock is not held from here until the result is stored, so two callers may both
            // resolve the same type; the later write replaces the earlier entry.
            Type type = null;
            // When the assembly lookup fails, type stays null and the type key gets its own 2 s
            // miss entry as well.
            Assembly assembly = Assembly(assemblyName);
            if (assembly != null)
            {
                // GetType with false returns null for an unknown name instead of throwing.
                try { type = assembly.GetType(typeName, false); }
                catch (Exception) { type = null; }
            }
            lock (Gate)
            {
                if (type != null)
                {
                    TypeCache[key] = type;
                    MissUntilUtc.Remove(key);
                    return type;
                }
                MissUntilUtc[key] = DateTime.UtcNow + MissRetry;
            }
            return null;
        }

        /// <summary>
        /// Each access goes through Find, so after the first hit the cost is one dictionary lookup
        /// under the lock.
        /// </summary>
        public static Type SNet { get { return Find(SNetAssembly, "SNetwork.SNet"); } }
        public static Type SNetLobby { get { return Find(SNetAssembly, "SNetwork.SNet_Lobby"); } }
        public static Type SNetPlayerSlotManager { get { return Find(SNetAssembly, "SNetwork.SNet_PlayerSlotManager"); } }
        public static Type RundownManager { get { return Find(ModulesAssembly, "RundownManager"); } }
        public static Type RundownDataBlock { get { return Find(ModulesAssembly, "GameData.RundownDataBlock"); } }
        public static Type GameSetupDataBlock { get { return Find(ModulesAssembly, "GameData.GameSetupDataBlock"); } }
        /// <summary>
        /// The open generic block base; callers close it over a concrete block type before looking
        /// up its statics.
        /// </summary>
        public static Type BlockBase { get { return Find(ModulesAssembly, "GameData.GameDataBlockBase`1"); } }

        public static PropertyInfo StaticProperty(Type type, string name)
        {
            if (type == null) return null;
            try
            {
                // FlattenHierarchy lets a public static declared on a base class be found through
                // the derived type; an ambiguous name yields null instead of an exception.
                return type.GetProperty(name,
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy);
            }
            catch (AmbiguousMatchException) { return null; }
        }

        public static MethodInfo InstanceMethod(Type type, string name, params Type[] parameters)
        {
            if (type == null) return null;
            try
            {
                // Parameter types must match exactly; public instance methods inherited from base
                // types are found without FlattenHierarchy.
                return type.GetMethod(name,
                    BindingFlags.Instance | BindingFlags.Public, null, parameters, null);
            }
            catch (AmbiguousMatchException) { return null; }
        }

        public static MethodInfo StaticMethod(Type type, string name, params Type[] parameters)
        {
            if (type == null) return null;
            try
            {
                return type.GetMethod(name,
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy, null, parameters, null);
            }
            catch (AmbiguousMatchException) { return null; }
        }

        /// <summary>Public static property value; null when unavailable.</summary>
        public static object StaticValue(Type type, string propertyName)
        {
            PropertyInfo property = StaticProperty(type, propertyName);
            if (property == null) return null;
            // A static getter that throws is reported as null, the same as a missing property.
            try { return property.GetValue(null, null); }
            catch (Exception) { return null; }
        }

        /// <summary>Instance member by name (declared public instance property or field,
        /// walking base types); null when unavailable.</summary>
        public static object Member(object instance, String name)
        {
            if (instance == null || string.IsNullOrEmpty(name)) return null;
            // Walks from the runtime type up through its bases, checking only each level's own
            // declarations. The most derived match therefore wins, and on one level a property
            // beats a field of the same name.
            for (Type t = instance.GetType(); t != null; t = t.BaseType)
            {
                // Any exception, whether from the lookup or the getter, ends the whole walk with
                // null; base types are not tried after it.
                try
                {
                    PropertyInfo property = t.GetProperty(name,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                    if (property != null) return property.GetValue(instance, null);
                    FieldInfo field = t.GetField(name,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                    if (field != null) return field.GetValue(instance);
                }
                catch (Exception) { return null; }
            }
            return null;
        }

        /// <summary>Plain text of a value; handles the IL2CPP string wrapper whose toString
        /// yields a pointer hex, via its implicit conversion.</summary>
        public static string Text(object value)
        {
            if (value == null) return null;
            string asString = value as string;
            if (asString != null) return asString;
            try
            {
                // Only a public static op_Implicit that takes exactly the value's runtime type and
                // returns string is used before the ToString fallback.
                MethodInfo implicitOp = value.GetType().GetMethod("op_Implicit",
                    BindingFlags.Static | BindingFlags.Public, null, new[] { value.GetType() }, null);
                if (implicitOp != null && implicitOp.ReturnType == typeof(string))
                    return (string)implicitOp.Invoke(null, new[] { value });
            }
            catch (Exception) { }
            // Reached when no such conversion exists or it throws.
            try { return value.ToString(); }
            catch (Exception) { return null; }
        }

        /// <summary>Integer value of a numeric object; null when unavailable.</summary>
        public static int? Int(object value)
        {
            if (value == null) return null;
            try
            {
                if (value is int) return (int)value;
                // Out-of-range values give null instead of wrapping: a uint of 3000000000 or a
                // long of 5000000000 becomes null, while 42u becomes 42.
                if (value is uint) { uint unsigned = (uint)value; return unsigned <= int.MaxValue ? (int)unsigned : (int?)null; }
                if (value is long) { long wide = (long)value; return wide >= int.MinValue && wide <= int.MaxValue ? (int)wide : (int?)null; }
                if (value is byte) return (byte)value;
                if (value is short) return (short)value;
                // Other types go through Convert, which rounds doubles to the nearest even integer
                // (2.5 becomes 2) and throws on overflow or unconvertible values; those end up as
                // null.
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch (Exception) { return null; }
        }

        /// <summary>Boolean value; null unless the value is a genuine bool.</summary>
        public static bool? Bool(object value)
        {
            // Values such as 1 or "true" are not converted; only a boxed bool counts.
            if (value is bool) return (bool)value;
            return null;
        }

        /// <summary>Element count of a collection object (Array, or anything with a Count or
        /// Length property); null when unavailable.</summary>
        public static int? Count(object collection)
        {
            if (collection == null) return null;
            Array array = collection as Array;
            // Arrays are measured directly. Other objects are tried for Count first and then
            // Length, each through Member and Int, so a non-numeric Count falls through to Length.
            if (array != null) return array.Length;
            int? count = Int(Member(collection, "Count"));
            if (count.HasValue) return count;
            return Int(Member(collection, "Length"));
        }
    }
}
