/*
 * Turns a parsed config document into plain per-face texts and ordered per-state rules, then picks
 * the text a button face should get at run time. Parse reads EnableMenuText and splits each key
 * into slot, face and an optional state name. It records plain .Label/.Hint values and "original
 * => text" state lines, then drops shadowed and ambiguous state lines before turning the survivors
 * into StateRules. OverrideFor tries the state rules in order against the text currently read from
 * the button and falls back to the plain value. Every problem becomes a readable note in the
 * caller's list rather than an exception.
 */
namespace CustomLobbyCode.Core;

/// <summary>菜单按钮文字的配置：哪些按钮用自己的文字，以及按钮换状态时用哪段。</summary>
public sealed class MenuTextSettings
{
    /// <summary>关掉以后本插件不改任何按钮文字，配置里写的每一行仍然会被读到。</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>按键名 → 文字。文字里可以写 <see cref="MenuTextCatalog.NativeToken"/>。</summary>
    public IReadOnlyDictionary<string, string> Labels { get; set; } = None;

    /// <summary>按键名 → 文字。文字里可以写 <see cref="MenuTextCatalog.NativeToken"/>。</summary>
    public IReadOnlyDictionary<string, string> Hints { get; set; } = None;

    /// <summary>某个按钮换成某个名字的游戏原文时写入的文字。排在前面的优先。</summary>
    public IReadOnlyList<MenuTextStateRule> StateRules { get; set; } = Array.Empty<MenuTextStateRule>();

    /// <summary>
    /// This is the shared empty default. It is case-insensitive, so lookups behave the same before
    /// and after Parse assigns its own case-insensitive dictionaries.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> None = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Fixes the order in which DropAmbiguousStateRules checks each slot: caption face first, then
    /// hint face.
    /// </summary>
    private static readonly MenuTextChannel[] BothChannels = { MenuTextChannel.Label, MenuTextChannel.Hint };

    public bool IsEmpty => Labels.Count == 0 && Hints.Count == 0 && StateRules.Count == 0;

    /// <summary>一个按钮某个面最终的文字；本插件不管这个按钮时返回 null。</summary>
    public string? OverrideFor(string slotKey, MenuTextChannel channel, string nativeText)
    {
        // State rules win over the plain value. The first rule for this slot and face whose
        // Matches accepts nativeText supplies the result, so an earlier rule shadows a later one.
        for (var i = 0; i < StateRules.Count; i++)
        {
            var rule = StateRules[i];
            if (rule.Channel == channel
                && string.Equals(rule.SlotKey, slotKey, StringComparison.OrdinalIgnoreCase)
                && rule.Matches(nativeText))
            {
                return rule.Text;
            }
        }
        // When no state rule matched, the result is the plain value for this face, or null when
        // none is configured.
        return channel == MenuTextChannel.Label ? LabelFor(slotKey) : HintFor(slotKey);
    }

