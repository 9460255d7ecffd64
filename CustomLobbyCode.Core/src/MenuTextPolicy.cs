/*
 * Decides what text to put on a button face and remembers what the plugin wrote, so the game's own
 * text can be told apart and restored. Resolve expands %Native%, and the host overload hands
 * %Host% expansion elsewhere. MenuTextChannelState keeps the last native and written text per face
 * and caches a write plan. MenuTextBinding pairs a caption state and a hint state per button, and
 * MenuTextBindingSet keys bindings by slot and object pointer. The caller reads the face into
 * Observe, asks Plan, performs the write and then reports it through Commit; scan and retry
 * policies limit how often buttons are searched and reread.
 */
namespace CustomLobbyCode.Core;

/// <summary>菜单按钮换文字时的取舍：要不要写、写什么。</summary>
public static class MenuTextPolicy
{
    /// <summary>返回要写进按钮的文字；返回 null 表示这个按钮本轮由游戏自己决定（没配、关了、或配置里的原文无法解析）。</summary>
    public static string? Resolve(bool enabled, string? overrideText, string? nativeText)
    {
        if (!enabled) return null;
        // A whitespace-only override counts as not configured, so the game's text stays.
        if (overrideText == null || overrideText.Trim().Length == 0) return null;

        // Without the token, the override is returned as written, even when the native text is
        // unknown.
        if (overrideText.IndexOf(MenuTextCatalog.NativeToken, StringComparison.Ordinal) < 0) return overrideText;
        // With the token but an unknown native text, nothing can be built, so null leaves the
        // button to the game. Every occurrence of the token is replaced: "[%Native%]" with native
        // "Ready" gives "[Ready]".
        if (nativeText == null) return null;
        return overrideText.Replace(MenuTextCatalog.NativeToken, nativeText);
    }

    /// <summary>带 %Host% 的文字按房主名展开；没有房主名、或这个按钮没用 %Host%（或 {0}）时就是 <see cref="Resolve(bool, string?, string?)"/>。</summary>
    public static string? Resolve(bool enabled, string? overrideText, string? nativeText, PasteHost host)
    {
        if (!host.Applies) return Resolve(enabled, overrideText, nativeText);
        return MenuTextHostExpansion.Resolve(enabled, overrideText, nativeText, host.Text);
    }

    /// <summary>文字确实不同，才值得写回按钮。</summary>
    public static bool ShouldWrite(string? resolved, string? nativeText)
        => resolved != null && !string.Equals(resolved, nativeText, StringComparison.Ordinal);

    /// <summary>这个文字里有没有「游戏原本的文字」这个记号。</summary>
    public static bool UsesNativeToken(string? overrideText)
        => overrideText != null && overrideText.IndexOf(MenuTextCatalog.NativeToken, StringComparison.Ordinal) >= 0;
}

/// <summary>一次要做的写回：写还是不写，写什么。</summary>
public readonly struct MenuTextWrite
{
    private MenuTextWrite(bool write, string text)
    {
        Write = write;
        // A null text is stored as empty.
        Text = text ?? string.Empty;
    }

    public bool Write { get; }
    public string Text { get; }

    public static MenuTextWrite None => new(false, string.Empty);
    public static MenuTextWrite To(string text) => new(true, text);

    /// <summary>
    /// Only the length is printed, not the text itself.
    /// </summary>
    public override string ToString() => Write ? "write(" + Text.Length + " chars)" : "none";
}

/// <summary>一个按钮一面（头文字或说明）上本插件认下的改动。</summary>
public sealed class MenuTextChannelState
{
    /// <summary>
    /// Incremented whenever Native or Written changes. A cached plan is reused only while this
    /// value is unchanged.
    /// </summary>
    private int _version;
    /// <summary>
    /// These fields record the inputs and result of the last Evaluate, so Plan can return the
    /// cached write when nothing has changed.
    /// </summary>
    private bool _planValid;
    private int _planVersion;
    private bool _planEnabled;
    private string? _planConfigured;
    private bool _planHostApplies;
    private string? _planHostText;
    private MenuTextWrite _plan;

    /// <summary>游戏原本给这个按钮的文字；还没读到过时是 null。</summary>
    public string? Native { get; private set; }

    /// <summary>本插件最近一次认下的写入文字；没在改时是 null。</summary>
    public string? Written { get; private set; }

    public bool IsOverridden => Written != null;

    /// <summary>读到一个可能是游戏另一种状态的文字时认一次：变了就把它当成游戏原文。</summary>
    public void Observe(string? current)
    {
        // Reading back the plugin's own written text is not a change. Reading the same native text
        // while not overridden is not a change either.
        if (current == null) return;
        if (Written != null && string.Equals(current, Written, StringComparison.Ordinal)) return;
        if (Written == null && string.Equals(current, Native, StringComparison.Ordinal)) return;
        // Any other text means the game replaced the face, so it becomes the new native and the
        // override is forgotten. With Native "A" and Written "B", reading "C" gives Native "C" and
        // Written null.
        Native = current;
        Written = null;
        _version++;
    }

