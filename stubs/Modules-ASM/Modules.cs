// Stand-in for the game's modules: the active rundown and expedition, and the data blocks read by
// name through reflection. The host sets the state and adds the blocks.
using GameData;

public static class RundownManager
{
    public static string? ActiveRundownKey { get; set; }

    public static ActiveExpeditionData? ActiveExpeditionData { get; set; }

    public static ExpeditionInTierData? ActiveExpedition { get; set; }

    public static ActiveExpeditionData? GetActiveExpeditionData() => ActiveExpeditionData;
}

public sealed class ActiveExpeditionData
{
    public int expeditionIndex;
}

public sealed class ExpeditionInTierData
{
    public DescriptiveData Descriptive { get; set; } = new();
}

public sealed class DescriptiveData
{
    public string? PublicName { get; set; }

    public string? Prefix { get; set; }

    public bool SkipExpNumberInName { get; set; }
}

namespace GameData
{
    public class GameDataBlockBase<T> where T : GameDataBlockBase<T>
    {
        private static readonly Dictionary<uint, T> Blocks = new();

        public string name = string.Empty;

        public static void AddBlock(uint id, T block) => Blocks[id] = block;

        public static bool HasBlock(uint id) => Blocks.ContainsKey(id);

        public static string GetBlockName(uint id) => Blocks.TryGetValue(id, out var block) ? block.name : string.Empty;

        public static T? GetBlock(uint id) => Blocks.GetValueOrDefault(id);
    }

    public sealed class RundownDataBlock : GameDataBlockBase<RundownDataBlock>
    {
        public RundownStorytellingData StorytellingData = new();
    }

    public sealed class RundownStorytellingData
    {
        public string? Title;
    }

    public sealed class GameSetupDataBlock : GameDataBlockBase<GameSetupDataBlock>
    {
        public List<uint> RundownIdsToLoad = new();
    }
}