    public bool HasRules(string slotKey, MenuTextChannel channel)
    {
        // Returns true when a plain value or any state rule exists for the face, even if no rule
        // would match the text shown right now.
        if ((channel == MenuTextChannel.Label ? LabelFor(slotKey) : HintFor(slotKey)) != null) return true;
        for (var i = 0; i < StateRules.Count; i++)
        {
            if (StateRules[i].Channel == channel && string.Equals(StateRules[i].SlotKey, slotKey, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>找这个按钮这个面、这个状态已经生效的那条「原文 => 文字」。没有返回 null。</summary>
    public MenuTextStateRule? FindStateRule(string slotKey, MenuTextChannel channel, string stateName)
    {
        if (slotKey == null || stateName == null) return null;
        for (var i = 0; i < StateRules.Count; i++)
        {
            var rule = StateRules[i];
            if (rule.Channel == channel
                && string.Equals(rule.SlotKey, slotKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(rule.StateName, stateName, StringComparison.OrdinalIgnoreCase))
            {
                return rule;
            }
        }
        return null;
    }

    /// <summary>
    /// Checks for a null slotKey first, because Dictionary.TryGetValue throws on a null key.
    /// </summary>
    public string? LabelFor(string slotKey)
        => slotKey != null && Labels.TryGetValue(slotKey, out var text) ? text : null;

    public string? HintFor(string slotKey)
        => slotKey != null && Hints.TryGetValue(slotKey, out var text) ? text : null;

    /// <summary>
    /// A null document yields enabled settings with no texts or rules. The notes list must not be
    /// null once the document has entries to report on.
    /// </summary>
    public static MenuTextSettings Parse(CfgDocument document, List<string> notes)
    {
        var settings = new MenuTextSettings();
        if (document == null) return settings;

        // Only true or false, ignoring case, are accepted. Any other value, such as "yes", leaves
        // Enabled at true and adds a note.
        if (document.TryGet("EnableMenuText", out var enabled))
        {
            var value = enabled.Value.Trim();
            if (string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase)) settings.Enabled = true;
            else if (string.Equals(value, bool.FalseString, StringComparison.OrdinalIgnoreCase)) settings.Enabled = false;
            else notes.Add("line " + enabled.LineNumber + ": EnableMenuText 不是 true/false，保持 true");
        }

        // Holds state lines in file order. When a line repeats a state key, the earlier line is
        // replaced by null here rather than removed.
        var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var hints = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var lines = new List<StateLine>();
        // Maps a state key to its current index in lines, so a repeated key can find and null out
        // the earlier line.
        var lineIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Collects every left-hand text per "slot|face", including texts from lines that are later
        // overwritten or that have an empty right side. DropAmbiguous treats all of them as
        // possible texts to read back.
        var claimed = new Dictionary<string, TextSet>(StringComparer.OrdinalIgnoreCase);

        // Keys that match neither shape, such as EnableMenuText itself, are skipped without a
        // note.
        foreach (var entry in document.Entries)
        {
            // State keys are tried first. "Loadout.Ready.Hint.Abort" splits into slot
            // "Loadout.Ready", face Hint and state "Abort". "Rundown.Join.Label" fails this test
            // because its second-to-last part is "Join", so it falls through to TrySplitChannel.
            if (TrySplitState(entry.Key, out var slotKey, out var channel, out var stateName))
            {
                var slot = MenuTextCatalog.Find(slotKey);
                if (slot == null)
                {
                    notes.Add("line " + entry.LineNumber + ": " + slotKey + " 不是本插件支持的菜单按钮，已忽略");
                }
                else if (slot.FindState(stateName) is not { } state)
                {
                    notes.Add("line " + entry.LineNumber + ": " + slot.Key + " 没有名为 " + stateName + " 的状态，已忽略");
                }
                else if (TryReadStateLine(entry, slot, channel, state, out var left, out var text, notes))
                {
                    // Uses the catalog's canonical key and the enum name, for example
                    // "Loadout.Ready|Hint", so differently cased keys in the file share one set.
                    var claimKey = slot.Key + "|" + channel;
                    if (!claimed.TryGetValue(claimKey, out var set))
                    {
                        set = new TextSet();
                        claimed.Add(claimKey, set);
                    }
                    set.Add(left);

                    var key = slot.StateKey(state, channel);
                    // Nulling the earlier entry instead of removing it keeps every index stored in
                    // lineIndex valid. The last line written for a state wins, at its own later
                    // position.
                    if (lineIndex.TryGetValue(key, out var earlier)) lines[earlier] = null!;
                    lines.Add(new StateLine(key, entry.LineNumber, slot, channel, state, left, text));
                    lineIndex[key] = lines.Count - 1;
                }
            }
            else if (TrySplitChannel(entry.Key, out var bareSlotKey, out var bareChannel))
            {
                var slot = MenuTextCatalog.Find(bareSlotKey);
                if (slot == null)
                {
                    notes.Add("line " + entry.LineNumber + ": " + bareSlotKey + " 不是本插件支持的菜单按钮，已忽略");
                    continue;
                }
                // An empty or whitespace value removes any earlier value for this face, so a later
                // blank line cancels an earlier one. Otherwise the untrimmed value is stored, and
                // a later line overwrites it.
                var target = bareChannel == MenuTextChannel.Label ? labels : hints;
                if (entry.Value.Trim().Length == 0) target.Remove(slot.Key);
                else target[slot.Key] = entry.Value;
            }
        }

        // Shadowed lines must be dropped first, because the ambiguity check only looks at lines
        // that are not already dropped.
        DropShadowedStateRules(lines, notes);
        DropAmbiguousStateRules(labels, hints, lines, claimed, notes);

        var rules = new List<MenuTextStateRule>();
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // Skips lines that were overwritten (null), dropped, or inactive because their
            // right-hand text is empty. An inactive line has still claimed its left-hand text.
            if (line == null || line.Dropped || !line.Active) continue;
            rules.Add(line.ToRule());
        }

        settings.Labels = labels;
        settings.Hints = hints;
        settings.StateRules = rules;
        return settings;
    }

    internal static bool TrySplitChannel(string? key, out string slotKey, out MenuTextChannel channel)
    {
        slotKey = null!;
        channel = MenuTextChannel.Label;
        // The suffix alone is rejected: ".Label" gives an empty slot key and returns false.
        if (string.IsNullOrEmpty(key)) return false;
        var trimmed = key.Trim();
        if (trimmed.EndsWith(MenuTextCatalog.LabelSuffix, StringComparison.OrdinalIgnoreCase))
        {
            slotKey = trimmed.Substring(0, trimmed.Length - MenuTextCatalog.LabelSuffix.Length);
            channel = MenuTextChannel.Label;
            return slotKey.Length > 0;
        }
        if (trimmed.EndsWith(MenuTextCatalog.HintSuffix, StringComparison.OrdinalIgnoreCase))
        {
            slotKey = trimmed.Substring(0, trimmed.Length - MenuTextCatalog.HintSuffix.Length);
            channel = MenuTextChannel.Hint;
            return slotKey.Length > 0;
        }
        return false;
    }

    internal static bool TrySplitState(string? key, out string slotKey, out MenuTextChannel channel, out string stateName)
    {
        slotKey = null!;
        channel = MenuTextChannel.Label;
        stateName = null!;
        if (string.IsNullOrEmpty(key)) return false;

        // Splits on every dot and treats the last two parts as face and state, so slot keys may
        // contain dots. "Fail.GoToLobby.Label.WaitingHost" gives slot "Fail.GoToLobby", face Label
        // and state "WaitingHost". The face part is compared untrimmed.
        var parts = key.Trim().Split('.');
        if (parts.Length < 3) return false;
        var kind = parts[parts.Length - 2];
        if (string.Equals(kind, "Label", StringComparison.OrdinalIgnoreCase)) channel = MenuTextChannel.Label;
        else if (string.Equals(kind, "Hint", StringComparison.OrdinalIgnoreCase)) channel = MenuTextChannel.Hint;
        else return false;

        stateName = parts[parts.Length - 1].Trim();
        slotKey = string.Join(".", parts, 0, parts.Length - 2).Trim();
        return slotKey.Length > 0 && stateName.Length > 0;
    }

    private static bool TryReadStateLine(CfgEntry entry, MenuTextSlot slot, MenuTextChannel channel, MenuTextState state, out string left, out string text, List<string> notes)
    {
        left = string.Empty;
        text = string.Empty;
        var raw = entry.Value ?? string.Empty;
        // Only the first "=>" splits the value, so the right-hand text may contain further arrows.
        // Both sides are trimmed.
        var arrow = raw.IndexOf("=>", StringComparison.Ordinal);
        if (arrow < 0)
        {
            notes.Add("line " + entry.LineNumber + ": " + slot.StateKey(state, channel) + " 需要写成「原文 => 你的文字」，这一行已忽略");
            return false;
        }
        left = raw.Substring(0, arrow).Trim();
        text = raw.Substring(arrow + 2).Trim();
        // An empty left side means the game's own text for this state. If that is null, Left stays
        // empty, so the line never answers any text and the shadow check skips it.
        if (left.Length == 0) left = state.Native ?? string.Empty;
        return true;
    }

    private static void DropShadowedStateRules(List<StateLine> lines, List<string> notes)
    {
        // A probe is made of slot, face and the exact left text, compared ordinal. The first line
        // in file order keeps it, and later lines with the same left text are dropped even when
        // they name a different state.
        var answers = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (line == null || !line.Active || line.Left.Length == 0) continue;
            var probe = line.Slot.Key + "|" + line.Channel + "|" + line.Left;
            if (!answers.Add(probe))
            {
                line.Dropped = true;
                notes.Add("line " + line.Line + ": " + line.Key + " 的左边原文与同一按钮另一行相同，只有先写的那一行会生效，这一行已忽略");
            }
        }
    }

    private static void DropAmbiguousStateRules(
        Dictionary<string, string> labels,
        Dictionary<string, string> hints,
        List<StateLine> lines,
        Dictionary<string, TextSet> claimed,
        List<string> notes)
    {
        // 丢掉一条规则会把另一条规则的背景值也一起扰动，所以重来一轮直到稳定。
        var dropped = true;
        // Each call to DropAmbiguous drops lines for at most one conflict and returns true only if
        // it dropped something, so the scan restarts from the first slot. The loop ends because
        // every restart follows at least one newly dropped line, and there are only so many lines.
        while (dropped)
        {
            dropped = false;
            for (var i = 0; i < MenuTextCatalog.All.Count && !dropped; i++)
            {
                var slot = MenuTextCatalog.All[i];
                foreach (var channel in BothChannels)
                {
                    if (DropAmbiguous(slot, channel, labels, hints, lines, claimed, notes)) { dropped = true; break; }
                }
            }
        }
    }

    private static bool DropAmbiguous(
        MenuTextSlot slot,
        MenuTextChannel channel,
        Dictionary<string, string> labels,
        Dictionary<string, string> hints,
        List<StateLine> lines,
        Dictionary<string, TextSet> claimed,
        List<string> notes)
    {
        // Collects this face's live rules in file order, the same priority order OverrideFor uses.
        var rules = new List<StateLine>();
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (line != null && !line.Dropped && line.Active && line.Slot == slot && line.Channel == channel) rules.Add(line);
        }
        if (rules.Count == 0) return false;

        // 另一条规则的左边原文也算「用户已经占掉的原文」；再加上游戏自己给这个按钮的各种状态文字。
        var observed = new TextSet();
        // For the caption face only, the game's native state texts are added to the texts the face
        // might show. The hint face is checked against the user's left-hand texts alone.
        if (claimed.TryGetValue(slot.Key + "|" + channel, out var fromLines)) observed.AddAll(fromLines);
        if (channel == MenuTextChannel.Label)
        {
            for (var i = 0; i < slot.States.Count; i++) observed.Add(slot.States[i].Native);
        }

        // The plain per-face value, or null if there is none. It applies when no rule answers a
        // text.
        var baseValue = (channel == MenuTextChannel.Label ? labels : hints).TryGetValue(slot.Key, out var text) ? text : null;

        // Returns what the plugin would write after reading text o: the first rule answering o,
        // else the plain value, with %Native% replaced by o. It returns null when neither applies.
        string? Desired(string o)
        {
            for (var i = 0; i < rules.Count; i++)
            {
                if (rules[i].Answers(o)) return MenuTextPolicy.Resolve(true, rules[i].Text, o);
            }
            return baseValue != null ? MenuTextPolicy.Resolve(true, baseValue, o) : null;
        }

        // 这个面只被插件写过一次就会一直停在那里；读到的不是游戏原文就不能据此选文字。
        foreach (var o in observed.InOrder)
        {
            // A conflict needs o to turn into a different text that is itself a possible shown
            // text, and that text must in turn be rewritten. Example: rules "X => Y" and "Y => Z".
            // After reading X the plugin writes Y, then reading Y back would look like a state
            // change and write Z.
            var first = Desired(o);
            if (first == null || string.Equals(first, o, StringComparison.Ordinal) || !observed.Contains(first)) continue;

            var second = Desired(first);
            if (second == null || string.Equals(second, first, StringComparison.Ordinal)) continue;

            // 换回去要改的是回到 o 这一步：优先改 o 的规则；没有规则就动 first 的来源。
            StateLine? victim = null;
            // Dropping the rule that answers o breaks the chain at its first step, and the scan
            // restarts.
            for (var i = 0; i < rules.Count && victim == null; i++)
            {
                if (rules[i].Answers(o)) victim = rules[i];
            }
            if (victim != null)
            {
                victim.Dropped = true;
                notes.Add("line " + victim.Line + ": " + victim.Key + " 的文字与同一按钮另一状态的游戏原文相同，写上去之后读回的值分不清是游戏切了状态还是这一行还在，这一行已忽略");
                return true;
            }

            // No rule answers o, so the first step came from the plain value. Every rule that
            // answers first is dropped instead.
            var removed = false;
            for (var i = 0; i < rules.Count; i++)
            {
                if (!rules[i].Answers(first)) continue;
                rules[i].Dropped = true;
                removed = true;
                notes.Add("line " + rules[i].Line + ": " + rules[i].Key + " 无法生效：" + slot.KeyFor(channel) + " 的通用值与这一状态的游戏原文相同，写上去之后分不清状态切换，这一行已忽略");
            }
            // When nothing could be dropped, a note is added and false is returned, so the outer
            // loop moves on to the next face.
            if (!removed) notes.Add(slot.KeyFor(channel) + " 的通用值与同一按钮另一状态的游戏原文相同，状态切换无法分辨；这一状态没有可以忽略的规则，文字保持游戏原版");
            return removed;
        }
        return false;
    }

    /// <summary>按出现顺序记录的文字集合：读到的原文要按顺序往下走，所以不能用散列桶的顺序。</summary>
    private sealed class TextSet
    {
        public IReadOnlyList<string> InOrder => _order;

        public void Add(string? text)
        {
            // Null and empty texts are never stored.
            if (string.IsNullOrEmpty(text)) return;
            // Deduplicates by ordinal equality while keeping insertion order for InOrder.
            if (_set.Add(text)) _order.Add(text);
        }

        public void AddAll(TextSet? other)
        {
            if (other == null) return;
            for (var i = 0; i < other._order.Count; i++) Add(other._order[i]);
        }

        public bool Contains(string? text) => text != null && _set.Contains(text);

        private readonly List<string> _order = new();
        private readonly HashSet<string> _set = new(StringComparer.Ordinal);
    }

    private sealed class StateLine
    {
        public StateLine(string key, int line, MenuTextSlot slot, MenuTextChannel channel, MenuTextState state, string left, string text)
        {
            Key = key;
            Line = line;
            Slot = slot;
            Channel = channel;
            State = state;
            Left = left;
            Text = text;
        }

        public string Key { get; }
        public int Line { get; }
        public MenuTextSlot Slot { get; }
        public MenuTextChannel Channel { get; }
        public MenuTextState State { get; }
        public string Left { get; }
        public string Text { get; }
        public bool Dropped { get; set; }
        /// <summary>
        /// A line with an empty right-hand text is parsed and claims its left text, but never
        /// becomes a rule.
        /// </summary>
        public bool Active => Text.Length > 0;

        /// <summary>
        /// Compares the already-trimmed Left with the trimmed observed text, case-sensitively. An
        /// empty Left never answers.
        /// </summary>
        public bool Answers(string? observed)
            => Left.Length > 0 && observed != null && string.Equals(Left, observed.Trim(), StringComparison.Ordinal);

        public MenuTextStateRule ToRule() => new MenuTextStateRule(Slot.Key, Channel, State.Name, Left, Text);
    }
}
