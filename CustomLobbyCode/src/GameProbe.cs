/*
 * Builds the LobbySnapshot that attribution and formatting consume by reading the game through
 * Reflect, and reads the lobby id alone for the Shift copy. ReadSnapshot fills fields in order and
 * stops early: not being in a lobby, having no lobby object or having no id leaves every later
 * field unset. After the id come the slots, the expedition, the active rundown key, a block id
 * taken from that key or from game setup, and last that block's name and title. Each read swallows
 * its own failures, so a missing piece leaves its field at its default while the rest still runs.
 */
namespace CustomLobbyCode;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using CustomLobbyCode.Core;

/// <summary>
/// One pass over the game state the formatter consumes.
///
/// <para>Reads here are reflective and read-only; nothing is written and
/// nothing is cached across reads.</para>
/// </summary>
internal static class GameProbe
{
    public static LobbySnapshot ReadSnapshot()
    {
        var snapshot = new LobbySnapshot();
        // This is null when SNet or IsInLobby cannot be read; only true continues.
        snapshot.IsInLobby = Reflect.Bool(Reflect.StaticValue(Reflect.SNet, "IsInLobby"));

        if (snapshot.IsInLobby != true)
            return snapshot;

        object? lobby = Reflect.StaticValue(Reflect.SNet, "Lobby");

        if (lobby is null)
            return snapshot;

        snapshot.LobbyId = ReadLobbyId(lobby);

        if (snapshot.LobbyId is null)
            return snapshot;

        // The slot and expedition reads catch their own exceptions, so neither can stop the
        // rundown reads after them.
        ReadSlots(snapshot, lobby);
        ReadExpedition(snapshot);

        snapshot.RundownKey = Reflect.Text(Reflect.StaticValue(Reflect.RundownManager, "ActiveRundownKey"));
        // The block id depends on the key just read; ReadBlock runs only when an id was found.
        snapshot.BlockId = ReadBlockId(snapshot.RundownKey);

        if (snapshot.BlockId.HasValue)
            ReadBlock(snapshot, snapshot.BlockId.Value);

        return snapshot;
    }

    /// <summary>
    /// The live lobby id as the game holds it, without reading the rest of the
    /// snapshot. Returns null off-lobby, before the lobby exists, or for a zero
    /// or unreadable id.
    /// </summary>
    public static string? ReadLobbyIdText()
    {
        // Repeats the first steps of ReadSnapshot, so the Shift copy reads no slot, expedition or
        // rundown data.
        if (Reflect.Bool(Reflect.StaticValue(Reflect.SNet, "IsInLobby")) != true)
            return null;

        object? lobby = Reflect.StaticValue(Reflect.SNet, "Lobby");
        return lobby is null ? null : ReadLobbyId(lobby);
    }

    private static string? ReadLobbyId(object lobby)
    {
        // Reads Identifier and then its ID, each by member name.
        object? identifier = Reflect.Member(lobby, "Identifier");

        if (identifier is null)
            return null;

        // A zero id is not a lobby and is never returned.
        string? raw = Reflect.Text(Reflect.Member(identifier, "ID"));

        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // For example, "0" and "000" both parse to zero and give null. "12345" is returned as the
        // same text, and text that is not an unsigned integer is returned unchanged.
        if (ulong.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong numeric)
            && numeric == 0ul)
            return null;

