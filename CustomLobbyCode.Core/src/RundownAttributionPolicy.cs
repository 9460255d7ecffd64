/*
 * Attributes the loaded rundown block by comparing the snapshot's block id and name against
 * declarations found while scanning game data. Attribute keeps only the claims whose id matches
 * the block. It splits them into custom claims whose name agrees with the game, custom claims
 * whose name disagrees, and package full-data claims. It checks them in that order of precedence,
 * and each surviving group must reduce to a single named package version through TrySingleOwner.
 * When no package claims the id and the game shows a block name, the official catalogue decides
 * between Vanilla and Unknown. Normalize is shared with RundownDeclaration.MatchesName, so both
 * sides compare names the same way.
 */
using System.Text;

namespace CustomLobbyCode.Core;

/// <summary>
/// Attributes the lobby's loaded rundown block to one installed package, to official data, or to nothing.
/// </summary>
public static class RundownAttributionPolicy
{
    /// <summary>
    /// Returns Unknown with a reason whenever it cannot be sure. A package name appears only when
    /// exactly one named package version owns every relevant claim.
    /// </summary>
    public static RundownAttribution Attribute(LobbySnapshot? snapshot, IReadOnlyList<RundownDeclaration>? declarations)
    {
        // A null snapshot and a missing block id both stop attribution before any declaration is
        // read.
        if (snapshot == null)
        {
            return RundownAttribution.Unknown("no lobby snapshot");
        }

        if (!snapshot.BlockId.HasValue)
        {
            return RundownAttribution.Unknown("the game exposes no rundown block id");
        }

        uint blockId = snapshot.BlockId.Value;
        // The normalized name is empty when the game gives no name or only whitespace. Several
        // checks below treat that empty name as "any name".
        string normalizedName = Normalize(snapshot.BlockName);

        // Custom claims split by whether their name agrees with the game's; full-data claims stand apart.
        var customMatches = new List<RundownDeclaration>();
        var customMismatches = new List<RundownDeclaration>();
        var fullData = new List<RundownDeclaration>();

        // A null declaration list behaves like an empty one, so attribution goes straight to the
        // vanilla check.
        if (declarations != null)
        {
            foreach (RundownDeclaration declaration in declarations)
            {
                // Declarations for other ids, and declarations that cannot establish a claim, are
                // ignored.
                if (declaration.Id != blockId || !declaration.IsClaim)
                {
                    continue;
                }

                // Because IsClaim passed, a declaration that is not ModData here is always
                // PackageFull.
                if (declaration.Source != DeclarationSource.ModData)
                {
                    fullData.Add(declaration);
                }
                else if (normalizedName.Length == 0 || declaration.MatchesName(snapshot.BlockName))
                {
                    // When the game shows no name, every custom claim counts as matching.
                    // TrySingleOwner then skips its name comparison for the same reason.
                    customMatches.Add(declaration);
                }
                else
                {
                    customMismatches.Add(declaration);
                }
            }
        }

        // Matching custom claims take precedence over full data. A single owner among them wins
        // even if some full-data package also declares the id.
        if (customMatches.Count > 0)
        {
            return TrySingleOwner(customMatches, normalizedName, out RundownDeclaration owner, out string reason)
                ? RundownAttribution.Package(owner.PackageName, owner.PackageVersion, snapshot.BlockName, "declared by " + owner.PackageName + " (" + owner.FilePath + ")")
                : RundownAttribution.Unknown(reason);
        }

        // Reached only when no custom claim matches. A disagreeing custom claim blocks attribution
        // even if full-data claims exist.
        if (customMismatches.Count > 0)
        {
            return RundownAttribution.Unknown("a mod's partial data claims rundown id " + blockId + " with a different block name, so the loaded block cannot be attributed");
        }

        // Full-data claims are still checked against the loaded name by TrySingleOwner. For
        // example, a full-data name "R7 ALT" fails while the game shows "R7".
        if (fullData.Count > 0)
        {
            return TrySingleOwner(fullData, normalizedName, out RundownDeclaration provider, out string reason)
                ? RundownAttribution.Package(provider.PackageName, provider.PackageVersion, snapshot.BlockName, "provided by " + provider.PackageName + " full data (" + provider.FilePath + ")")
                : RundownAttribution.Unknown(reason);
        }

        // The vanilla catalogue is consulted only when the game shows a block name.
        if (normalizedName.Length == 0)
        {
            return RundownAttribution.Unknown("the game exposes no block name for rundown id " + blockId);
        }

        // The evidence text from the catalogue goes into the reason on both branches.
        if (VanillaRundownCatalog.IsOfficialBlock(blockId, snapshot.BlockName, snapshot.BlockTitle, out int rundownNumber, out string evidence))
        {
            return RundownAttribution.Vanilla(snapshot.BlockName, rundownNumber, string.Empty, "no package claims rundown id " + blockId + " and " + evidence);
        }

        // evidence here is the catalogue's explanation of why the block was not confirmed
        // official.
        return RundownAttribution.Unknown("no package claims rundown id " + blockId + " but the block is not confirmed official (" + evidence + ")");
    }

