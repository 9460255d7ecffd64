/*
 * Finds, for each catalog slot that has a label or hint rule, the live menu item behind it on the
 * current main-menu layer, and pairs that item with a binding from the shared binding set. The
 * page is chosen by the slot's page name and the item by reflecting the slot's member name. Each
 * item is keyed by its native pointer, so a rebuilt page yields new pairs. The remaining helpers
 * only read: the layer and page identity that the pump compares between ticks, the pointer check
 * that spots replaced items, the first mesh's label and the timed-button cast.
 */
using CellMenu;
using CustomLobbyCode.Core;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;

namespace CustomLobbyCode;

/// <summary>
/// Read path: resolves the live <see cref="LiveButton"/>s behind every configured menu
/// slot. It never writes text; the caller owns reconciliation and teardown.
/// </summary>
internal static class MenuTextLocator
{
    /// <summary>
    /// Returns a list in catalog order, with one entry per slot that has a rule and resolves to a
    /// live item; a null layer gives an empty list.
    /// </summary>
    public static List<LiveButton> Refresh(
        MainMenuGuiLayer? layer,
        MenuTextBindingSet bindings,
        MenuTextSettings settings)
    {
        var live = new List<LiveButton>(MenuTextCatalog.All.Count);
        if (layer is null)
        {
            return live;
        }

        var slots = MenuTextCatalog.All;
        for (var i = 0; i < slots.Count; i++)
        {
            var slot = slots[i];
            if (!settings.HasRules(slot.Key, MenuTextChannel.Label) && !settings.HasRules(slot.Key, MenuTextChannel.Hint))
            {
                // Slots without any rule never materialise a live button, so a build with
                // nothing configured has nothing to roll back when disabled.
                continue;
            }

            try
            {
                // Returns null for unknown page names and for the expedition window while the
                // rundown page is absent, so those slots are skipped.
                var page = PageFor(layer, slot.Page);
                if (page == null)
                {
                    continue;
                }

                // The member is looked up by the slot's name at run time, so a renamed or retyped
                // member fails this check and that slot simply drops out.
                if (Reflect.Member(page, slot.Member) is not CM_Item item)
                {
                    continue;
                }

                // Zero marks a null, zero-pointer or collected item; such an item is never bound.
                var pointer = Pointer(item);
                if (pointer == 0)
                {
                    continue;
                }

                // The binding is acquired under both slot key and pointer, so the same slot on a
                // new item object gets a separate binding.
                live.Add(new LiveButton(slot, item, pointer, bindings.Acquire(slot.Key, pointer)));
            }
            catch (Exception)
            {
                // One missing/collected page or renamed member must not blank the others.
            }
        }

        return live;
    }

    /// <summary>
    /// The live menu root (<see cref="MainMenuGuiLayer.Current"/>) and its page identity.
    /// </summary>
    public static MainMenuGuiLayer? CurrentPage(out (long Layer, int Page) identity)
    {
        identity = default;
        try
        {
            var layer = MainMenuGuiLayer.Current;
            if (layer is not null)
            {
                // The layer pointer and page enum together form the identity; a new layer object
                // or a page switch both change it and trigger a rescan in the pump.
                identity = (layer.Pointer.ToInt64(), (int)layer.m_currentPageEnum);
            }
            return layer;
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal static object? PageFor(MainMenuGuiLayer layer, string page)
    {
        switch (page)
        {
            case "CM_PageRundown_New": return layer.PageRundownNew;
            case "CM_PageLoadout": return layer.PageLoadout;
            case "CM_PageExpeditionFail": return layer.PageExpeditionFail;
            case "CM_PageExpeditionSuccess": return layer.PageExpeditionSuccess;
            case "CM_PageSettings": return layer.PageSettings;
            case "CM_ExpeditionWindow":
                var rundown = layer.PageRundownNew;
                // Reached through the rundown page, because the window hangs off that page rather
                // than the layer.
                return rundown == null ? null : rundown.m_expeditionWindow;
            default: return null;
        }
    }

    /// <summary>The current wrapper identity of an item, bounded and exception-safe.</summary>
    public static long Pointer(CM_Item item)
    {
        try
        {
            // Every failure case collapses to 0, so callers compare against the stored pointer or
            // against 0 and never see an exception.
            return item == null || item.Pointer == IntPtr.Zero || item.WasCollected ? 0L : item.Pointer.ToInt64();
        }
        catch (Exception)
        {
            return 0L;
        }
    }

    /// <summary>The native label the item currently shows in its first text mesh.</summary>
    public static string? ReadLabel(CM_Item item)
    {
        try
        {
            var texts = item.m_texts;
            if (texts == null || texts.Length == 0)
            {
                return null;
            }

            // Only the first mesh is read; items with several meshes are judged by that one alone.
            TextMeshPro tmp = texts[0];
            return tmp == null ? null : tmp.text;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The <see cref="CM_TimedButton"/> behind an item on a timed slot; null for every
    /// other slot or when the cast fails.
    /// </summary>
    public static CM_TimedButton? AsTimed(MenuTextSlot slot, CM_Item item)
    {
        // The slot flag gates the cast, so non-timed slots never attempt it even when the item
        // could be cast.
        if (item == null || slot is not { IsTimed: true })
        {
            return null;
        }

        try
        {
            return item.TryCast<CM_TimedButton>();
        }
        catch (Exception)
        {
            return null;
        }
    }
}
