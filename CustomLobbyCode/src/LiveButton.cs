/*
 * Pairs a captured menu item with the slot and binding it was found for and with its pointer at
 * capture time. All four are fixed at construction, and only the two status flags change
 * afterwards.
 */
namespace CustomLobbyCode;

using CustomLobbyCode.Core;

/// <summary>
/// A captured menu item together with the text slot and binding it was found
/// for, and its pointer at capture time.
/// </summary>
internal sealed class LiveButton
{
    public LiveButton(
        MenuTextSlot slot,
        CellMenu.CM_Item item,
        long pointer,
        MenuTextBinding binding)
    {
        Slot = slot;
        Item = item;
        Pointer = pointer;
        Binding = binding;
    }

    public MenuTextSlot Slot { get; }

    public CellMenu.CM_Item Item { get; }

    /// <summary>
    /// Identity at capture time.
    /// </summary>
    public long Pointer { get; }

    public MenuTextBinding Binding { get; }

    /// <summary>
    /// Starts true, while IsSuperseded starts false.
    /// </summary>
    public bool IsLocated { get; set; } = true;

    public bool IsSuperseded { get; set; }
}
