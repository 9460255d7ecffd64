// The rules the jobs rest on, grouped by part.
using CustomLobbyCode.Core;

public sealed class FormatterRuleTests
{
    private static LobbySnapshot Lobby() => new()
    {
        IsInLobby = true,
        LobbyId = "42",
        MaxPlayerSlots = 4,
        PlayerCount = 6,
        ExpeditionPrefix = "C",
        ExpeditionNumber = 2,
        ExpeditionName = "<color=#ff0000>Red</color><br>Room",
        BlockName = "R5",
    };

    [Fact]
    public void MissingTemplateOrLobbyIdLeavesNothingToCopy()
    {
        Assert.Equal(CopyOutcome.NoTemplate, LobbyFormatter.Format("  ", Lobby(), null, true).Outcome);
        Assert.Equal(CopyOutcome.NoLobbyId, LobbyFormatter.Format("%LobbyID%", new LobbySnapshot(), null, true).Outcome);
    }

    [Fact]
    public void TokensAreFilledAndUnknownOnesReported()
    {
        // The trailing %Nope% has no value, so the assertion pins only the text before it; an
        // unknown token does not stop the result from being Ready.
        var result = LobbyFormatter.Format("%OpenSlots% %Level% %ExpeditionName% %Rundown% %Nope%", Lobby(), null, true);
        Assert.Equal(CopyOutcome.Ready, result.Outcome);
        // Open slots clamp at zero; rich-text tags go, a line break becomes a space; without an
        // attribution %Rundown% is the block name.
        Assert.StartsWith("0 C2 Red Room R5 ", result.Text);
        // The unresolved token is reported with its percent signs, exactly as written in the
        // template.
        Assert.Equal(new[] { "%Nope%" }, result.UnresolvedTokens);
    }

    [Fact]
    public void SkippedExpeditionNumberDropsItFromTheLevel()
    {
        var snapshot = Lobby();
        snapshot.SkipExpeditionNumber = true;
        // With SkipExpeditionNumber set, %Level% becomes the bare prefix "C" while
        // %ExpeditionWithNumber% still gives "C2", so the flag changes only the level token.
        Assert.Equal("C C2", LobbyFormatter.Format("%Level% %ExpeditionWithNumber%", snapshot, null, true).Text);
    }

    [Fact]
    public void ResolvedAttributionNamesTheRundownOnlyWhenAsked()
    {
        // The last argument of Format decides whether a resolved attribution is used: with true,
        // %Rundown% is something other than the block name; with false, it falls back to "R5".
        var vanilla = RundownAttribution.Vanilla("R5", 5, string.Empty, "test");
        Assert.NotEqual("R5", LobbyFormatter.Format("%Rundown%", Lobby(), vanilla, true).Text);
        Assert.Equal("R5", LobbyFormatter.Format("%Rundown%", Lobby(), vanilla, false).Text);
    }

    [Fact]
    public void SlotMathCountsPermittedSlotsAndHumans()
    {
        // Slot 0 is set in the first array and slot 1 in the second, so two slots count as
        // permitted.
        Assert.Equal(2, LobbySlotMath.CountPermittedSlots(new[] { true, false, false }, new[] { false, true, false }));
        // No slot permitted at all: every slot counts.
        Assert.Equal(3, LobbySlotMath.CountPermittedSlots(new[] { false, false }, new[] { false, false, false }));
        // The result is 1 for one false entry and two true entries, so a true entry is not counted
        // as a human.
        Assert.Equal(1, LobbySlotMath.CountHumanPlayers(new[] { true, false, true }));
        // An unknown player count (null) gives null rather than a guess; 4 slots with 6 players
        // gives 0, not -2.
        Assert.Null(LobbySlotMath.OpenSlots(4, null));
        Assert.Equal(0, LobbySlotMath.OpenSlots(4, 6));
    }
}

