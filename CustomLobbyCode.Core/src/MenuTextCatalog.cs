/*
 * Holds a fixed table of the menu button slots whose text can be changed. Each slot ties a
 * settings key to a page type, a serialized member name and a control type, and lists the game's
 * default texts for each named state. Settings parsing looks slots up by key through Find, and it
 * walks All to check both faces of every slot. Pages gives the distinct page names in table order.
 * Nothing here changes the table after the static initializer fills it.
 */
namespace CustomLobbyCode.Core;

/// <summary>菜单按钮文字可改动的入口一览。地址会随游戏版本变化，所以集中放在这里，其余代码只认「序列化的菜单名 + 类型」这种相对地址。</summary>
public static class MenuTextCatalog
{
    /// <summary>
    /// Exposes the same array the initializer fills. Its entry order is the order in which
    /// DropAmbiguousStateRules visits slots and Pages lists pages.
    /// </summary>
    public static IReadOnlyList<MenuTextSlot> All => Slots;

    /// <summary>文字里写这个记号，运行时会换成游戏自己给这个按钮的默认文字。</summary>
    public const string NativeToken = "%Native%";

    /// <summary>
    /// A settings key ending in this suffix names a slot's caption face. TrySplitChannel strips it
    /// ignoring case, so "Rundown.Join.Label" yields the slot key "Rundown.Join".
    /// </summary>
    public const string LabelSuffix = ".Label";
    /// <summary>
    /// A settings key ending in this suffix names a slot's hint face. TrySplitChannel strips it the
    /// same way, so "Loadout.Ready.Hint" yields the slot key "Loadout.Ready".
    /// </summary>
    public const string HintSuffix = ".Hint";