    /// <summary>
    /// One owner for a set of claims: every claim must carry the loaded block name, come from a package with
    /// a usable manifest name and version, and all of them must be the same package version.
    /// </summary>
    private static bool TrySingleOwner(List<RundownDeclaration> claims, string normalizedBlockName, out RundownDeclaration owner, out string reason)
    {
        // owner stays null on failure. Callers read it only when the method returns true.
        owner = null!;
        reason = string.Empty;

        var ownerKeys = new List<string>();
        var owners = new List<RundownDeclaration>();
        var unnamable = new List<string>();
        int nameMismatches = 0;

        // A single pass collects name mismatches, unnamable files and the distinct owner keys. The
        // first claim seen for each key becomes that key's owner.
        foreach (RundownDeclaration claim in claims)
        {
            // When the game gives no name, no mismatch is counted.
            if (normalizedBlockName.Length != 0 && Normalize(claim.Name) != normalizedBlockName)
            {
                nameMismatches++;
            }

            // A claim is namable only with a manifest, a non-blank version and a non-blank package
            // name.
            bool namable = claim.HasManifest && claim.HasVersion && !string.IsNullOrWhiteSpace(claim.PackageName);
            if (!namable)
            {
                unnamable.Add(claim.FilePath);
            }

            // All unnamable claims share one key. They never count as separate conflicting owners,
            // but the unnamable check rejects them anyway.
            string key = namable ? claim.OwnerKey : "<unattributable>";
            // Two files of the same package version produce the same key and count as one owner.
            // For example, "Foo" v"1.2" from two files gives one key, and adding "Foo" v"1.3"
            // gives two keys, which is a conflict.
            if (!ownerKeys.Contains(key))
            {
                ownerKeys.Add(key);
                owners.Add(claim);
            }
        }

        // The order of the checks decides which reason is reported: name mismatch first, then an
        // unnamable package, then conflicting owners.
        if (nameMismatches > 0)
        {
            reason = "the loaded block name differs from the block name declared for rundown id " + claims[0].Id;
            return false;
        }

        if (unnamable.Count > 0)
        {
            reason = "a package without a usable manifest name/version claims this rundown block (" + unnamable[0] + "); it cannot be named and it is not official data";
            return false;
        }

        if (ownerKeys.Count > 1)
        {
            reason = "conflicting packages claim this rundown block";
            return false;
        }

        // owners holds exactly one entry here, because claims is never empty when this is called
        // and ownerKeys has exactly one key.
        owner = owners[0];
        return true;
    }

    /// <summary>Upper-case invariant, with runs of whitespace collapsed to one space and the ends trimmed.</summary>
    internal static string Normalize(string? value)
    {
        // Null, empty and whitespace-only input all become the empty string, which callers treat
        // as "no name".
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        bool pendingSpace = false;
        foreach (char character in value)
        {
            if (char.IsWhiteSpace(character))
            {
                // Leading whitespace never schedules a space because the builder is still empty.
                // Trailing whitespace leaves a pending space that is never written. For example, "
                // r6   Alt\t" becomes "R6 ALT".
                pendingSpace = builder.Length != 0;
                continue;
            }

            if (pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = false;
            }

            builder.Append(char.ToUpperInvariant(character));
        }

        return builder.ToString();
    }
}
