// Stand-in for the game's lobby networking (SNetwork): the lobby, its players and the player
// slots, read by name through reflection. The host sets the state.
namespace SNetwork;

public static class SNet
{
    public static bool IsInLobby { get; set; }

    public static SNet_Lobby? Lobby { get; set; }

    public static SNet_PlayerSlotManager? Slots { get; set; }
}

public sealed class SNet_Lobby
{
    public SNet_LobbyIdentifier Identifier { get; set; } = new();

    public List<SNet_Player> Players { get; } = new();
}

public sealed class SNet_LobbyIdentifier
{
    public ulong ID { get; set; }
}

public sealed class SNet_Player
{
    public bool IsBot { get; set; }
}

public sealed class SNet_PlayerSlotManager
{
    /// <summary>One entry per slot: whether a human and whether a bot may take it.</summary>
    public List<(bool Human, bool Bot)> PlayerSlots { get; } = new();

    public bool IsBotPermittedInSlot(int slot) => PlayerSlots[slot].Bot;

    public bool IsHumanPermittedInSlot(int slot) => PlayerSlots[slot].Human;
}