    /// <summary>
    /// Keys must stay distinct ignoring case, because Find returns the first match. Only slots
    /// given states supply game texts that DropAmbiguous can compare against. The other slots take
    /// part only through the user's own left-hand texts.
    /// </summary>
    private static readonly MenuTextSlot[] Slots =
    {
        new MenuTextSlot("Rundown.Connect", "CM_PageRundown_New", "m_buttonConnect", "CM_Item", MenuTextChannel.Hint,
            "rundown 页：连接/建房入口按钮", native: "「连接行动」"),
        new MenuTextSlot("Rundown.Join", "CM_PageRundown_New", "m_buttonJoin", "CM_Item", MenuTextChannel.Hint,
            "rundown 页：加入大厅按钮", native: "预制体为「JOIN EXPEDITION」，未发现该控件的简中绑定。"),
        new MenuTextSlot("Rundown.Matchmake", "CM_PageRundown_New", "m_matchmakeAllButton", "CM_Item", MenuTextChannel.Hint,
            "rundown 页：公开匹配按钮", native: "「匹配」"),
        new MenuTextSlot("Rundown.JoinServerId", "CM_PageRundown_New", "m_joinServerIdButton", "CM_Item", MenuTextChannel.Hint,
            "rundown 页：按 ID 加入按钮", native: "预制体为「JOIN」，未发现该控件的简中绑定。"),
        new MenuTextSlot("Rundown.PasteServerId", "CM_PageRundown_New", "m_pasteServerIdButton", "CM_Item", MenuTextChannel.Hint,
            "rundown 页：粘贴大厅 ID 按钮（.Label 支持 %Host%，与 {0} 等价：填游戏自己写在这个按钮上的房主名，没有有效名字时显示游戏自己的「大厅」；写法如 从剪贴板加入%Host%）",
            "动态「从剪贴板加入{0}」，其中 {0} 为「大厅」时显示「从剪贴板加入大厅」。", null, null, true),
        new MenuTextSlot("Rundown.SelectRundown", "CM_PageRundown_New", "m_selectRundownButton", "CM_Item", MenuTextChannel.Hint,
            "rundown 页：切换 rundown 按钮", native: "「选择行动」"),
        new MenuTextSlot("ExpeditionWindow.Host", "CM_ExpeditionWindow", "m_hostButton", "CM_TimedButton", MenuTextChannel.Hint,
            "任务窗口：开房/开始任务按钮（长按）", native: "「创建大厅」，单人初始化时为「初始化」。", hold: "「长按」",
            states: new[] {
                new MenuTextState("Normal", "常规", "创建大厅"),
                new MenuTextState("Singleplayer", "单人初始化", "初始化"),
            }),
        new MenuTextSlot("ExpeditionWindow.ChangeExpedition", "CM_ExpeditionWindow", "m_changeExpeditionButton", "CM_TimedButton", MenuTextChannel.Hint,
            "任务窗口：换任务按钮（长按）", native: "「更改任务」", hold: "「长按」"),
        new MenuTextSlot("Loadout.Ready", "CM_PageLoadout", "m_readyButton", "CM_TimedButton", MenuTextChannel.Hint,
            "装备页：准备按钮（长按）", native: "「准备好笼梯投放」。匹配中断时可显示「中断匹配」或「正在中断……」。", hold: "预制体为「press and hold」，运行时简中文案尚未核实。",
            states: new[] {
                new MenuTextState("Normal", "常态", "准备好笼梯投放"),
                new MenuTextState("Abort", "匹配中可中断", "中断匹配"),
                new MenuTextState("Aborting", "中断中", "正在中断……"),
            }),
        new MenuTextSlot("Loadout.Drop", "CM_PageLoadout", "m_dropButton", "CM_TimedButton", MenuTextChannel.Hint,
            "装备页：下放/出发按钮（长按）", native: "随状态变化，如「初始化笼梯投放」「正在等待囚犯」「正在等待厅主」。", hold: "「长按」",
            states: new[] {
                new MenuTextState("Normal", "常态", "初始化笼梯投放"),
                new MenuTextState("WaitingPrisoners", "等待囚犯", "正在等待囚犯"),
                new MenuTextState("WaitingHost", "等待厅主", "正在等待厅主"),
            }),
        new MenuTextSlot("Loadout.ChangeLoadout", "CM_PageLoadout", "m_changeLoadoutButton", "CM_Item", MenuTextChannel.Hint,
            "装备页：配装/换装按钮", native: "「更改配装」"),
        new MenuTextSlot("Loadout.CopyLobbyId", "CM_PageLoadout", "m_copyLobbyIdButton", "CM_Item", MenuTextChannel.Hint,
            "装备页：复制大厅 ID 按钮（只改文字，不改复制内容）", native: "「将大厅ID复制到剪贴板」"),
        new MenuTextSlot("Loadout.Discord", "CM_PageLoadout", "m_discordButton", "CM_Item", MenuTextChannel.Hint,
            "装备页：Discord 按钮", native: "本地化表的 Discord 按钮条目无简中译文，英文为「GTFO DISCORD」和「(external link)」。"),
        new MenuTextSlot("Fail.RestartCheckpoint", "CM_PageExpeditionFail", "m_btnRestartCheckpoint", "CM_Item", MenuTextChannel.Hint,
            "任务失败页：从检查点重开按钮", native: "失败页文本表为「从最近的重生点重新开始」，重开时为「从重生点重新开始」。",
            states: new[] {
                new MenuTextState("Normal", "常态", "从最近的重生点重新开始"),
                new MenuTextState("Restarting", "重开中", "从重生点重新开始"),
            }),
        new MenuTextSlot("Fail.GoToLobby", "CM_PageExpeditionFail", "m_btnGoToLobby", "CM_Item", MenuTextChannel.Hint,
            "任务失败页：返回大厅按钮", native: "失败页文本表为「送所有囚犯回大厅」，等待状态为「正在等待厅主做出决定……」。",
            states: new[] {
                new MenuTextState("Normal", "常态", "送所有囚犯回大厅"),
                new MenuTextState("WaitingHost", "等待厅主", "正在等待厅主做出决定……"),
            }),
        new MenuTextSlot("Success.LeaveExpedition", "CM_PageExpeditionSuccess", "m_btnLeaveExpedition", "CM_Item", MenuTextChannel.Hint,
            "任务成功页：离开任务按钮", native: "成功页文本表为「送所有囚犯回大厅」，等待状态为「正在等待厅主送回大厅……」。",
            states: new[] {
                new MenuTextState("Normal", "常态", "送所有囚犯回大厅"),
                new MenuTextState("WaitingHost", "等待厅主", "正在等待厅主送回大厅……"),
            }),
        new MenuTextSlot("Settings.CopyLobbyId", "CM_PageSettings", "m_copyLobbyIdButton", "CM_Item", MenuTextChannel.Hint,
            "设置页：复制大厅 ID 按钮（只改文字，复制内容与复制行为不变）", native: "「将大厅ID复制到剪贴板」"),
    };

    /// <summary>按键名（大小写不敏感）查找目录中的记录；不在目录中则返回 null。</summary>
    public static MenuTextSlot? Find(string key)
    {
        // Null, empty or whitespace keys return null before any search. Other keys are trimmed, so
        // " Loadout.Ready " still finds the Loadout.Ready slot.
        if (string.IsNullOrWhiteSpace(key)) return null;
        var wanted = key.Trim();
        // This is a linear scan over the small table. The first slot whose key is equal ignoring
        // case wins.
        for (var i = 0; i < Slots.Length; i++)
        {
            if (string.Equals(Slots[i].Key, wanted, StringComparison.OrdinalIgnoreCase)) return Slots[i];
        }
        return null;
    }

    /// <summary>目录里出现过的全部页名（不重复，保持写入顺序）。</summary>
    public static IReadOnlyList<string> Pages()
    {
        // List.Contains keeps only the first occurrence of each page. With the table as written,
        // the result is CM_PageRundown_New, CM_ExpeditionWindow, CM_PageLoadout,
        // CM_PageExpeditionFail, CM_PageExpeditionSuccess, CM_PageSettings.
        var pages = new List<string>();
        for (var i = 0; i < Slots.Length; i++)
        {
            if (!pages.Contains(Slots[i].Page)) pages.Add(Slots[i].Page);
        }
        return pages;
    }
}
