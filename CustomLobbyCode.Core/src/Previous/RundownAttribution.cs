/*
 * Holds the outcome of attributing a lobby's rundown, which is unknown, vanilla or a named
 * package, together with the %Rundown% display text and a reason. The constructor is private, so
 * the Unknown, Vanilla and Package factories are the only way to build one, and each decides which
 * fields are filled. Display is computed once from the kind and never changes.
 */
namespace CustomLobbyCode.Core.Previous;

/// <summary>
/// Источник, которому приписан rundown одного лобби.
/// </summary>
public sealed class RundownAttribution
{
    private RundownAttribution(AttributionKind kind, string blockName,
        string packageName, string packageVersion, int rundownNumber,
        string officialTitle, string reason)
    {
        Kind = kind;
        BlockName = blockName;
        PackageName = packageName;
        PackageVersion = packageVersion;
        RundownNumber = rundownNumber;
        OfficialTitle = officialTitle;
        Reason = reason;
        // Vanilla always shows the same fixed string, whatever the block or rundown number.
        if (kind == AttributionKind.Vanilla)
        {
            Display = "原版";
        }
        else if (kind == AttributionKind.Package)
        {
            // The Package factory turns null name and version into empty strings, which this
            // branch relies on. Name "Pack" with version "1.2" shows "Pack v1.2", and an empty
            // version shows just "Pack".
            Display = packageVersion.Length == 0 ? packageName : packageName + " v" + packageVersion;
        }
        else
        {
            // Unknown leaves Display empty; LobbyFormatter does not read it for this kind because
            // IsResolved is false.
            Display = string.Empty;
        }
    }

    /// <summary>Вид источника.</summary>
    public AttributionKind Kind { get; }

    /// <summary>Фактическое имя загруженного в лобби блока, если игра его отдает.</summary>
    public string BlockName { get; }

    public string PackageName { get; }

    public string PackageVersion { get; }

    /// <summary>Номер офиц rundown для распознанного ванильного блока; иначе 0.</summary>
    public int RundownNumber { get; }

    /// <summary>Официальное название rundown для ванильного блока.</summary>
    public string OfficialTitle { get; }

    /// <summary>Токен %Rundown%; пустой, если приписать некому.</summary>
    public string Display { get; }

    /// <summary>
    /// Техническое объяснение результата.
    /// </summary>
    public string Reason { get; }

    /// <summary>Распознано по пакету или официальному каталогу.</summary>
    public bool IsResolved => Kind != AttributionKind.Unknown;

    public static RundownAttribution Unknown(string reason)
    {
        return new RundownAttribution(AttributionKind.Unknown, null, null, null, 0, null,
            reason ?? string.Empty);
    }

    public static RundownAttribution Vanilla(string blockName, int rundownNumber,
        string officialTitle, string reason)
    {
        return new RundownAttribution(AttributionKind.Vanilla, blockName, null, null,
            rundownNumber, officialTitle, reason ?? string.Empty);
    }

    public static RundownAttribution Package(string packageName, string packageVersion,
        string blockName, string reason)
    {
        return new RundownAttribution(AttributionKind.Package, blockName,
            packageName ?? string.Empty, packageVersion ?? string.Empty, 0, null, reason ?? string.Empty);
    }

    public override string ToString()
    {
        // Gives, for example, "Package:Pack v1.2 (declared by ...)", or "Unknown (reason)" when
        // unresolved.
        return Kind + (IsResolved ? ":" + Display : string.Empty) + " (" + Reason + ")";
    }
}
