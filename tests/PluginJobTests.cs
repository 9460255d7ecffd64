// One test a job of the plug-in, through Plugin.Load as the loader runs it, with the stand-in
// host of stubs/ playing the game.
using BepInEx;
using CellMenu;
using CustomLobbyCode;
using GameData;
using SNetwork;
using UnityEngine;

public sealed class PluginJobTests : IDisposable
{
    /// <summary>
    /// Each test gets its own config folder, which Dispose removes after unloading the plug-in.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("clc").FullName;
    private readonly List<string> _log = new();
    private readonly MainMenuGuiLayer _layer = new();
    private Plugin? _plugin;

    /// <summary>
    /// This is the file name that Load is expected to create or read under the config path.
    /// </summary>
    private string ConfigFile => Path.Combine(_dir, "SelroTra.CustomLobbyCode.cfg");

    /// <summary>
    /// The game state here is static and shared between tests, so the constructor resets the
    /// clipboard, the lobby and the current pages before each test.
    /// </summary>
    public PluginJobTests()
    {
        Paths.ConfigPath = _dir;
        Paths.PluginPath = Path.Combine(_dir, "plugins");
        MainMenuGuiLayer.Current = _layer;
        CM_PageLoadout.Current = _layer.PageLoadout = new CM_PageLoadout();
        GUIUtility.systemCopyBuffer = string.Empty;
        SNet.IsInLobby = false;
        SNet.Lobby = null;
    }