/// <summary>
/// xUnit makes a new instance for each test, so each test scans its own temp tree, and Dispose
/// deletes that tree recursively.
/// </summary>
public sealed class AttributionRuleTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("clc-index").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Parent folders are created first, so a nested relative path such as "Pkg/Custom/x.json" can
    /// be written in one call.
    /// </summary>
    private void Write(string relative, string text)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Attribution works from the lobby id plus the block's id and name; nothing else is set.
    /// </summary>
    private static LobbySnapshot Block(uint id, string name) => new() { LobbyId = "1", BlockId = id, BlockName = name };

    [Fact]
    public void ScannedPackageClaimNamesItsPackage()
    {
        // The manifest beside the data files supplies the package name that a claim is reported
        // under.
        Write("Pkg/manifest.json", "{\"name\":\"Survival\",\"version_number\":\"1.9.6\"}");
        // The custom file holds block 30 with no datablock field and block 31 tagged as a Level
        // datablock; the backup file holds block 40.
        Write("Pkg/Custom/MyRundown.json", "{\"Blocks\":[{\"persistentID\":30,\"name\":\"Survival R\"},{\"datablock\":\"Level\",\"persistentID\":31,\"name\":\"L\"}]}");
        Write("Pkg/backups/GameData_RundownDataBlock_bin.json", "{\"Blocks\":[{\"persistentID\":40,\"name\":\"Copy\"}]}");
        var index = RundownIndex.Scan(new[] { _root });

        // The scan keeps 30 and 40 but not 31, so an entry typed as a Level is no rundown
        // declaration, while the backup file is still indexed and is rejected later, at
        // attribution.
        Assert.Equal(new uint[] { 30, 40 }, index.Declarations.Select(d => d.Id).OrderBy(i => i));
        // The name match tolerates different case and a doubled space: "survival  r" is accepted
        // against "Survival R".
        var owned = RundownAttributionPolicy.Attribute(Block(30, "survival  r"), index.Declarations);
        Assert.Equal(AttributionKind.Package, owned.Kind);
        Assert.Contains("Survival", owned.Display);
        // A backup copy is no claim, and a custom claim under another name blocks attribution.
        Assert.False(RundownAttributionPolicy.Attribute(Block(40, "Copy"), index.Declarations).IsResolved);
        Assert.False(RundownAttributionPolicy.Attribute(Block(30, "Other"), index.Declarations).IsResolved);
    }

    [Fact]
    public void UnclaimedBlockIsVanillaOnlyWhenNamedLikeAnOfficialRundown()
    {
        // With no index at all (null), the block name alone decides: "R7" resolves as Vanilla,
        // "Seven" does not, and a snapshot with no block stays unresolved.
        Assert.Equal(AttributionKind.Vanilla, RundownAttributionPolicy.Attribute(Block(7, "R7"), null).Kind);
        Assert.False(RundownAttributionPolicy.Attribute(Block(7, "Seven"), null).IsResolved);
        Assert.False(RundownAttributionPolicy.Attribute(new LobbySnapshot { LobbyId = "1" }, null).IsResolved);
    }

    [Fact]
    public void TwoPackagesClaimingOneBlockLeaveItUnknown()
    {
        // Both packages declare the same id 9 with the same name, so the claim is ambiguous and
        // neither package wins.
        Write("A/manifest.json", "{\"name\":\"A\",\"version_number\":\"1.0.0\"}");
        Write("A/Rundown.json", "{\"persistentID\":9,\"name\":\"X\"}");
        Write("B/manifest.json", "{\"name\":\"B\",\"version_number\":\"1.0.0\"}");
        Write("B/Rundown.json", "{\"persistentID\":9,\"name\":\"X\"}");
        Assert.False(RundownAttributionPolicy.Attribute(Block(9, "X"), RundownIndex.Scan(new[] { _root }).Declarations).IsResolved);
    }
}

public sealed class ConfigRuleTests
{
    [Fact]
    public void CfgParsesSectionsContinuationsAndReportsBadLines()
    {
        // "a=b" shows that only the first '=' splits key from value; the indented lines continue
        // the value, and the blank line inside the value survives as an empty element.
        var doc = CfgDocument.Parse("[Template]\nTemplate = a=b\n  second\n\n  third\nbroken\n  orphan\n[Menu\n");
        Assert.True(doc.TryGet("Template", out var entry));
        Assert.Equal("Template", entry.Section);
        Assert.Equal(new[] { "a=b", "second", "", "third" }, entry.Value.Split('\n'));
        // Once the value lines are accounted for, the three errors match the line without '='
        // ("broken"), the indented line that follows it, and the unclosed "[Menu".
        Assert.Equal(3, doc.Errors.Count);
    }

