/*
 * Decides which source a lobby's loaded rundown block belongs to, using the snapshot's block id
 * and name and the declarations read from installed packages. Attribute sorts the claims for the
 * lobby's id into matching mod claims, mod claims under another name, and full-package claims,
 * then tries them in that order. Each group goes to TrySingleOwner, which demands exactly one
 * nameable owner. VanillaRundownCatalog is consulted only when no package claims the id, and any
 * ambiguity returns Unknown with a reason rather than a guess.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CustomLobbyCode.Core.Previous;

/// <summary>
/// Приписывает фактически загруженный в снимок блок источнику rundown.
/// Совпадение ID+имя само по себе не доказательство официального контента: ID можно занять пакетом.
/// Нормализация: trim, схлопывание whitespace и верхний регистр.
/// Данные мода проверяются раньше полных данных пакета.
/// </summary>
public static class RundownAttributionPolicy
{
    public static RundownAttribution Attribute(LobbySnapshot snapshot, IReadOnlyList<RundownDeclaration> declarations)
    {
        if (snapshot == null)
        {
            return RundownAttribution.Unknown("no lobby snapshot");
        }

        // Without an id nothing can be matched, so even a known block name is not used.
        if (snapshot.BlockId is null)
        {
            return RundownAttribution.Unknown("the game exposes no rundown block id");
        }

        uint id = snapshot.BlockId.Value;
        string blockName = Normalize(snapshot.BlockName);
        var modClaims = new List<RundownDeclaration>();
        var mismatchedModClaims = new List<RundownDeclaration>();
        var packageClaims = new List<RundownDeclaration>();

        if (declarations != null)
        {
            for (int i = 0; i < declarations.Count; i++)
            {
                RundownDeclaration declaration = declarations[i];
                // Declarations for other ids, and declarations that are not claims, are ignored.
                if (declaration.Id != id || !declaration.IsClaim)
                {
                    continue;
                }

                if (declaration.Source == DeclarationSource.ModData)
                {
                    // When the game gives no block name, every mod claim for the id is accepted,
                    // and TrySingleOwner then skips its name check as well.
                    if (blockName.Length == 0 || declaration.MatchesName(snapshot.BlockName))
                    {
                        modClaims.Add(declaration);
                    }
                    else
                    {
                        mismatchedModClaims.Add(declaration);
                    }
                }
                else
                {
                    // Full-package claims are kept whatever their name; a name mismatch among them
                    // is caught in TrySingleOwner.
                    packageClaims.Add(declaration);
                }
            }
        }

        // Mod data takes priority: any matching mod claim decides the result, even when package
        // claims exist.
        if (modClaims.Count > 0)
        {
            if (TrySingleOwner(modClaims, blockName, out RundownDeclaration owner, out string reason))
            {
                return RundownAttribution.Package(owner.PackageName, owner.PackageVersion, snapshot.BlockName,
                    "declared by " + owner.PackageName + " (" + owner.FilePath + ")");
            }

            return RundownAttribution.Unknown(reason);
        }

        // A mod claiming this id under another name blocks both package and vanilla attribution.
        if (mismatchedModClaims.Count > 0)
        {
            return RundownAttribution.Unknown("a mod's partial data claims rundown id " + id
                + " with a different block name, so the loaded block cannot be attributed");
        }

        if (packageClaims.Count > 0)
        {
            if (TrySingleOwner(packageClaims, blockName, out RundownDeclaration owner, out string reason))
            {
                return RundownAttribution.Package(owner.PackageName, owner.PackageVersion, snapshot.BlockName,
                    "provided by " + owner.PackageName + " full data (" + owner.FilePath + ")");
            }

            return RundownAttribution.Unknown(reason);
        }

        // The official check needs a name, so a missing name stops here.
        if (blockName.Length == 0)
        {
            return RundownAttribution.Unknown("the game exposes no block name for rundown id " + id);
        }

        // Reached only when no package claims the id, because a matching official id alone proves
        // nothing. The evidence text is reported both on success and on failure.
        if (VanillaRundownCatalog.IsOfficialBlock(id, snapshot.BlockName, snapshot.BlockTitle,
            out int rundownNumber, out string evidence))
        {
            return RundownAttribution.Vanilla(snapshot.BlockName, rundownNumber, string.Empty,
                "no package claims rundown id " + id + " and " + evidence);
        }

        return RundownAttribution.Unknown("no package claims rundown id " + id
            + " but the block is not confirmed official (" + evidence + ")");
    }

    private static bool TrySingleOwner(List<RundownDeclaration> claims, string normalizedBlockName,
        out RundownDeclaration owner, out string reason)
    {
        owner = null;
        reason = string.Empty;
        // ownerKeys and owners stay parallel, and owners keeps the first claim seen for each
        // distinct key.
        var ownerKeys = new List<string>();
        var owners = new List<RundownDeclaration>();
        var unattributableFiles = new List<string>();
        int nameMismatches = 0;

        for (int i = 0; i < claims.Count; i++)
        {
            RundownDeclaration claim = claims[i];
            // An empty normalized name turns this check off.
            if (normalizedBlockName.Length != 0 && Normalize(claim.Name) != normalizedBlockName)
            {
                nameMismatches++;
            }

            bool attributable = claim.HasManifest && claim.HasVersion && !string.IsNullOrWhiteSpace(claim.PackageName);
            // All unnameable claims share one key, so they count as a single owner here, but they
            // are rejected below anyway.
            string key = attributable ? claim.OwnerKey : "<unattributable>";
            if (!attributable)
            {
                unattributableFiles.Add(claim.FilePath);
            }

            if (!ownerKeys.Contains(key))
            {
                ownerKeys.Add(key);
                owners.Add(claim);
            }
        }

        // The checks run in a fixed order: a name mismatch is reported before an unnameable
        // package, and that before a conflict. Pack 1.0 in two files gives one key and succeeds
        // with the first file, while Pack 1.0 and Pack 2.0 give two keys and fail as conflicting.
        if (nameMismatches > 0)
        {
            reason = "the loaded block name differs from the block name declared for rundown id " + claims[0].Id;
            return false;
        }

        if (unattributableFiles.Count > 0)
        {
            reason = "a package without a usable manifest name/version claims this rundown block ("
                + unattributableFiles[0] + "); it cannot be named and it is not official data";
            return false;
        }

        if (ownerKeys.Count > 1)
        {
            reason = "conflicting packages claim this rundown block";
            return false;
        }

        // Attribute calls this only with a non-empty list, so owners holds at least one claim.
        owner = owners[0];
        return true;
    }

    /// <summary>
    /// Trims, collapses each whitespace run to one space and upper-cases invariantly, so "  foo \t
    /// bar " becomes "FOO BAR".
    /// </summary>
    internal static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        bool pendingSpace = false;
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (char.IsWhiteSpace(c))
            {
                // A space is owed only after some text has been written, so leading whitespace is
                // dropped, and trailing whitespace sets the flag but is never appended.
                pendingSpace = builder.Length != 0;
                continue;
            }

            if (pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = false;
            }

            builder.Append(char.ToUpperInvariant(c));
        }

        return builder.ToString();
    }
}