    public void Dispose()
    {
        // Unloading before the folder is deleted keeps hooks from one test out of the next.
        _plugin?.Unload();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// A given config is written before Load, so the plug-in reads it rather than creating the
    /// default; the log listener is attached first to capture startup messages.
    /// </summary>
    private void Load(string? config = null)
    {
        if (config != null)
        {
            File.WriteAllText(ConfigFile, config);
        }

        _plugin = new Plugin();
        _plugin.Log.LogEvent += (_, text) => _log.Add(text);
        _plugin.Load();
    }

    private static void EnterLobby(ulong id)
    {
        SNet.IsInLobby = true;
        SNet.Lobby = new SNet_Lobby { Identifier = { ID = id } };
    }

    /// <summary>
    /// Returns how many times the game's own handler ran for this press: 0 means the plug-in
    /// consumed it, 1 means it passed through. Held keys are cleared afterwards, so Shift never
    /// leaks into the next press.
    /// </summary>
    private static int Press(CM_Item item, bool shift = false)
    {
        if (shift)
        {
            Input.Held.Add(KeyCode.RightShift);
        }

        var before = item.NativePresses;
        item.OnBtnPress(new iCellMenuInputHandler());
        Input.Held.Clear();
        return item.NativePresses - before;
    }

    [Fact]
    public void LoadCreatesConfigAndHooksAndUnloadUndoesThem()
    {
        Load();
        Assert.True(File.Exists(ConfigFile));
        Assert.Contains(_log, l => l.StartsWith("Created default configuration"));
        Assert.Contains(_log, l => l.StartsWith("Hooked the native copy-lobby-id button"));

        // Clearing _plugin keeps Dispose from unloading a second time.
        _plugin!.Unload();
        _plugin = null;
        EnterLobby(42);
        // Unpatched: the game's own handler runs and the clipboard is untouched.
        Assert.Equal(1, Press(_layer.PageLoadout!.m_copyLobbyIdButton));
        Assert.Equal(string.Empty, GUIUtility.systemCopyBuffer);
        Assert.Null(Plugin.Instance);
    }

    [Fact]
    public void OldConfigGetsMenuKeysAppendedOnceAndKeepsItsLines()
    {
        const string old = "[Template]\nTemplate = code %LobbyID%\n";
        Load(old);
        var upgraded = File.ReadAllText(ConfigFile);
        // The old text stays as an exact prefix, with the menu section appended after it; the
        // second load leaves the file byte for byte unchanged.
        Assert.StartsWith(old, upgraded);
        Assert.Contains("[Menu]", upgraded);
        Assert.Contains(_log, l => l.StartsWith("Menu configuration upgraded"));

        _plugin!.Unload();
        Load();
        Assert.Equal(upgraded, File.ReadAllText(ConfigFile));
    }

    [Fact]
    public void CopyButtonCopiesTheTemplatedCodeAndNoLobbyLeavesTheGameCopy()
    {
        Load("[Template]\nTemplate = LF%OpenSlots% %Rundown% %Level% \"%ExpeditionName%\" %LobbyID%\n");
        var button = _layer.PageLoadout!.m_copyLobbyIdButton;
        Assert.Equal(1, Press(button));
        Assert.Contains(_log, l => l.Contains("not consumed (NoLobbyId)"));

        EnterLobby(109775241234567890);
        // One human and one bot over four permitted slots gives 3 open slots; expeditionIndex 1
        // shows as B2; block 3, named "R3" and claimed by no package, resolves through the vanilla
        // rule; the tags around "Deep" are removed.
        SNet.Lobby!.Players.AddRange(new[] { new SNet_Player(), new SNet_Player { IsBot = true } });
        SNet.Slots = new SNet_PlayerSlotManager();
        SNet.Slots.PlayerSlots.AddRange(Enumerable.Repeat((true, true), 4));
        RundownManager.ActiveRundownKey = "Local_3";
        RundownManager.ActiveExpeditionData = new ActiveExpeditionData { expeditionIndex = 1 };
        RundownManager.ActiveExpedition = new ExpeditionInTierData { Descriptive = { Prefix = "B", PublicName = "<b>Deep</b>" } };
        RundownDataBlock.AddBlock(3, new RundownDataBlock { name = "R3" });

        Assert.Equal(0, Press(button));
        Assert.Equal("LF3 原版 B2 \"Deep\" 109775241234567890", GUIUtility.systemCopyBuffer);
        // Edits are re-read on the next press.
        File.WriteAllText(ConfigFile, File.ReadAllText(ConfigFile).Replace("Template = LF", "Template = ID "));
        Press(button);
        Assert.StartsWith("ID 3 ", GUIUtility.systemCopyBuffer);
    }

    [Fact]
    public void ShiftCopiesTheRawLobbyId()
    {
        Load();
        EnterLobby(1234567);
        // Shift skips the template and copies the decimal id, and the press is consumed.
        Assert.Equal(0, Press(_layer.PageLoadout!.m_copyLobbyIdButton, shift: true));
        Assert.Equal("1234567", GUIUtility.systemCopyBuffer);
    }

    [Fact]
    public void SettingsPageSetupLetsItsCopyButtonBeFoundAfterTheLayerDropsThePage()
    {
        Load("[Template]\nTemplate = code %LobbyID%\n");
        EnterLobby(77);
        var settings = new CM_PageSettings();
        // The copy button is found through the settings page's Setup call, not through the layer's
        // loadout page.
        settings.Setup(_layer);
        Assert.Equal(0, Press(settings.m_copyLobbyIdButton!));
        Assert.Equal("code 77", GUIUtility.systemCopyBuffer);
    }

    [Fact]
    public void MenuTextIsAppliedReappliedOnFileChangeAndRestored()
    {
        var button = _layer.PageLoadout!.m_copyLobbyIdButton;
        // The text is set before Load, so it is observed as the native text.
        button.SetText("Copy id");
        Load();
        var config = File.ReadAllText(ConfigFile);
        // Filling in the blank label key and running one LateUpdate is enough for the first change
        // to be applied.
        File.WriteAllText(ConfigFile, config.Replace("Loadout.CopyLobbyId.Label =", "Loadout.CopyLobbyId.Label = A %Native%"));
        MonoBehaviour.RunLateUpdate();
        Assert.Equal("A Copy id", button.m_texts[0].text);

        File.WriteAllText(ConfigFile, config.Replace("Loadout.CopyLobbyId.Label =", "Loadout.CopyLobbyId.Label = B"));
        // LateUpdate is run repeatedly for up to five seconds, so the test does not depend on the
        // second edit being seen in the first frame after the write.
        var until = DateTime.UtcNow.AddSeconds(5);
        while (button.m_texts[0].text != "B" && DateTime.UtcNow < until)
        {
            Thread.Sleep(50);
            MonoBehaviour.RunLateUpdate();
        }

        Assert.Equal("B", button.m_texts[0].text);
        _plugin!.Unload();
        _plugin = null;
        // Unloading writes back the native text the channel had stored.
        Assert.Equal("Copy id", button.m_texts[0].text);
    }

    [Fact]
    public void PasteCaptionExpandsTheHostOfTheVerifiedLobby()
    {
        var rundown = _layer.PageRundownNew = new CM_PageRundown_New();
        // The entries at 10 and 11 hold the sentence and the generic word. The caption already has
        // the host filled in, and the page is marked as verified with id 5.
        Localization.Text.Entries[10] = "Join {0} from clipboard";
        Localization.Text.Entries[11] = "lobby";
        rundown.m_pasteServerIdButton.SetText("Join Alice from clipboard");
        rundown.m_hasVerifiedPastedLobby = true;
        rundown.m_verifiedPastedLobbyId = 5;
        Load();
        File.WriteAllText(ConfigFile, File.ReadAllText(ConfigFile)
            .Replace("Rundown.PasteServerId.Label =", "Rundown.PasteServerId.Label = Paste %Host%"));
        MonoBehaviour.RunLateUpdate();
        // %Host% is replaced by the name carved from the caption.
        Assert.Equal("Paste Alice", rundown.m_pasteServerIdButton.m_texts[0].text);
    }
}
