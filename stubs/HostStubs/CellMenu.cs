// Stand-in for the game's menu (CellMenu): the pages, their buttons and the main menu layer, with
// the members the plug-in reads. The host builds the pages and sets their texts; a press the
// plug-in leaves to the game counts in NativePresses.
namespace CellMenu
{
    using System.Runtime.CompilerServices;
    using Il2CppInterop.Runtime.InteropTypes.Arrays;
    using TMPro;
    using UnityEngine;

    public class iCellMenuInputHandler : UnityEngine.Object
    {
    }

    public sealed class TooltipInfo
    {
        public string? TooltipText { get; set; }
    }

    public class CM_Item : UnityEngine.Object
    {
        public Collider m_collider = new();

        public Il2CppReferenceArray<TextMeshPro> m_texts = new(new[] { new TextMeshPro() });

        public TooltipInfo? TooltipInfo { get; set; } = new();

        /// <summary>Presses the game's own handler ran.</summary>
        public int NativePresses { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBtnPress(iCellMenuInputHandler inputHandler) => NativePresses++;

        public void SetText(string text) => m_texts[0].text = text;
    }

    public class CM_TimedButton : CM_Item
    {
        public TextMeshPro m_holdPressInfoText = new();
    }

    public enum eCM_MenuPage
    {
        CMP_RUNDOWN_NEW,
        CMP_LOADOUT,
        CMP_EXPEDITION_FAIL,
        CMP_EXPEDITION_SUCCESS,
        CMP_SETTINGS,
    }

    public sealed class MainMenuGuiLayer : UnityEngine.Object
    {
        public static MainMenuGuiLayer? Current { get; set; }

        public eCM_MenuPage m_currentPageEnum;

        public CM_PageRundown_New? PageRundownNew { get; set; }

        public CM_PageLoadout? PageLoadout { get; set; }

        public CM_PageExpeditionFail? PageExpeditionFail { get; set; }

        public CM_PageExpeditionSuccess? PageExpeditionSuccess { get; set; }

        public CM_PageSettings? PageSettings { get; set; }
    }

    public sealed class CM_PageSettings : UnityEngine.Object
    {
        public CM_Item? m_copyLobbyIdButton;

        /// <summary>Builds the page's buttons, as the game does when the menu opens.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup(MainMenuGuiLayer guiLayer) => m_copyLobbyIdButton = new CM_Item();
    }

    public sealed class CM_PageLoadout : UnityEngine.Object
    {
        public static CM_PageLoadout? Current { get; set; }

        public CM_TimedButton m_readyButton = new();
        public CM_TimedButton m_dropButton = new();
        public CM_Item m_changeLoadoutButton = new();
        public CM_Item m_copyLobbyIdButton = new();
        public CM_Item m_discordButton = new();
    }

    public sealed class CM_ExpeditionWindow : UnityEngine.Object
    {
        public CM_TimedButton m_hostButton = new();
        public CM_TimedButton m_changeExpeditionButton = new();
    }

    public sealed class CM_PageRundown_New : UnityEngine.Object
    {
        public CM_Item m_buttonConnect = new();
        public CM_Item m_buttonJoin = new();
        public CM_Item m_matchmakeAllButton = new();
        public CM_Item m_joinServerIdButton = new();
        public CM_Item m_pasteServerIdButton = new();
        public CM_Item m_selectRundownButton = new();
        public CM_ExpeditionWindow m_expeditionWindow = new();
        public ulong m_verifiedPastedLobbyId;
        public bool m_hasVerifiedPastedLobby;
    }

    public sealed class CM_PageExpeditionFail : UnityEngine.Object
    {
        public CM_Item m_btnRestartCheckpoint = new();
        public CM_Item m_btnGoToLobby = new();
    }

    public sealed class CM_PageExpeditionSuccess : UnityEngine.Object
    {
        public CM_Item m_btnLeaveExpedition = new();
    }
}

namespace Localization
{
    /// <summary>Stand-in for the game's text table; the host fills the entries.</summary>
    public static class Text
    {
        public static readonly Dictionary<uint, string> Entries = new();

        public static string Get(uint id) => Entries.TryGetValue(id, out var text) ? text : string.Empty;
    }
}
