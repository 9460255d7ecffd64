/*
 * The status of reading the lobby-code config (LobbyCodeSettingsStore.Resolve) and of appending
 * its missing [Menu] keys (LobbyCodeSettingsStore.EnsureMenuSection).
 */
namespace CustomLobbyCode.Core;

/// <summary>How the last read of the config went.</summary>
public enum TemplateStatus
{
    Ok,
    Missing,
    Unreadable,
    Malformed,
    /// <summary>Nothing was read yet; the built-in defaults stand.</summary>
    BuiltInDefault,
}

/// <summary>What EnsureMenuSection did to the config.</summary>
public enum ConfigUpgradeStatus
{
    /// <summary>Every [Menu] key and comment is there; nothing was written.</summary>
    UpToDate,
    /// <summary>Missing keys were appended with the original-text comments.</summary>
    Upgraded,
    /// <summary>Only the original-text comments were appended.</summary>
    LanguageCommented,
    /// <summary>The file is missing or has errors; nothing was written.</summary>
    Skipped,
    /// <summary>The file changed between the read and the write; nothing was written.</summary>
    ExternallyChanged,
    /// <summary>The file is in use; nothing was written.</summary>
    Locked,
    Failed,
}

public sealed class ConfigUpgradeResult
{
    public ConfigUpgradeResult(ConfigUpgradeStatus status, IReadOnlyList<string> addedKeys, string detail)
    {
        Status = status;
        AddedKeys = addedKeys;
        Detail = detail;
    }

    public ConfigUpgradeStatus Status { get; }
    public IReadOnlyList<string> AddedKeys { get; }
    public string Detail { get; }
}