        return raw;
    }

    private static void ReadSlots(LobbySnapshot snapshot, object lobby)
    {
        try
        {
            // PlayerCount comes from the lobby's player list, with humans counted by
            // LobbySlotMath. It is set even if the slot manager read below fails.
            List<bool>? playerIsBot = ReadPlayerBotFlags(Reflect.Member(lobby, "Players"));

            if (playerIsBot is not null)
                snapshot.PlayerCount = LobbySlotMath.CountHumanPlayers(playerIsBot);

            object? manager = Reflect.StaticValue(Reflect.SNet, "Slots");

            if (manager is null)
                return;

            // A slot count that is missing or not positive leaves MaxPlayerSlots unset.
            int? slotCount = Reflect.Count(Reflect.Member(manager, "PlayerSlots"));

            if (slotCount is null || slotCount.Value <= 0)
                return;

            MethodInfo? isBotPermitted = Reflect.InstanceMethod(
                Reflect.SNetPlayerSlotManager, "IsBotPermittedInSlot", typeof(int));
            MethodInfo? isHumanPermitted = Reflect.InstanceMethod(
                Reflect.SNetPlayerSlotManager, "IsHumanPermittedInSlot", typeof(int));

            // Without either permission query, every slot counts.
            if (isBotPermitted is null && isHumanPermitted is null)
            {
                snapshot.MaxPlayerSlots = slotCount;
                return;
            }

            // Both arrays start false, so a slot whose query is missing or throws counts as not
            // permitted for that kind.
            bool[] humans = new bool[slotCount.Value];
            bool[] bots = new bool[slotCount.Value];

            for (int i = 0; i < slotCount.Value; i++)
            {
                try
                {
                    // A null or non-bool result throws on the cast and is caught, leaving false.
                    if (isHumanPermitted is not null)
                        humans[i] = (bool)isHumanPermitted.Invoke(manager, new object[] { i })!;
                }
                catch (Exception)
                {
                }

                try
                {
                    if (isBotPermitted is not null)
                        bots[i] = (bool)isBotPermitted.Invoke(manager, new object[] { i })!;
                }
                catch (Exception)
                {
                }
            }

            snapshot.MaxPlayerSlots = LobbySlotMath.CountPermittedSlots(humans, bots);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// One IsBot flag per lobby player entry; an entry whose flag cannot be
    /// read counts as not a bot.
    /// </summary>
    private static List<bool>? ReadPlayerBotFlags(object? players)
    {
        // Null when the list or its count cannot be read, which leaves PlayerCount unset rather
        // than zero.
        int? count = Reflect.Count(players);

        if (!count.HasValue)
            return null;

        var flags = new List<bool>(count.Value);

        for (int i = 0; i < count.Value; i++)
        {
            object? entry = InvokeItem(players, i);
            flags.Add(Reflect.Bool(Reflect.Member(entry, "IsBot")) == true);
        }

        return flags;
    }

    private static void ReadExpedition(LobbySnapshot snapshot)
    {
        try
        {
            // expeditionIndex is zero-based.
            MethodInfo? getActiveExpeditionData = Reflect.StaticMethod(
                Reflect.RundownManager, "GetActiveExpeditionData");

            // A missing method gives a null result without throwing.
            object? expeditionData = getActiveExpeditionData?.Invoke(null, null);

            if (expeditionData is not null)
            {
                int? index = Reflect.Int(Reflect.Member(expeditionData, "expeditionIndex"));

                // For example, index 0 becomes expedition 1 and index 3 becomes 4. An unreadable
                // index leaves ExpeditionNumber unset.
                if (index.HasValue)
                    snapshot.ExpeditionNumber = index.Value + 1;
            }
        }
        catch (Exception)
        {
        }

        // This is a separate try, so a failure while reading the number still lets the name,
        // prefix and skip flag be read.
        try
        {
            object? active = Reflect.StaticValue(Reflect.RundownManager, "ActiveExpedition");
            // Member returns null for a null instance, so a missing ActiveExpedition reaches the
            // early return without throwing.
            object? descriptive = Reflect.Member(active, "Descriptive");

            if (descriptive is null)
                return;

            snapshot.ExpeditionName = Reflect.Text(Reflect.Member(descriptive, "PublicName"));
            snapshot.ExpeditionPrefix = Reflect.Text(Reflect.Member(descriptive, "Prefix"));
            snapshot.SkipExpeditionNumber = Reflect.Bool(Reflect.Member(descriptive, "SkipExpNumberInName"));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A "Local_" rundown key carries its block id as the trailing segment.
    /// Otherwise the id is the single entry of RundownIdsToLoad in game setup
    /// block 1.
    /// </summary>
    private static uint? ReadBlockId(string? rundownKey)
    {
        const string Local = "Local_";

        // For example, "Local_42" gives 42, and so does "local_42", because the prefix check
        // ignores case. NumberStyles.None rejects signs and spaces, so "Local_-3", "Local_ 5" and
        // "Local_0" fall through to the game setup lookup.
        if (!string.IsNullOrEmpty(rundownKey)
            && rundownKey.StartsWith(Local, StringComparison.OrdinalIgnoreCase)
            && uint.TryParse(
                rundownKey.Substring(Local.Length),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out uint localId)
            && localId != 0)
        {
            return localId;
        }

        try
        {
            object? setup = GetBlock(Reflect.GameSetupDataBlock, 1);

            if (setup is null)
                return null;

            object? ids = Reflect.Member(setup, "RundownIdsToLoad");
            int? count = Reflect.Count(ids);

            // Zero ids or several ids are ambiguous, so only a list of exactly one yields an id.
            if (!count.HasValue || count.Value != 1)
                return null;

            int? first = Reflect.Int(InvokeItem(ids, 0));

            // Zero means no rundown, as it does for the local key.
            if (!first.HasValue || first.Value == 0)
                return null;

            return (uint)first.Value;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads an element through the list's indexer, falling back to an Item
    /// member.
    /// </summary>
    private static object? InvokeItem(object? list, int index)
    {
        if (list is null)
            return null;

        try
        {
            // get_Item is the accessor behind an int indexer.
            MethodInfo? item = list.GetType().GetMethod(
                "get_Item",
                BindingFlags.Public | BindingFlags.Instance,
                null,
                new[] { typeof(int) },
                null);

            if (item is not null)
                return item.Invoke(list, new object[] { index });
        }
        catch (Exception)
        {
        }

        return Reflect.Member(list, "Item");
    }

    private static void ReadBlock(LobbySnapshot snapshot, uint id)
    {
        try
        {
            Type? blockType = Reflect.RundownDataBlock;

            if (blockType is null)
                return;

            // Only an explicit false from HasBlock stops the read; a missing method or a non-bool
            // result lets it go on.
            MethodInfo? hasBlock = Reflect.StaticMethod(blockType, "HasBlock", typeof(uint));

            if (hasBlock?.Invoke(null, new object[] { id }) is bool present && !present)
                return;

            MethodInfo? getName = Reflect.StaticMethod(blockType, "GetBlockName", typeof(uint));

            // GetBlockName is tried first. The block's own name member fills BlockName only when
            // that left it blank.
            if (getName is not null)
                snapshot.BlockName = Reflect.Text(getName.Invoke(null, new object[] { id }));

            object? block = GetBlock(blockType, id);

            if (block is null)
                return;

            if (string.IsNullOrWhiteSpace(snapshot.BlockName))
                snapshot.BlockName = Reflect.Text(Reflect.Member(block, "name"));

            object? storytelling = Reflect.Member(block, "StorytellingData");

            // BlockTitle stays null when StorytellingData or its Title is absent.
            if (storytelling is not null)
                snapshot.BlockTitle = Reflect.Text(Reflect.Member(storytelling, "Title"));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// GetBlock lives on the generic GameDataBlockBase, so the closed type is
    /// built at runtime for the given block type.
    /// </summary>
    private static object? GetBlock(Type? blockType, uint id)
    {
        Type? baseGeneric = Reflect.BlockBase;

        if (blockType is null || baseGeneric is null)
            return null;

        try
        {
            // For example, RundownDataBlock gives GameDataBlockBase<RundownDataBlock>, whose
            // static GetBlock(uint) is then called. A type that breaks the generic constraints
            // throws here and gives null.
            Type closed = baseGeneric.MakeGenericType(blockType);
            MethodInfo? getBlock = Reflect.StaticMethod(closed, "GetBlock", typeof(uint));
            return getBlock?.Invoke(null, new object[] { id });
        }
        catch (Exception)
        {
            return null;
        }
    }
}
