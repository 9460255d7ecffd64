/*
 * Holds what the game reports about the current lobby as mutable, mostly nullable properties, so
 * an unknown value stays distinct from zero or false. RundownAttributionPolicy reads BlockId,
 * BlockName and BlockTitle, and LobbyFormatter reads the lobby id, player counts, expedition
 * fields and BlockName to fill its tokens.
 */
namespace CustomLobbyCode.Core;

/// <summary>
/// What the game's own code says about the lobby right now.
/// </summary>
public sealed class LobbySnapshot
{
    /// <summary>The lobby/session id, as text. null when the game did not expose one.</summary>
    public string? LobbyId { get; set; }

    /// <summary>Whether the game reports itself to be inside a lobby. null when unknown.</summary>
    public bool? IsInLobby { get; set; }

    /// <summary>The maximum number of players the lobby allows. null when unknown.</summary>
    public int? MaxPlayerSlots { get; set; }

    /// <summary>How many players are in the lobby now. null when unknown.</summary>
    public int? PlayerCount { get; set; }

    /// <summary>Optional expedition display. This is not authoritative rundown identity.</summary>
    public string? ExpeditionName { get; set; }

    /// <summary>Optional expedition display prefix.</summary>
    public string? ExpeditionPrefix { get; set; }

    /// <summary>Optional expedition display number.</summary>
    public int? ExpeditionNumber { get; set; }

    /// <summary>Whether the selected expedition skips displaying its number.</summary>
    public bool? SkipExpeditionNumber { get; set; }

    /// <summary>
    /// The game's own idea of which rundown this lobby is running, as an identifier and not as words.
    /// </summary>
    public string? RundownKey { get; set; }

    /// <summary>
    /// The game's id for the loaded rundown block. Attribution reads this key against official and
    /// custom data.
    /// </summary>
    public uint? BlockId { get; set; }

    /// <summary>The game's own display label for the loaded rundown block.</summary>
    public string? BlockName { get; set; }

    /// <summary>
    /// The official title on the same block.
    /// </summary>
    public string? BlockTitle { get; set; }

    /// <summary>
    /// An id that is only whitespace counts as absent, so Format returns NoLobbyId for it.
    /// </summary>
    public bool HasLobbyId => !string.IsNullOrWhiteSpace(LobbyId);

    public LobbySnapshot() { }
}
