// Example host: does the plug-in loader's part (config folder, Plugin.Load/Unload) and plays the
// game through the stand-ins in stubs/, one command per line on standard input.
using BepInEx;
using CellMenu;
using CustomLobbyCode;
using CustomLobbyCode.Core;
using GameData;
using SNetwork;
using UnityEngine;

// With no config folder given, the host prints its usage and exits with code 2 before anything is
// loaded.
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: ExampleHost <config folder> [plugin folder]");
    return 2;
}

Paths.ConfigPath = Path.GetFullPath(args[0]);
// Without a second argument the plug-in folder is a sibling of the config folder: "cfg" gives
// "cfg/../plugins", made absolute.
Paths.PluginPath = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(args[0], "..", "plugins"));
// Creating the folder before Plugin.Load means it exists when the plug-in reads or writes there; a
// folder that already exists is left as it is.
Directory.CreateDirectory(Paths.ConfigPath);
var layer = new MainMenuGuiLayer();
MainMenuGuiLayer.Current = layer;
// Remembers the last settings page built, so Item can still reach its copy button after "close
// settings" clears it from the layer.
CM_PageSettings? lastSettings = null;

var plugin = new Plugin();
// Subscribing before Load lets the messages the plug-in logs while loading reach standard output
// too.
plugin.Log.LogEvent += (level, text) => Console.WriteLine($"[{level}] {text}");
plugin.Load();

string? line;
while ((line = Console.ReadLine()) != null)
{
    // Runs of spaces collapse, so "text  A   b" reads as "text A b"; blank lines and lines
    // starting with '#' are skipped.
    var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith('#'))
    {
        continue;
    }

    var rest = string.Join(' ', words.Skip(1));
    // A bad number or a missing argument (words[1] on a one-word line) throws here; the loop
    // prints the error and goes on to the next line.
    try
    {
        switch (words[0])
        {
            case "lobby":
                // lobby <id> | lobby off
                SNet.IsInLobby = words[1] != "off";
                SNet.Lobby = SNet.IsInLobby ? new SNet_Lobby { Identifier = { ID = ulong.Parse(words[1]) } } : null;
                break;
            case "players":
                // players <humans> <bots>
                var humans = int.Parse(words[1]);
                SNet.Lobby!.Players.Clear();
                SNet.Lobby.Players.AddRange(Enumerable.Range(0, humans + int.Parse(words[2]))
                    .Select(i => new SNet_Player { IsBot = i >= humans }));
                break;
            case "slots":
                // slots HB H- -B ...: per slot, whether a human (H) and a bot (B) may take it
                SNet.Slots = new SNet_PlayerSlotManager();
                SNet.Slots.PlayerSlots.AddRange(words.Skip(1).Select(w => (w.Contains('H'), w.Contains('B'))));
                break;
            case "rundown":
                RundownManager.ActiveRundownKey = rest;
                break;
            case "expedition":
                // expedition <index> <prefix> <name...>
                RundownManager.ActiveExpeditionData = new ActiveExpeditionData { expeditionIndex = int.Parse(words[1]) };
                RundownManager.ActiveExpedition = new ExpeditionInTierData
                {
                    Descriptive = { Prefix = words[2], PublicName = string.Join(' ', words.Skip(3)) },
                };
                break;
            case "block":
                // block <id> <name> <title...>
                RundownDataBlock.AddBlock(uint.Parse(words[1]), new RundownDataBlock
                {
                    name = words[2],
                    StorytellingData = { Title = string.Join(' ', words.Skip(3)) },
                });
                break;
            case "setup":
                // setup <rundown ids to load...>
                GameSetupDataBlock.AddBlock(1, new GameSetupDataBlock { RundownIdsToLoad = words.Skip(1).Select(uint.Parse).ToList() });
                break;
            case "page":
                OpenPage(words[1]);
                break;
            case "close":
                ClosePage(words[1]);
                break;
            case "text":
                // text <slot> <native caption>
                Item(words[1]).SetText(string.Join(' ', words.Skip(2)));
                break;
            case "hint":
                // hint <slot> <native hint>
                SetHint(Item(words[1]), string.Join(' ', words.Skip(2)));
                break;
            case "loc":
                Localization.Text.Entries[uint.Parse(words[1])] = string.Join(' ', words.Skip(2));
                break;
            case "paste":
                // paste <verified lobby id> | paste off
                var rundownPage = layer.PageRundownNew!;
                rundownPage.m_hasVerifiedPastedLobby = words[1] != "off";
                rundownPage.m_verifiedPastedLobbyId = rundownPage.m_hasVerifiedPastedLobby ? ulong.Parse(words[1]) : 0;
                break;
            case "press":
                Press(Item(words[1]), words.Length > 2 && words[2] == "shift");
                break;
            case "tick":
                // Without a count, one frame runs; "tick 3" runs LateUpdate three times on every
                // live component.
                for (var i = words.Length > 1 ? int.Parse(words[1]) : 1; i > 0; i--)
                {
                    MonoBehaviour.RunLateUpdate();
                }

                break;
            case "wait":
                // Real time passes here, so after an edit of the config file, "wait 300" then
                // "tick" lets the watcher's 0.2 s debounce run out before the frame that takes the
                // signal.
                Thread.Sleep(int.Parse(words[1]));
                break;
            case "show":
                Show(words[1], Item(words[1]));
                break;
            case "clip":
                Console.WriteLine($"clipboard: {GUIUtility.systemCopyBuffer}");
                break;
            case "unload":
                // The loop keeps reading, so later commands run against the unloaded plug-in.
                plugin.Unload();
                break;
            default:
                Console.WriteLine($"unknown command: {words[0]}");
                break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"error: {ex.GetType().Name} {ex.Message}");
    }
}

