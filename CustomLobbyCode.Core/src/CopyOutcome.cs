/*
 * The outcome of formatting a lobby code. LobbyFormatter sets it, PressPolicy turns it into a
 * CopyAttempt and the plug-in's CopyService logs it.
 */
namespace CustomLobbyCode.Core;

/// <summary>What formatting a lobby code produced.</summary>
public enum CopyOutcome
{
    /// <summary>The text is formatted and may be copied.</summary>
    Ready,

    /// <summary>The template is blank; the game's own code stays.</summary>
    NoTemplate,

    /// <summary>The game exposes no lobby id; the game's own code stays.</summary>
    NoLobbyId,
}
