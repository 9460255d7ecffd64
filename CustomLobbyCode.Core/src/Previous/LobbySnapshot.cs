/*
 * Carries the lobby values read from the game into attribution and formatting, with null meaning
 * not available.
 */
namespace CustomLobbyCode.Core.Previous;

/// <summary>
/// Данные лобби, прочитанные из игры; отсутствующее значение остается null.
/// </summary>
public sealed class LobbySnapshot
{
    public string LobbyId { get; set; }

    public bool? IsInLobby { get; set; }

    public int? MaxPlayerSlots { get; set; }

    public int? PlayerCount { get; set; }

    public string ExpeditionName { get; set; }

    public string ExpeditionPrefix { get; set; }

    public int? ExpeditionNumber { get; set; }

    public bool? SkipExpeditionNumber { get; set; }

    public string RundownKey { get; set; }

    public uint? BlockId { get; set; }

    public string BlockName { get; set; }

    public string BlockTitle { get; set; }

    /// <summary>
    /// Whitespace-only ids count as missing, and LobbyFormatter refuses to format without one.
    /// </summary>
    public bool HasLobbyId => !string.IsNullOrWhiteSpace(LobbyId);
}