    /// <summary>按当前配置算一次要怎么写，结果只和配置、原文、房主名有关，所以它们不变时直接用上次的结果。</summary>
    public MenuTextWrite Plan(bool enabled, string? configured, PasteHost host = default)
    {
        // A cache hit needs the same version and identical inputs, with strings compared ordinal.
        if (_planValid && _planVersion == _version && _planEnabled == enabled && _planHostApplies == host.Applies
            && string.Equals(_planConfigured, configured, StringComparison.Ordinal)
            && string.Equals(_planHostText, host.Text, StringComparison.Ordinal)) return _plan;
        var plan = Evaluate(enabled, configured, host);
        _plan = plan;
        _planValid = true;
        _planVersion = _version;
        _planEnabled = enabled;
        _planConfigured = configured;
        _planHostApplies = host.Applies;
        _planHostText = host.Text;
        return plan;
    }

    private MenuTextWrite Evaluate(bool enabled, string? configured, PasteHost host)
    {
        // Nothing is known about the face yet, so nothing is written.
        if (Native == null) return MenuTextWrite.None;
        var resolved = MenuTextPolicy.Resolve(enabled, configured, Native, host);
        if (resolved == null)
        {
            // When config no longer produces a text but the plugin had written one, the plan is to
            // restore the native text.
            return IsOverridden ? MenuTextWrite.To(Native) : MenuTextWrite.None;
        }
        // When the face already shows the resolved text (the written text if overridden, otherwise
        // native), no write is needed.
        if (string.Equals(resolved, Written ?? Native, StringComparison.Ordinal)) return MenuTextWrite.None;
        return MenuTextWrite.To(resolved);
    }

    /// <summary>写回真的做完后调用；写成了游戏原文（配置全删掉了）就当作没有改过。</summary>
    public void Commit(string? written)
    {
        // Writing null or the native text counts as not overridden.
        var remembered = written == null || string.Equals(written, Native, StringComparison.Ordinal) ? null : written;
        // An unchanged result does not bump the version, so the cached plan stays valid.
        if (string.Equals(remembered, Written, StringComparison.Ordinal)) return;
        Written = remembered;
        _version++;
    }

    public void Reset()
    {
        // Forgets both texts and bumps the version, so the next Plan finds no native text until
        // Observe runs again.
        Native = null;
        Written = null;
        _version++;
    }
}

/// <summary>什么时候该从菜单窗口重新找一遍按钮。</summary>
public static class MenuTextScanPolicy
{
    /// <summary>两次扫描之间至少相隔的刻度数（0.2 秒）。</summary>
    public const long MinIntervalTicks = 2000000;

    /// <summary>
    /// A zero lastScanTicks means no scan has happened yet. A clock that went backwards also forces
    /// a rescan. Otherwise 2,000,000 ticks must pass: with now at 5,000,000 and last at 3,500,000,
    /// the gap of 1,500,000 gives false.
    /// </summary>
    public static bool ShouldRescan(long nowTicks, long lastScanTicks)
    {
        if (lastScanTicks == 0) return true;
        if (nowTicks < lastScanTicks) return true;
        return nowTicks - lastScanTicks >= MinIntervalTicks;
    }
}

/// <summary>一个菜单按钮上本插件认下的改动，头文字和说明各一份。</summary>
public sealed class MenuTextBinding
{
    public MenuTextBinding(string slotKey)
    {
        // A null slot key is stored as empty.
        SlotKey = slotKey ?? string.Empty;
    }

    /// <summary>这个按钮对应目录里的哪一项。</summary>
    public string SlotKey { get; }

    public MenuTextChannelState Label { get; } = new MenuTextChannelState();
    public MenuTextChannelState Hint { get; } = new MenuTextChannelState();

    /// <summary>两面都没有改过时是 true。</summary>
    public bool IsClean => !Label.IsOverridden && !Hint.IsOverridden;

    /// <summary>游戏重建这个按钮之后调用，把记住的原文全部作废。</summary>
    public void Reset()
    {
        Label.Reset();
        Hint.Reset();
    }

    public override string ToString() => SlotKey + (IsClean ? " (vanilla)" : " (overridden)");
}

/// <summary>本插件记住的菜单按钮，按目录项和对象地址区分。</summary>
public sealed class MenuTextBindingSet
{
    public int Count => _bindings.Count;

    public MenuTextBinding Acquire(string slotKey, long pointer)
    {
        // The tuple key uses default string equality, which is case-sensitive. The same slot found
        // at a new pointer gets a fresh binding with no remembered text.
        var key = (slotKey, pointer);
        if (!_bindings.TryGetValue(key, out var binding))
        {
            binding = new MenuTextBinding(slotKey);
            _bindings.Add(key, binding);
        }
        return binding;
    }

    /// <summary>移除这个目录项在这个地址上的记录。</summary>
    public void Release(string slotKey, long pointer) => _bindings.Remove((slotKey, pointer));

    public void Clear() => _bindings.Clear();

    private readonly Dictionary<(string slot, long pointer), MenuTextBinding> _bindings = new();
}

/// <summary>模板还没生成时读回来是无法读取，这种情况过一会儿再试就行。</summary>
public static class MenuTextRetryPolicy
{
    /// <summary>最多尝试的次数。</summary>
    public const int MaxAttempts = 3;

    /// <summary>两次尝试之间相隔的刻度数（0.15 秒）。</summary>
    public const long RetryDelayTicks = 1500000;

    /// <summary>
    /// Only Unreadable is treated as worth retrying. Every other status is final.
    /// </summary>
    public static bool IsTransient(TemplateStatus status) => status == TemplateStatus.Unreadable;
}