    [Fact]
    public void MenuSettingsReadLabelsHintsStateRulesAndTheSwitch()
    {
        // Parse collects its warnings here instead of throwing.
        var notes = new List<string>();
        // "yes" enables menu text; the hint key is left blank; "Label.Abort" is a state rule that
        // maps a native text to a replacement with "=>"; the last key names no known item.
        var settings = MenuTextSettings.Parse(CfgDocument.Parse(
            "[Menu]\nEnableMenuText = yes\nLoadout.Ready.Label = Go %Native%\nLoadout.Ready.Hint =\n" +
            "Loadout.Ready.Label.Abort = 中断匹配 => Stop\nNo.Such.Label = x\n"), notes);

        Assert.True(settings.Enabled);
        // At least one note is produced from this input, which includes the unknown key.
        Assert.NotEmpty(notes);
        // The state rule applies when the native text equals its left side, so "Stop" replaces the
        // plain label.
        Assert.Equal("Stop", settings.OverrideFor("Loadout.Ready", MenuTextChannel.Label, "中断匹配"));
        // Keys match without regard to case; for any other native text, the plain label comes back
        // with %Native% still unexpanded.
        Assert.Equal("Go %Native%", settings.OverrideFor("loadout.ready", MenuTextChannel.Label, "Ready"));
        // A blank value registers no rule, so the hint is left to the game; an unknown key
        // registers nothing either.
        Assert.False(settings.HasRules("Loadout.Ready", MenuTextChannel.Hint));
        Assert.False(settings.HasRules("No.Such", MenuTextChannel.Label));
        // The switch is read without regard to case, and here without any [Menu] header.
        Assert.False(MenuTextSettings.Parse(CfgDocument.Parse("EnableMenuText = FALSE\n"), notes).Enabled);
    }

    [Fact]
    public void MenuSectionIsAppendedOnlyWhenKeysAreMissing()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("clc-store").FullName, "a.cfg");
        var store = new LobbyCodeSettingsStore(path);
        // EnsureCreated reports true when it writes a new default file, and that default already
        // holds every menu key.
        Assert.True(store.EnsureCreated());
        Assert.Equal(ConfigUpgradeStatus.UpToDate, store.EnsureMenuSection().Status);

        // The file is replaced with an old-style one whose [Menu] section has a single key, so the
        // other keys are missing.
        File.WriteAllText(path, "[Template]\nTemplate = %LobbyID%\n[Menu]\nLoadout.Ready.Label = Go\n");
        var result = store.EnsureMenuSection();
        Assert.Equal(ConfigUpgradeStatus.Upgraded, result.Status);
        // A key the user already has is not appended again, and its value "Go" is still what
        // Resolve reads back.
        Assert.DoesNotContain("Loadout.Ready.Label", result.AddedKeys);
        Assert.Equal("Go", store.Resolve().Settings.MenuText!.LabelFor("Loadout.Ready"));
    }
}

public sealed class PressRuleTests
{
    [Fact]
    public void GateAcceptsOnlyAnEnabledKnownCopyButton()
    {
        // A null flag is accepted when the first argument equals the third; a false flag is
        // refused even when the first equals the second; a zero first argument is refused even
        // when all three match.
        Assert.True(CopyButtonGate.IsCopyButton(5, 0, 5, null));
        Assert.False(CopyButtonGate.IsCopyButton(5, 5, 0, false));
        Assert.False(CopyButtonGate.IsCopyButton(0, 0, 0, true));
    }

    [Fact]
    public void PolicyWritesOnlyAReadyCodeThatDiffersFromTheClipboard()
    {
        var ready = new LobbyFormatResult(CopyOutcome.Ready, "code", string.Empty, Array.Empty<string>());
        // A press on any other button is NotCopyButton, whatever the format result.
        Assert.Equal(CopyAttemptKind.NotCopyButton, PressPolicy.Decide(false, ready, null).Kind);
        Assert.True(PressPolicy.Decide(true, ready, null).ShouldWrite);
        // When the clipboard already holds the same text, the press resolves to IdenticalClipboard
        // with no write.
        var same = PressPolicy.Decide(true, ready, "code");
        Assert.Equal(CopyAttemptKind.IdenticalClipboard, same.Kind);
        Assert.False(same.ShouldWrite);
        var none = PressPolicy.Decide(true, new LobbyFormatResult(CopyOutcome.NoLobbyId, string.Empty, string.Empty, Array.Empty<string>()), null);
        // With no lobby id the press is not consumed, so the game's own handler still runs, as the
        // plug-in test with NoLobbyId shows.
        Assert.False(none.Consumed);
    }

    [Fact]
    public void RawIdIsNormalisedAndNativePasteTakesOnlyABareId()
    {
        // Surrounding spaces, a leading plus and leading zeros are stripped; zero and a digit
        // group separator are rejected.
        Assert.True(RawLobbyIdCopy.TryNormalize(" +00042 ", out var bare));
        Assert.Equal("42", bare);
        Assert.False(RawLobbyIdCopy.TryNormalize("0", out _));
        Assert.False(RawLobbyIdCopy.TryNormalize("1,000", out _));
        // Only a string of bare digits is recognised; any text around the id fails.
        Assert.True(NativePasteCheck.Recognises("42"));
        Assert.False(NativePasteCheck.Recognises("code 42"));
    }
}

