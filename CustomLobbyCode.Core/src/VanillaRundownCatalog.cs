/*
 * Tells whether a rundown block that no package claims is the game's own. The official blocks
 * are named "R" and their rundown number, as in "R6"; any other name is not confirmed official.
 */
namespace CustomLobbyCode.Core;

public static class VanillaRundownCatalog
{
    /// <summary>
    /// True for a block name such as "R6" or " r 6 " (compared through
    /// RundownAttributionPolicy.Normalize); evidence says why either way.
    /// </summary>
    public static bool IsOfficialBlock(uint blockId, string? blockName, string? blockTitle, out int rundownNumber, out string evidence)
    {
        string name = RundownAttributionPolicy.Normalize(blockName).Replace(" ", string.Empty);
        if (name.Length > 1 && name[0] == 'R'
            && int.TryParse(name.Substring(1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out rundownNumber)
            && rundownNumber > 0)
        {
            evidence = "block \"" + blockName + "\" is official rundown " + rundownNumber
                + (string.IsNullOrWhiteSpace(blockTitle) ? string.Empty : " (" + blockTitle + ")");
            return true;
        }

        rundownNumber = 0;
        evidence = "block " + blockId + " \"" + blockName + "\" is not named like an official rundown";
        return false;
    }
}
