/*
 * Holds the result of attributing a lobby's rundown block, which is unknown, vanilla or one
 * package. The three factory methods are the only way to build a value: Unknown carries only a
 * reason, Vanilla carries a block name and rundown number, and Package carries a package name and
 * version. The constructor derives Display once from the kind, and the %Rundown% token reads that
 * text.
 */
namespace CustomLobbyCode.Core;

/// <summary>How confidently one lobby's rundown block is attributed.</summary>
public enum AttributionKind
{
    /// <summary>No confident attribution. The <c>%Rundown%</c> override stays off.</summary>
    Unknown,
    /// <summary>The block matches the official catalogue for the current game build.</summary>
    Vanilla,
    /// <summary>Declared by an installed mod package's manifest.</summary>
    Package,
}

/// <summary>
/// The resolved attribution of one lobby's rundown block.
///
/// Built through the factory methods, so an unresolved value never carries a package name and
/// <see cref="Display"/> is empty for it. The %Rundown% template token uses <see cref="Display"/> only
/// when the override flag is on and the attribution is resolved.
/// </summary>
public sealed class RundownAttribution
{
    /// <summary>
    /// The constructor is private, so callers must go through Unknown, Vanilla or Package, each of
    /// which replaces a null reason with an empty string.
    /// </summary>
    private RundownAttribution(
        AttributionKind kind,
        string? blockName,
        string? packageName,
        string? packageVersion,
        int rundownNumber,
        string? officialTitle,
        string reason)
    {
        Kind = kind;
        BlockName = blockName;
        PackageName = packageName;
        PackageVersion = packageVersion;
        RundownNumber = rundownNumber;
        OfficialTitle = officialTitle;
        Reason = reason;

        // Display is fixed at construction. Vanilla gets a fixed label, Unknown gets an empty
        // string, and Package gets the name followed by the version when there is one. For
        // example, ("Foo", "1.2") gives "Foo v1.2" and ("Foo", "") gives "Foo". The Package
        // factory turns a null version into an empty string, so reading Length here does not fail.
        Display = kind switch
        {
            AttributionKind.Vanilla => "原版",
            AttributionKind.Package => packageVersion.Length == 0 ? packageName! : packageName + " v" + packageVersion,
            _ => string.Empty,
        };
    }

    public AttributionKind Kind { get; }

    /// <summary>The live block name.</summary>
    public string? BlockName { get; }

    public string? PackageName { get; }
    public string? PackageVersion { get; }

    /// <summary>The vanilla rundown number, e.g. 6 for R6. 0 when not vanilla.</summary>
    public int RundownNumber { get; }

    /// <summary>The official title. null when not vanilla.</summary>
    public string? OfficialTitle { get; }

    /// <summary>The text the %Rundown% token substitutes. Empty unless resolved.</summary>
    public string Display { get; }

    /// <summary>Why the attribution landed where it did.</summary>
    public string Reason { get; }

    /// <summary>
    /// Both Vanilla and Package count as resolved, and only Unknown does not.
    /// </summary>
    public bool IsResolved => Kind != AttributionKind.Unknown;

    /// <summary>
    /// Unknown leaves every identity field null or 0, so its Display is empty.
    /// </summary>
    public static RundownAttribution Unknown(string reason)
        => new(AttributionKind.Unknown, blockName: null, packageName: null, packageVersion: null, rundownNumber: 0, officialTitle: null, reason ?? string.Empty);

    public static RundownAttribution Vanilla(string blockName, int rundownNumber, string officialTitle, string reason)
        => new(AttributionKind.Vanilla, blockName, packageName: null, packageVersion: null, rundownNumber, officialTitle, reason ?? string.Empty);

    /// <summary>
    /// Null name and version become empty strings, and the rundown number stays 0 because a package
    /// block has no official number.
    /// </summary>
    public static RundownAttribution Package(string packageName, string packageVersion, string blockName, string reason)
        => new(AttributionKind.Package, blockName, packageName ?? string.Empty, packageVersion ?? string.Empty, rundownNumber: 0, officialTitle: null, reason ?? string.Empty);

    /// <summary>
    /// Builds a log line such as "Package:Foo v1.2 (declared by Foo (path))" or "Unknown (no lobby
    /// snapshot)". The colon and Display appear only when the attribution is resolved.
    /// </summary>
    public override string ToString() => Kind + (IsResolved ? ":" + Display : string.Empty) + " (" + Reason + ")";
}