public sealed class MenuTextRuleTests
{
    [Fact]
    public void ChannelWritesTheOverrideAndRestoresTheNativeText()
    {
        var state = new MenuTextChannelState();
        state.Observe("Ready");
        // Plan expands %Native% with the text last observed; nothing is written until Commit.
        var plan = state.Plan(true, "[%Native%]");
        Assert.Equal("[Ready]", plan.Text);
        // Commit records the written text, so observing it next is recognised as the override and
        // not taken as new native text.
        state.Commit(plan.Text);
        state.Observe("[Ready]");
        // The override is already shown, so there is nothing to write.
        Assert.False(state.Plan(true, "[%Native%]").Write);
        // With the channel disabled, the plan brings back the stored native text; this is how
        // restoring works.
        Assert.Equal("Ready", state.Plan(false, "[%Native%]").Text);
        // The game changing the text makes it the new native one.
        state.Observe("Abort");
        Assert.False(state.IsOverridden);
        Assert.Equal("[Abort]", state.Plan(true, "[%Native%]").Text);
    }

    [Fact]
    public void BlankOverrideAndRescanIntervalLeaveTheGameAlone()
    {
        // A whitespace-only override gives null, and so does a template that needs %Native% when
        // no native text is known.
        Assert.Null(MenuTextPolicy.Resolve(true, "  ", "Ready"));
        Assert.Null(MenuTextPolicy.Resolve(true, "%Native%!", null));
        // The arguments read as (now, last scan): 5 after 0 rescans although only 5 have passed,
        // so zero means never scanned; a 1,500,000 gap is too short; a current value below the
        // last one forces a rescan.
        Assert.True(MenuTextScanPolicy.ShouldRescan(5, 0));
        Assert.False(MenuTextScanPolicy.ShouldRescan(5_000_000, 3_500_000));
        Assert.True(MenuTextScanPolicy.ShouldRescan(1, 3_500_000));
    }
}

public sealed class PasteHostRuleTests
{
    [Fact]
    public void HostIsCarvedFromTheCaptionOfAVerifiedLobby()
    {
        // A verified lobby whose caption fits the sentence around {0} yields the carved host name
        // and sets carved.
        Assert.Equal("Alice", PasteHostDecision.Decide(true, "Join {0}!", "Join Alice!", "lobby", out var carved).Text);
        Assert.True(carved);
        // An unverified lobby, or a caption that does not fit the sentence, falls back to the
        // generic word; an empty caption gives null.
        Assert.Equal("lobby", PasteHostDecision.Decide(false, "Join {0}!", "Join Alice!", "lobby").Text);
        Assert.Equal("lobby", PasteHostDecision.Decide(true, "Join {0}!", "Leave Alice?", "lobby").Text);
        Assert.Null(PasteHostDecision.Decide(true, "Join {0}!", string.Empty, "lobby").Text);
    }

    [Fact]
    public void TokenSplitRejectsCaptionsThatAreNotTheSentence()
    {
        Assert.True(PasteHostToken.Uses("Paste %Host%"));
        Assert.False(PasteHostToken.Uses("Paste"));
        // For "ab{0}ba" the prefix "ab" and suffix "ba" need four characters but "aba" has three,
        // so the split fails; a sentence with two placeholders is refused.
        Assert.False(PasteHostToken.TrySplit("ab{0}ba", "aba", out _));
        Assert.False(PasteHostToken.TrySplit("{0}{0}", "xx", out _));
        // A caption equal to the raw sentence (placeholder never filled) is refused, and so is a
        // carved value that is only whitespace.
        Assert.False(PasteHostToken.TryCarve("Join {0}", "Join {0}", out _));
        Assert.False(PasteHostToken.TryCarve("Join {0}", "Join  ", out _));
    }

    [Fact]
    public void CacheReadsTheSentenceOncePerCaption()
    {
        var source = new CountingSource();
        var cache = new PasteHostCache(source, null);
        // The second read repeats the same caption and is served from the cache; the third caption
        // differs, so the sentence is read again, for two reads in total.
        Assert.Equal("Bob", cache.Read(1, "Join Bob").Text);
        cache.Read(1, "Join Bob");
        Assert.Equal("Carol", cache.Read(1, "Join Carol").Text);
        Assert.Equal(2, source.Reads);
    }

    private sealed class CountingSource : IPasteHostSource
    {
        public int Reads { get; private set; }

        /// <summary>
        /// This source always reports a verified page with lobby id 7, so only the sentence reads
        /// vary between calls.
        /// </summary>
        public bool TryReadPage(long buttonPointer, out bool verified, out ulong lobbyId)
        {
            verified = true;
            lobbyId = 7;
            return true;
        }

        public string? ReadSentence()
        {
            Reads++;
            return "Join {0}";
        }

        public string? ReadGenericWord() => "lobby";
    }
}
