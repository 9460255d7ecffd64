/*
 * Supplies the game data that the paste button caption is built from: the live rundown page's
 * verified pasted lobby id and two localized texts. Reads go through PasteHostCache, which uses
 * this object as its source, and every source method returns false or null rather than throwing.
 */
using CellMenu;
using CustomLobbyCode.Core;

namespace CustomLobbyCode;

/// <summary>
/// Reads the verified pasted lobby and the localized sentences from the game for the paste
/// button caption; results are cached per button.
/// </summary>
internal sealed class PasteHostReader : IPasteHostSource
{
    private const uint JoinSentenceTextId = 10;
    private const uint GenericLobbyTextId = 11;

    private readonly PasteHostCache _cache;

    public PasteHostReader()
    {
        _cache = new PasteHostCache(this, null);
    }

    public PasteHost Read(long buttonPointer, string nativeCaption)
    {
        return _cache.Read(buttonPointer, nativeCaption);
    }

    /// <summary>
    /// Returns true whenever the rundown page's paste button matches buttonPointer, even without a
    /// verified lobby; verified then stays false.
    /// </summary>
    bool IPasteHostSource.TryReadPage(long buttonPointer, out bool verified, out ulong lobbyId)
    {
        verified = false;
        lobbyId = 0;
        if (buttonPointer == 0)
        {
            return false;
        }

        try
        {
            var layer = MainMenuGuiLayer.Current;
            var rundown = layer is null ? null : layer.PageRundownNew;
            if (rundown == null)
            {
                return false;
            }

            CM_Item button = rundown.m_pasteServerIdButton;
            if (button == null || button.WasCollected)
            {
                return false;
            }

            // A pointer mismatch means the caller holds another or an older button, so this page's
            // lobby data is not reported for it.
            if (button.Pointer.ToInt64() != buttonPointer)
            {
                return false;
            }

            lobbyId = rundown.m_verifiedPastedLobbyId;
            // Needs both the flag and a nonzero id, so a set flag with id 0 still reports
            // unverified.
            verified = rundown.m_hasVerifiedPastedLobby && lobbyId != 0;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    string? IPasteHostSource.ReadSentence()
    {
        try
        {
            return Localization.Text.Get(JoinSentenceTextId);
        }
        catch (Exception)
        {
            return null;
        }
    }

    string? IPasteHostSource.ReadGenericWord()
    {
        try
        {
            return Localization.Text.Get(GenericLobbyTextId);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
