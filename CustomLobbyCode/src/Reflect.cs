/*
 * Resolves the game's types by assembly and type name and reads their members by reflection,
 * turning every failed lookup or read into null. Assembly and Find share one lock and a success
 * cache for each kind. They also share one miss table, keyed by assembly name or by assembly|type,
 * which holds each miss for two seconds before a retry. The helpers Text, Int, Bool and Count
 * normalise the boxed values that GameProbe reads.
 */
namespace CustomLobbyCode;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;

/// <summary>
/// Reads into the game's own types, resolved by name at runtime. A missing
/// assembly, type or member is a normal answer (null), not an exception.
///
/// <para>Only successful lookups are cached. Misses are time-bounded instead:
/// an absent assembly or type is probed again at most once every two
/// seconds.</para>
/// </summary>
internal static class Reflect
{
    /// <summary>
    /// Simple assembly names passed to Assembly.Load.
    /// </summary>
    private const string SNetAssembly = "SNet_ASM";
    private const string ModulesAssembly = "Modules-ASM";

    /// <summary>
    /// Case-insensitive, so differently cased spellings of one assembly name share a cache entry.
    /// </summary>
    private static readonly Dictionary<string, Assembly> AssemblyCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Type> TypeCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds assembly-name keys and assembly|type keys side by side. Each entry is the UTC time
    /// before which that name is reported missing without a new lookup.
    /// </summary>
    private static readonly Dictionary<string, DateTime> MissUntilUtc = new(StringComparer.Ordinal);
    private static readonly object Gate = new();
    private static readonly TimeSpan MissRetry = TimeSpan.FromSeconds(2);

    public static Assembly? Assembly(string simpleName)
    {
        lock (Gate)
        {
            if (AssemblyCache.TryGetValue(simpleName, out Assembly? cached))
                return cached;

            // A miss at time t is answered with null until t + 2 s; the first call after that
            // tries Assembly.Load again.
            if (MissUntilUtc.TryGetValue(simpleName, out DateTime coolDown) && DateTime.UtcNow < coolDown)
                return null;

            Assembly? loaded = null;

            try
            {
                loaded = System.Reflection.Assembly.Load(simpleName);
            }
            catch (Exception)
            {
                loaded = null;
            }

            if (loaded is not null)
            {
                AssemblyCache[simpleName] = loaded;
                // A success clears any earlier cooldown for the name.
                MissUntilUtc.Remove(simpleName);
            }
            else
            {
                MissUntilUtc[simpleName] = DateTime.UtcNow + MissRetry;
            }

            return loaded;
        }
    }

    private static Type? Find(string assemblyName, string typeName)
    {
        string key = assemblyName + "|" + typeName;

        // The lock is released before Assembly is called and GetType runs. Two threads may
        // therefore resolve the same key at once, and the later result is the one stored.
        lock (Gate)
        {
            if (TypeCache.TryGetValue(key, out Type? cached))
                return cached;

            if (MissUntilUtc.TryGetValue(key, out DateTime coolDown) && DateTime.UtcNow < coolDown)
                return null;
        }

        Type? resolved = null;
        Assembly? assembly = Assembly(assemblyName);

        if (assembly is not null)
        {
            try
            {
                // throwOnError false turns an absent type into null; any other exception is caught
                // below as well.
                resolved = assembly.GetType(typeName, throwOnError: false);
            }
            catch (Exception)
            {
                resolved = null;
            }
        }

        lock (Gate)
        {
            if (resolved is not null)
            {
                TypeCache[key] = resolved;
                MissUntilUtc.Remove(key);
            }
            else
            {
                // A type miss also covers a missing assembly, so the type key gets its own
                // two-second cooldown.
                MissUntilUtc[key] = DateTime.UtcNow + MissRetry;
            }
        }

        return resolved;
    }

    public static Type? SNet => Find(SNetAssembly, "SNetwork.SNet");

    public static Type? SNetLobby => Find(SNetAssembly, "SNetwork.SNet_Lobby");

    public static Type? SNetPlayerSlotManager => Find(SNetAssembly, "SNetwork.SNet_PlayerSlotManager");

    public static Type? RundownManager => Find(ModulesAssembly, "RundownManager");

    public static Type? RundownDataBlock => Find(ModulesAssembly, "GameData.RundownDataBlock");

    public static Type? GameSetupDataBlock => Find(ModulesAssembly, "GameData.GameSetupDataBlock");

