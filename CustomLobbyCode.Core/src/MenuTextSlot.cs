/*
 * The entries of MenuTextCatalog: one changeable button face per slot, the named states whose
 * game text a "原文 => 文字" line can match, and the state rules MenuTextSettings.Parse keeps.
 */
namespace CustomLobbyCode.Core;

/// <summary>The face of a button a text goes to: the caption (.Label) or the hint (.Hint).</summary>
public enum MenuTextChannel
{
    Label,
    Hint,
}

/// <summary>One named state of a button, with the text the game shows in it.</summary>
public sealed class MenuTextState
{
    public MenuTextState(string name, string title, string native)
    {
        Name = name;
        Title = title;
        Native = native;
    }

    /// <summary>The state name used in keys such as "Loadout.Ready.Label.Abort".</summary>
    public string Name { get; }

    /// <summary>A short description of the state for the config comments.</summary>
    public string Title { get; }

    /// <summary>The game's own caption in this state.</summary>
    public string Native { get; }
}

/// <summary>One menu button whose caption and hint can be changed.</summary>
public sealed class MenuTextSlot
{
    public MenuTextSlot(string key, string page, string member, string control, MenuTextChannel channel,
        string description, string? native = null, string? hold = null, MenuTextState[]? states = null,
        bool supportsHostToken = false)
    {
        Key = key;
        Page = page;
        Member = member;
        Control = control;
        Channel = channel;
        Description = description;
        Native = native;
        Hold = hold;
        States = states ?? Array.Empty<MenuTextState>();
        SupportsHostToken = supportsHostToken;
    }

    public string Key { get; }

    /// <summary>The page type that holds the button.</summary>
    public string Page { get; }

    /// <summary>The serialized member of the page that holds the button.</summary>
    public string Member { get; }

    /// <summary>The control type, CM_Item or CM_TimedButton.</summary>
    public string Control { get; }

    /// <summary>The face that carries the button's secondary text.</summary>
    public MenuTextChannel Channel { get; }

    public string Description { get; }

    /// <summary>The game's own caption, as a note for the config comments.</summary>
    public string? Native { get; }

    /// <summary>The game's own hold hint of a timed button, as a note for the config comments.</summary>
    public string? Hold { get; }

    public IReadOnlyList<MenuTextState> States { get; }

    /// <summary>True when the caption may use %Host%.</summary>
    public bool SupportsHostToken { get; }

    public bool IsTimed => string.Equals(Control, "CM_TimedButton", StringComparison.Ordinal);

    /// <summary>"Loadout.Ready" with Label gives "Loadout.Ready.Label".</summary>
    public string KeyFor(MenuTextChannel channel)
        => Key + (channel == MenuTextChannel.Label ? MenuTextCatalog.LabelSuffix : MenuTextCatalog.HintSuffix);

    /// <summary>"Loadout.Ready", Abort and Label give "Loadout.Ready.Label.Abort".</summary>
    public string StateKey(MenuTextState state, MenuTextChannel channel) => KeyFor(channel) + "." + state.Name;

    public MenuTextState? FindState(string? name)
    {
        for (var i = 0; i < States.Count; i++)
        {
            if (string.Equals(States[i].Name, name?.Trim(), StringComparison.OrdinalIgnoreCase)) return States[i];
        }
        return null;
    }
}

/// <summary>A "原文 => 文字" line: while the face shows Left, it shows Text instead.</summary>
public sealed class MenuTextStateRule
{
    public MenuTextStateRule(string slotKey, MenuTextChannel channel, string stateName, string left, string text)
    {
        SlotKey = slotKey;
        Channel = channel;
        StateName = stateName;
        Left = left;
        Text = text;
    }

    public string SlotKey { get; }
    public MenuTextChannel Channel { get; }
    public string StateName { get; }
    public string Left { get; }
    public string Text { get; }

    /// <summary>Matches the text the game shows, trimmed and compared ordinally.</summary>
    public bool Matches(string? nativeText)
        => Left.Length > 0 && nativeText != null && string.Equals(Left, nativeText.Trim(), StringComparison.Ordinal);
}
