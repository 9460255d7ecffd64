/*
 * What PasteHostCache reads from the game for the paste button's %Host%, and how PasteHostDecision
 * explains its answer. The plug-in's PasteHostReader is the source.
 */
namespace CustomLobbyCode.Core;

/// <summary>The game data behind the paste button caption.</summary>
public interface IPasteHostSource
{
    /// <summary>False when the button's page is not present; otherwise its verified pasted lobby.</summary>
    bool TryReadPage(long buttonPointer, out bool verified, out ulong lobbyId);

    /// <summary>The localized caption sentence with its "{0}" slot.</summary>
    string? ReadSentence();

    /// <summary>The localized generic word the game puts in the slot when it names no host.</summary>
    string? ReadGenericWord();
}

/// <summary>Why PasteHostDecision answered as it did.</summary>
public enum PasteHostOutcome
{
    /// <summary>No host name: unverified, no caption, no sentence or nothing carved.</summary>
    NoName,

    /// <summary>The caption is not the sentence with its slot filled.</summary>
    SentenceMismatch,

    /// <summary>The caption is the one last carved, now on another lobby.</summary>
    StaleCaption,

    /// <summary>The host name was carved from the caption.</summary>
    Carved,
}