    /// <summary>
    /// The open generic definition; GameProbe closes it over a block type to reach GetBlock.
    /// </summary>
    public static Type? BlockBase => Find(ModulesAssembly, "GameData.GameDataBlockBase`1");

    public static PropertyInfo? StaticProperty(Type? type, string name)
    {
        if (type is null)
            return null;

        try
        {
            // FlattenHierarchy also finds public static properties declared on base classes. An
            // ambiguous name gives null rather than throwing.
            return type.GetProperty(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
        }
        catch (AmbiguousMatchException)
        {
            return null;
        }
    }

    public static MethodInfo? InstanceMethod(Type? type, string name, params Type[] parameters)
    {
        if (type is null)
            return null;

        try
        {
            // Looked up by name and parameter types together, so overloads with other parameter
            // lists are ignored; an ambiguous match gives null.
            return type.GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, parameters, null);
        }
        catch (AmbiguousMatchException)
        {
            return null;
        }
    }

    public static MethodInfo? StaticMethod(Type? type, string name, params Type[] parameters)
    {
        if (type is null)
            return null;

        try
        {
            return type.GetMethod(
                name,
                BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy,
                null,
                parameters,
                null);
        }
        catch (AmbiguousMatchException)
        {
            return null;
        }
    }

    public static object? StaticValue(Type? type, string propertyName)
    {
        PropertyInfo? property = StaticProperty(type, propertyName);

        if (property is null)
            return null;

        try
        {
            // The target is null because the property is static; a getter that throws gives null.
            return property.GetValue(null);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static object? Member(object? instance, string name)
    {
        if (instance is null || string.IsNullOrEmpty(name))
            return null;

        // Walks from the runtime type up to object, one declared level at a time and property
        // before field, so the most derived public declaration wins.
        for (Type? type = instance.GetType(); type is not null; type = type.BaseType)
        {
            try
            {
                PropertyInfo? property = type.GetProperty(
                    name,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);

                if (property is not null)
                    return property.GetValue(instance);

                FieldInfo? field = type.GetField(
                    name,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);

                if (field is not null)
                    return field.GetValue(instance);
            }
            catch (Exception)
            {
                // An exception at any level ends the search with null; base types are not tried
                // after it.
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// A managed string as it is; otherwise the text from the type's own
    /// implicit string conversion, falling back to ToString.
    /// </summary>
    public static string? Text(object? value)
    {
        if (value is null)
            return null;

        if (value is string text)
            return text;

        try
        {
            // Looks for a public static op_Implicit that takes the value's own type. When it
            // returns string, its result is used in place of ToString.
            MethodInfo? implicitText = value.GetType().GetMethod(
                "op_Implicit",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { value.GetType() },
                null);

            if (implicitText is not null && implicitText.ReturnType == typeof(string))
                return (string?)implicitText.Invoke(null, new[] { value });
        }
        catch (Exception)
        {
        }

        try
        {
            return value.ToString();
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static int? Int(object? value)
    {
        if (value is null)
            return null;

        try
        {
            if (value is int asInt)
                return asInt;

            // Out-of-range values give null instead of wrapping: 3000000000u exceeds int.MaxValue
            // and yields null.
            if (value is uint asUInt)
                return asUInt <= int.MaxValue ? (int)asUInt : null;

            if (value is long asLong)
                return asLong is <= int.MaxValue and >= int.MinValue ? (int)asLong : null;

            if (value is byte asByte)
                return asByte;

            if (value is short asShort)
                return asShort;

            // Any other type goes through Convert.ToInt32, so a double 2.6 becomes 3. A conversion
            // that fails or overflows, such as the string "abc" or a ulong above int.MaxValue,
            // lands in the catch and gives null.
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Only a boxed bool counts; the string "true" or the int 1 gives null.
    /// </summary>
    public static bool? Bool(object? value) => value is bool asBool ? asBool : null;

    /// <summary>
    /// The length of an array, or the Count (else Length) member of any other
    /// collection.
    /// </summary>
    public static int? Count(object? collection)
    {
        if (collection is null)
            return null;

        if (collection is Array array)
            return array.Length;

        // A Count that is missing or cannot be converted to int falls through to Length.
        int? count = Int(Member(collection, "Count"));

        if (count.HasValue)
            return count;

        return Int(Member(collection, "Length"));
    }
}
