/*
 * Reads the lobby and the active rundown from the game by reflection and fills one LobbySnapshot
 * per press. ReadSnapshot stops early when the game is not in a lobby, has no lobby object or has
 * no usable lobby id, and leaves later fields unset. Otherwise it reads player and slot counts,
 * expedition details and the rundown key. When a block id can be chosen, it also reads that
 * rundown block's name and title. Each reader swallows its own failures, so one unreadable value
 * leaves only its own fields unset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using CustomLobbyCode.Core;

namespace CustomLobbyCode.Previous
{
    /// <summary>
    /// One observation of the lobby and the active rundown, read from the process at the
    /// moment of the button press.
    /// </summary>
    internal static class GameProbe
    {
        /// <summary>
        /// Prefix of rundown keys that carry a numeric block id after it, as in "Local_12".
        /// </summary>
        private const string LocalRundownPrefix = "Local_";

        public static LobbySnapshot ReadSnapshot()
        {
            LobbySnapshot snapshot = new LobbySnapshot();
            snapshot.IsInLobby = Reflect.Bool(Reflect.StaticValue(Reflect.SNet, "IsInLobby"));
            // A null result, meaning the property could not be read, stops here just like false.
            if (snapshot.IsInLobby != true) return snapshot;

            object lobby = Reflect.StaticValue(Reflect.SNet, "Lobby");
            if (lobby == null) return snapshot;
            snapshot.LobbyId = ReadLobbyId(lobby);
            // Without an id there is nothing to describe, so players and rundown are not read.
            if (snapshot.LobbyId == null) return snapshot;

            ReadSlots(snapshot, lobby);
            ReadExpedition(snapshot);

            snapshot.RundownKey = Reflect.Text(Reflect.StaticValue(Reflect.RundownManager, "ActiveRundownKey"));
            // The block id depends on the key read just above, so the key must be set first.
            snapshot.BlockId = ReadBlockId(snapshot.RundownKey);
            if (snapshot.BlockId.HasValue)
            {
                ReadBlock(snapshot, snapshot.BlockId.Value);
            }
            return snapshot;
        }

        /// <summary>Text of `Identifier.ID`; null when missing, blank or zero.</summary>
        private static string ReadLobbyId(object lobby)
        {
            object identifier = Reflect.Member(lobby, "Identifier");
            if (identifier == null) return null;
            string id = Reflect.Text(Reflect.Member(identifier, "ID"));
            if (string.IsNullOrWhiteSpace(id)) return null;
            ulong numeric;
            // A numeric zero in any form, such as "0" or "000", counts as no lobby; a non-numeric
            // id is kept as read.
            if (ulong.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out numeric) && numeric == 0ul)
                return null;
            return id;
        }

        private static void ReadSlots(LobbySnapshot snapshot, object lobby)
        {
            try
            {
                // The human count comes from the player list alone and is set before, and
                // regardless of, the slot manager reads below.
                List<bool> botFlags = ReadPlayerBotFlags(Reflect.Member(lobby, "Players"));
                if (botFlags != null)
                    snapshot.PlayerCount = LobbySlotMath.CountHumanPlayers(botFlags);

                object slots = Reflect.StaticValue(Reflect.SNet, "Slots");
                if (slots == null) return;
                int? slotCount = Reflect.Count(Reflect.Member(slots, "PlayerSlots"));
                // An unknown, zero or negative slot count leaves MaxPlayerSlots unset.
                if (!slotCount.HasValue || slotCount.Value <= 0) return;

                MethodInfo botPermitted = Reflect.InstanceMethod(Reflect.SNetPlayerSlotManager, "IsBotPermittedInSlot", typeof(int));
                MethodInfo humanPermitted = Reflect.InstanceMethod(Reflect.SNetPlayerSlotManager, "IsHumanPermittedInSlot", typeof(int));
                // With neither permission method available, every slot is counted as usable.
                if (botPermitted == null && humanPermitted == null)
                {
                    snapshot.MaxPlayerSlots = slotCount;
                    return;
                }

                bool[] humans = new bool[slotCount.Value];
                bool[] bots = new bool[slotCount.Value];
                // A slot whose permission call throws or returns a non-bool keeps false for that
                // role.
                for (int slot = 0; slot < slotCount.Value; slot++)
                {
                    try
                    {
                        if (humanPermitted != null) humans[slot] = (bool)humanPermitted.Invoke(slots, new object[] { slot });
                    }
                    catch (Exception) { }
                    try
                    {
                        if (botPermitted != null) bots[slot] = (bool)botPermitted.Invoke(slots, new object[] { slot });
                    }
                    catch (Exception) { }
                }
                snapshot.MaxPlayerSlots = LobbySlotMath.CountPermittedSlots(humans, bots);
            }
            catch (Exception) { }
        }

        private static List<bool> ReadPlayerBotFlags(object players)
        {
            int? count = Reflect.Count(players);
            if (!count.HasValue) return null;
            List<bool> flags = new List<bool>(count.Value);
            // A player that cannot be read, or whose IsBot is not a bool, counts as a non-bot, so
            // the list always has one entry per counted player.
            for (int i = 0; i < count.Value; i++)
            {
                object player = InvokeItem(players, i);
                flags.Add(Reflect.Bool(Reflect.Member(player, "IsBot")).GetValueOrDefault());
            }
            return flags;
        }

        private static void ReadExpedition(LobbySnapshot snapshot)
        {
            try
            {
                MethodInfo getData = Reflect.StaticMethod(Reflect.RundownManager, "GetActiveExpeditionData", Type.EmptyTypes);
                object data = getData?.Invoke(null, null);
                if (data != null)
                {
                    int? index = Reflect.Int(Reflect.Member(data, "expeditionIndex"));
                    // The game's index is zero-based: an index of 2 becomes expedition number 3.
                    if (index.HasValue) snapshot.ExpeditionNumber = index.Value + 1;
                }
            }
            catch (Exception) { }

            try
            {
                // Member returns null for a null target, so a missing ActiveExpedition ends here
                // without an exception.
                object descriptive = Reflect.Member(Reflect.StaticValue(Reflect.RundownManager, "ActiveExpedition"), "Descriptive");
                if (descriptive == null) return;
                snapshot.ExpeditionName = Reflect.Text(Reflect.Member(descriptive, "PublicName"));
                snapshot.ExpeditionPrefix = Reflect.Text(Reflect.Member(descriptive, "Prefix"));
                snapshot.SkipExpeditionNumber = Reflect.Bool(Reflect.Member(descriptive, "SkipExpNumberInName"));
            }
            catch (Exception) { }
        }

        /// <summary>Block id from a "Local_N" rundown key, else the single rundown the game
        /// setup block loads; null when neither is unambiguous.</summary>
        private static uint? ReadBlockId(string rundownKey)
        {
            uint parsed;
            // The prefix test ignores case, and NumberStyles.None rejects signs and spaces. So
            // "local_7" gives 7, while "Local_0", "Local_ 7" and "Local_+7" fall through to the
            // setup block.
            if (!string.IsNullOrEmpty(rundownKey)
                && rundownKey.StartsWith(LocalRundownPrefix, StringComparison.OrdinalIgnoreCase)
                && uint.TryParse(rundownKey.Substring(LocalRundownPrefix.Length), NumberStyles.None,
                    CultureInfo.InvariantCulture, out parsed)
                && parsed != 0u)
            {
                return parsed;
            }
            try
            {
                // Game setup block 1 is asked for its rundown list only when the key yields no id.
                object setup = GetBlock(Reflect.GameSetupDataBlock, 1u);
                if (setup == null) return null;
                object ids = Reflect.Member(setup, "RundownIdsToLoad");
                int? count = Reflect.Count(ids);
                // Exactly one listed rundown is required; zero or several give no block id.
                if (!count.HasValue || count.Value != 1) return null;
                int? id = Reflect.Int(InvokeItem(ids, 0));
                if (!id.HasValue || id.Value == 0) return null;
                return (uint)id.Value;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Reads the element through a public int indexer; when there is none or it throws, falls
        /// back to a member named Item.
        /// </summary>
        private static object InvokeItem(object list, int index)
        {
            if (list == null) return null;
            try
            {
                MethodInfo getItem = list.GetType().GetMethod("get_Item",
                    BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(int) }, null);
                if (getItem != null) return getItem.Invoke(list, new object[] { index });
            }
            catch (Exception) { }
            return Reflect.Member(list, "Item");
        }

        private static void ReadBlock(LobbySnapshot snapshot, uint id)
        {
            try
            {
                Type blockType = Reflect.RundownDataBlock;
                if (blockType == null) return;

                MethodInfo hasBlock = Reflect.StaticMethod(blockType, "HasBlock", typeof(uint));
                if (hasBlock != null)
                {
                    object has = hasBlock.Invoke(null, new object[] { id });
                    // Only an explicit false from HasBlock stops here; a missing method or a
                    // non-bool result continues to the lookups.
                    if (has is bool && !(bool)has) return;
                }

                MethodInfo getBlockName = Reflect.StaticMethod(blockType, "GetBlockName", typeof(uint));
                if (getBlockName != null)
                    snapshot.BlockName = Reflect.Text(getBlockName.Invoke(null, new object[] { id }));

                object block = GetBlock(blockType, id);
                if (block == null) return;
                // The block's own name is used only when GetBlockName is missing or gave a blank
                // result.
                if (string.IsNullOrWhiteSpace(snapshot.BlockName))
                    snapshot.BlockName = Reflect.Text(Reflect.Member(block, "name"));

                object storytelling = Reflect.Member(block, "StorytellingData");
                if (storytelling != null)
                    snapshot.BlockTitle = Reflect.Text(Reflect.Member(storytelling, "Title"));
            }
            catch (Exception) { }
        }

        private static object GetBlock(Type blockType, uint id)
        {
            Type blockBase = Reflect.BlockBase;
            if (blockType == null || blockBase == null) return null;
            try
            {
                // Closes the open block base over the given block type, so GetBlock is looked up
                // on the base closed over, for example, RundownDataBlock.
                MethodInfo getBlock = Reflect.StaticMethod(blockBase.MakeGenericType(blockType), "GetBlock", typeof(uint));
                return getBlock?.Invoke(null, new object[] { id });
            }
            catch (Exception) { return null; }
        }
    }
}