// End of input ends the run with code 0.
return 0;

void OpenPage(string name)
{
    switch (name)
    {
        case "rundown":
            // ??= keeps an already built page, so texts set on it survive reopening; only a page
            // cleared by "close" is built anew.
            layer.PageRundownNew ??= new CM_PageRundown_New();
            layer.m_currentPageEnum = eCM_MenuPage.CMP_RUNDOWN_NEW;
            break;
        case "loadout":
            // The loadout page is also published as CM_PageLoadout.Current, and "close loadout"
            // clears both.
            CM_PageLoadout.Current = layer.PageLoadout ??= new CM_PageLoadout();
            layer.m_currentPageEnum = eCM_MenuPage.CMP_LOADOUT;
            break;
        case "fail":
            layer.PageExpeditionFail ??= new CM_PageExpeditionFail();
            layer.m_currentPageEnum = eCM_MenuPage.CMP_EXPEDITION_FAIL;
            break;
        case "success":
            layer.PageExpeditionSuccess ??= new CM_PageExpeditionSuccess();
            layer.m_currentPageEnum = eCM_MenuPage.CMP_EXPEDITION_SUCCESS;
            break;
        case "settings":
            // The game sets the page up as it opens; the plug-in's Setup hook sees it there.
            if (layer.PageSettings == null)
            {
                // Setup runs only when the page is built, so reopening without a close neither
                // rebuilds the copy button nor calls the hook again.
                layer.PageSettings = lastSettings = new CM_PageSettings();
                layer.PageSettings.Setup(layer);
            }

            layer.m_currentPageEnum = eCM_MenuPage.CMP_SETTINGS;
            break;
        default:
            throw new ArgumentException("pages: rundown, loadout, fail, success, settings");
    }
}

// Only loadout, settings and rundown can be closed; the fail and success pages stay reported once
// opened.
void ClosePage(string name)
{
    // The layer stops reporting the page; the page object itself lives on.
    switch (name)
    {
        case "loadout": CM_PageLoadout.Current = null; layer.PageLoadout = null; break;
        case "settings": layer.PageSettings = null; break;
        case "rundown": layer.PageRundownNew = null; break;
        default: throw new ArgumentException("closable pages: loadout, settings, rundown");
    }
}

// Finds a button by its MenuTextCatalog slot key, or the settings page's remembered copy button
// as "Settings.CopyLobbyId" after the layer stopped reporting that page.
CM_Item Item(string slotKey)
{
    var slot = MenuTextCatalog.Find(slotKey) ?? throw new ArgumentException($"no slot {slotKey}");
    var page = MenuTextLocator.PageFor(layer, slot.Page) ?? (slot.Page == "CM_PageSettings" ? lastSettings : null);
    // A member that is missing or not a CM_Item gives the same "not open" error as a closed page.
    return Reflect.Member(page, slot.Member) as CM_Item ?? throw new ArgumentException($"page {slot.Page} is not open");
}

void SetHint(CM_Item item, string text)
{
    // A timed button's hint is its hold text; any other button's hint is its tooltip, and a button
    // without a tooltip throws here.
    if (item is CM_TimedButton timed)
    {
        timed.m_holdPressInfoText.text = text;
    }
    else
    {
        item.TooltipInfo!.TooltipText = text;
    }
}

void Press(CM_Item item, bool shift)
{
    // Shift is held only for this press: Held is cleared afterwards, which releases every key the
    // host held.
    if (shift)
    {
        Input.Held.Add(KeyCode.LeftShift);
    }

    // NativePresses rises only when the stub's OnBtnPress body runs, so an unchanged count means
    // the press never reached it.
    var native = item.NativePresses;
    item.OnBtnPress(new iCellMenuInputHandler());
    Input.Held.Clear();
    Console.WriteLine(item.NativePresses > native ? "game's own handler ran" : "game's own handler skipped");
    Console.WriteLine($"clipboard: {GUIUtility.systemCopyBuffer}");
}

void Show(string slotKey, CM_Item item)
{
    // Reads the hint from the same place SetHint writes it; a button with no tooltip shows an
    // empty hint.
    var hint = item is CM_TimedButton timed ? timed.m_holdPressInfoText.text : item.TooltipInfo?.TooltipText;
    Console.WriteLine($"{slotKey}: label=\"{item.m_texts[0].text}\" hint=\"{hint}\"");
}
