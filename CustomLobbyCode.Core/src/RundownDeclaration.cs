/*
 * Describes one rundown id found in a package's data, along with the package identity needed to
 * decide who owns it. RundownAttributionPolicy keeps only declarations that are claims for the
 * lobby's id, compares their names through MatchesName, and groups them by OwnerKey to detect
 * conflicting packages.
 */
using System;

namespace CustomLobbyCode.Core;

/// <summary>
/// Объявление rundown, найденное в данных пакета.
/// </summary>
public sealed class RundownDeclaration
{
    /// <summary>Числовой id rundown.</summary>
    public uint Id { get; set; }

    /// <summary>Имя блока, объявленное для этого id.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Имя datablock, если задано.</summary>
    public string? Datablock { get; set; }

    /// <summary>Версия пакета из манифеста.</summary>
    public string PackageVersion { get; set; } = string.Empty;

    /// <summary>Имя пакета из манифеста.</summary>
    public string PackageName { get; set; } = string.Empty;

    /// <summary>Файл, из которого прочитано объявление.</summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>Папка пакета.</summary>
    public string PackageDirectory { get; set; } = string.Empty;

    /// <summary>Есть ли у пакета манифест.</summary>
    public bool HasManifest { get; set; }

    /// <summary>Вид данных, в которых найдено объявление.</summary>
    public DeclarationSource Source { get; set; }

    /// <summary>Есть ли версия пакета.</summary>
    public bool HasVersion => !string.IsNullOrWhiteSpace(PackageVersion);

    /// <summary>
    /// Претендует ли объявление на id: данные мода или полные данные пакета.
    /// </summary>
    public bool IsClaim => Source is DeclarationSource.ModData or DeclarationSource.PackageFull;

    /// <summary>
    /// Совпадает ли имя блока с именем из игры после нормализации.
    /// </summary>
    public bool MatchesName(string gameBlockName)
    {
        // A blank game name never matches. Otherwise both names go through the policy's Normalize,
        // so "foo  bar" equals " FOO BAR".
        return !string.IsNullOrWhiteSpace(gameBlockName)
            && string.Equals(
                RundownAttributionPolicy.Normalize(Name),
                RundownAttributionPolicy.Normalize(gameBlockName),
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Ключ владельца: имя и версия пакета, а без манифеста — папка и файл.
    /// </summary>
    public string OwnerKey
    {
        get
        {
            // Without a manifest or a package name, each file is its own owner, keyed by its
            // folder and file path.
            if (!HasManifest || string.IsNullOrWhiteSpace(PackageName))
            {
                // The NUL character separates the fields so that neighbouring parts cannot run
                // together into another key.
                return "<no-manifest>\0" + (PackageDirectory ?? string.Empty)
                    + "\0" + FilePath;
            }
            // With a manifest, files that share a name and version share one owner, while a
            // different version counts as a different owner.
            return PackageName.Trim() + "\0" + (PackageVersion ?? string.Empty).Trim();
        }
    }

    public override string ToString()
    {
        return $"{Id} \"{Name}\" [{Source}] {PackageName} v{PackageVersion} <- {FilePath}";
    }
}

/// <summary>
/// Where a declaration was read.
/// </summary>
public enum DeclarationSource
{
    /// <summary>A mod's own partial data file, not named GameData_.</summary>
    ModData,
    /// <summary>A full GameData_ dump inside a package.</summary>
    PackageFull,
    /// <summary>A GameData_ dump outside a package or in a backup/export folder; no claim.</summary>
    ExportCopy,
}
